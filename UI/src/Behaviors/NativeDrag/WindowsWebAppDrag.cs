/*
 * Runs a native OLE drag of files on Windows and reports afterwards whether the mouse was released
 * over a window of another process. Start builds a data object that offers the file list as
 * CF_HDROP and a token string under a registered clipboard format. It hands that object and a drop
 * source to the blocking DoDragDrop loop. During the loop OLE polls the drop source to decide
 * whether to drop, cancel or continue. A receiver pulls data through GetData, which allocates a
 * new global memory block for each request.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace UI.Behaviors.NativeDrag;

internal static class WindowsWebAppDrag
{
    private const int S_OK = 0;
    private const int S_FALSE = 1;
    private const int DRAGDROP_S_DROP = 0x00040100;
    private const int DRAGDROP_S_CANCEL = 0x00040101;
    private const int DRAGDROP_S_USEDEFAULTCURSORS = 0x00040102;
    private const int DROPEFFECT_COPY = 1;
    private const int MK_LBUTTON = 0x0001;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string name);

    [DllImport("ole32.dll")]
    private static extern int DoDragDrop(IOleDataObject dataObject, IDropSource dropSource, int allowedEffects, out int finalEffect);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out ScreenPoint point);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(ScreenPoint point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>
    /// Returns only after the drag ends, because DoDragDrop runs its own modal loop. The completed
    /// callback gets false on cancel or on a drop over this process. Only the copy effect is
    /// offered, and the final effect that OLE reports is discarded.
    /// </summary>
    public static void Start(IReadOnlyList<string> filePaths, string token, Action<bool> completed)
    {
        // Frees any mouse capture held by this thread's windows before OLE's loop starts tracking
        // the mouse.
        ReleaseCapture();

        var dataObject = new FileDropDataObject(filePaths, token);
        var dropSource = new DropSource();
        DoDragDrop(dataObject, dropSource, DROPEFFECT_COPY, out _);

        completed(dropSource.ReleasedOutsideCanopy);
    }

    /// <summary>
    /// Keeps the only state of the drag: where the left button came up. The flag stays false unless
    /// a release is seen over a window owned by a different process.
    /// </summary>
    private sealed class DropSource : IDropSource
    {
        public bool ReleasedOutsideCanopy { get; private set; }

        public int QueryContinueDrag(int fEscapePressed, int grfKeyState)
        {
            // Escape cancels without looking at the cursor, so ReleasedOutsideCanopy keeps its
            // false default.
            if (fEscapePressed != 0)
            {
                return DRAGDROP_S_CANCEL;
            }

            // A cleared left-button bit means the button was released, so the drop happens
            // whatever window is under the cursor.
            if ((grfKeyState & MK_LBUTTON) == 0)
            {
                if (GetCursorPos(out var point))
                {
                    var window = WindowFromPoint(point);
                    if (window != nint.Zero)
                    {
                        var root = GetAncestor(window, 2);
                        // Uses the ancestor returned for flag 2, or the hit window itself when no
                        // ancestor comes back. That window's process id is then compared with this
                        // process.
                        GetWindowThreadProcessId(root != nint.Zero ? root : window, out var processId);
                        // A process id of 0 means the lookup failed, and such a release counts as
                        // not outside.
                        ReleasedOutsideCanopy = processId != 0 && processId != Environment.ProcessId;
                    }
                }

                return DRAGDROP_S_DROP;
            }

            // Button still held and no Escape, so OLE keeps the drag going.
            return S_OK;
        }

        /// <summary>
        /// Lets OLE draw its standard drag cursors.
        /// </summary>
        public int GiveFeedback(int dwEffect) => DRAGDROP_S_USEDEFAULTCURSORS;
    }

    private sealed class FileDropDataObject : IOleDataObject
    {
        /// <summary>
        /// Registered once, when the type is first used. Any process that registers the same name
        /// gets the same id, which lets the receiver ask for the token. The cast fits
        /// FORMATETC.cfFormat, which is a short.
        /// </summary>
        private static readonly short TokenFormat = (short)RegisterClipboardFormat("video.hedge.canopy.drag-token");

        private readonly IReadOnlyList<string> _files;
        private readonly string _token;

        private const int CF_HDROP = 15;
        private const int DV_E_FORMATETC = unchecked((int)0x80040064);
        private const int DV_E_TYMED = unchecked((int)0x80040069);
        private const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int E_OUTOFMEMORY = unchecked((int)0x8007000E);
        private const uint GMEM_MOVEABLE = 0x0002;
        private const uint GMEM_ZEROINIT = 0x0040;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DROPFILES
        {
            public int pFiles;
            public int ptX;
            public int ptY;
            public int fNC;
            public int fWide;
        }

        [DllImport("kernel32.dll")]
        private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

        [DllImport("kernel32.dll")]
        private static extern nint GlobalLock(nint hMem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(nint hMem);

        [DllImport("kernel32.dll")]
        private static extern nint GlobalFree(nint memory);

        public FileDropDataObject(IReadOnlyList<string> files, string token)
        {
            _files = files;
            _token = token;
        }

        /// <summary>
        /// Each call allocates a new block, and pUnkForRelease is null, so the receiver owns the
        /// memory and frees it. Repeated requests get separate copies.
        /// </summary>
        public int GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            medium = default;

            // The token is always offered, but CF_HDROP only when there is at least one path. An
            // empty list therefore offers the token alone.
            var supportedFormat =
                format.cfFormat == TokenFormat ||
                (format.cfFormat == CF_HDROP && _files.Count > 0);
            if (!supportedFormat)
            {
                return DV_E_FORMATETC;
            }

            if ((format.tymed & TYMED.TYMED_HGLOBAL) == 0)
            {
                return DV_E_TYMED;
            }

            // Zero from either builder means the allocation or the lock failed. That is reported
            // as E_OUTOFMEMORY and medium is left empty.
            var data = format.cfFormat == TokenFormat ? CreateText() : CreateHDrop();
            if (data == nint.Zero)
            {
                return E_OUTOFMEMORY;
            }

            medium = new STGMEDIUM
            {
                tymed = TYMED.TYMED_HGLOBAL,
                unionmember = data,
                pUnkForRelease = null
            };

            return S_OK;
        }

        public int GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => DV_E_FORMATETC;

        /// <summary>
        /// Runs the same format and medium checks as GetData without allocating anything, so a
        /// receiver can probe first.
        /// </summary>
        public int QueryGetData(ref FORMATETC format)
        {
            var supportedFormat =
                format.cfFormat == TokenFormat ||
                (format.cfFormat == CF_HDROP && _files.Count > 0);
            if (!supportedFormat)
            {
                return DV_E_FORMATETC;
            }

            return (format.tymed & TYMED.TYMED_HGLOBAL) == 0 ? DV_E_TYMED : S_OK;
        }

        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
        {
            formatOut = default;
            formatOut.ptd = nint.Zero;
            return E_NOTIMPL;
        }

        public int SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release) => E_NOTIMPL;

        /// <summary>
        /// The get direction lists CF_HDROP first when files exist, then the token. Enumerating the
        /// set direction is not supported.
        /// </summary>
        public int EnumFormatEtc(DATADIR direction, out IEnumFORMATETC enumFormatEtc)
        {
            if (direction == DATADIR.DATADIR_GET)
            {
                enumFormatEtc = new FormatEtcEnumerator(
                    _files.Count > 0
                        ? new[] { CreateHDropFormat(), CreateTextFormat() }
                        : new[] { CreateTextFormat() });
                return S_OK;
            }

            enumFormatEtc = null!;
            return E_NOTIMPL;
        }

        public int DAdvise(ref FORMATETC formatetc, ADVF advf, IAdviseSink? adviseSink, out int connection)
        {
            connection = default;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        public int DUnadvise(int connection) => OLE_E_ADVISENOTSUPPORTED;

        public int EnumDAdvise(out IEnumSTATDATA enumAdvise)
        {
            enumAdvise = null!;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        private static FORMATETC CreateHDropFormat() => new()
        {
            cfFormat = CF_HDROP,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex = -1,
            ptd = nint.Zero,
            tymed = TYMED.TYMED_HGLOBAL
        };

        private static FORMATETC CreateTextFormat() => new()
        {
            cfFormat = TokenFormat,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex = -1,
            tymed = TYMED.TYMED_HGLOBAL
        };

        /// <summary>
        /// The token is written as UTF-8 with one trailing NUL. For example, "ab" becomes 3 bytes.
        /// </summary>
        private nint CreateText()
        {
            var bytes = Encoding.UTF8.GetBytes(_token + "\0");
            var memory = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (nuint)bytes.Length);
            if (memory == nint.Zero)
            {
                return nint.Zero;
            }

            var pointer = GlobalLock(memory);
            if (pointer == nint.Zero)
            {
                GlobalFree(memory);
                return nint.Zero;
            }

            try
            {
                // The block was unlocked only in the finally, so its handle, not the pointer, is
                // what stays valid for the receiver.
                Marshal.Copy(bytes, 0, pointer, bytes.Length);
            }
            finally
            {
                GlobalUnlock(memory);
            }

            return memory;
        }

        /// <summary>
        /// Builds a CF_HDROP block: a DROPFILES header followed by UTF-16 paths, each ending in a
        /// NUL, with one extra NUL closing the list. For ["a","b"] the string is "a\0b\0\0", which
        /// is 5 chars or 10 bytes. With the 20-byte header (five ints) the total is 30.
        /// </summary>
        private nint CreateHDrop()
        {
            var paths = new StringBuilder();
            foreach (var filePath in _files)
            {
                paths.Append(filePath);
                paths.Append('\0');
            }

            paths.Append('\0');

            var pathBytes = Encoding.Unicode.GetBytes(paths.ToString());
            var dropFilesSize = Marshal.SizeOf<DROPFILES>();
            var totalSize = dropFilesSize + pathBytes.Length;

            var memory = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (nuint)totalSize);
            if (memory == nint.Zero)
            {
                return nint.Zero;
            }

            var pointer = GlobalLock(memory);
            if (pointer == nint.Zero)
            {
                GlobalFree(memory);
                return nint.Zero;
            }

            try
            {
                // pFiles gives the byte offset of the first path, right after the header. fWide=1
                // marks the paths as wide characters, which matches Encoding.Unicode. The drop
                // point and fNC stay zero.
                var dropFiles = new DROPFILES
                {
                    pFiles = dropFilesSize,
                    fWide = 1
                };

                // fDeleteOld is false because the block is newly allocated and zeroed, with
                // nothing earlier to free.
                Marshal.StructureToPtr(dropFiles, pointer, false);
                Marshal.Copy(pathBytes, 0, pointer + dropFilesSize, pathBytes.Length);
            }
            finally
            {
                GlobalUnlock(memory);
            }

            return memory;
        }
    }

    /// <summary>
    /// Walks a fixed FORMATETC array with a cursor shared by Next, Skip and Reset.
    /// </summary>
    private sealed class FormatEtcEnumerator : IEnumFORMATETC
    {
        private readonly FORMATETC[] _formats;
        private int _index;

        public FormatEtcEnumerator(FORMATETC[] formats)
        {
            _formats = formats;
        }

        /// <summary>
        /// Copies up to celt entries from the cursor. With 2 formats and celt=3, 2 are copied and
        /// S_FALSE is returned. pceltFetched is written only when the caller passes an array.
        /// </summary>
        public int Next(int celt, FORMATETC[] rgelt, int[]? pceltFetched)
        {
            var fetched = 0;
            while (fetched < celt && _index < _formats.Length)
            {
                rgelt[fetched] = _formats[_index];
                _index++;
                fetched++;
            }

            if (pceltFetched is { Length: > 0 })
            {
                pceltFetched[0] = fetched;
            }

            return fetched == celt ? S_OK : S_FALSE;
        }

        public int Skip(int celt)
        {
            _index += celt;
            // The cursor can move past the end. Next then fetches nothing, and S_FALSE signals
            // that fewer than celt entries remained.
            return _index > _formats.Length ? S_FALSE : S_OK;
        }

        public int Reset()
        {
            _index = 0;
            return S_OK;
        }

        public void Clone(out IEnumFORMATETC newEnum)
        {
            // The clone shares the formats array but starts at this enumerator's current position,
            // so the two then advance separately.
            newEnum = new FormatEtcEnumerator(_formats)
            {
                _index = _index
            };
        }
    }

    /// <summary>
    /// Declared with the standard IDropSource interface id. PreserveSig makes each method return
    /// its HRESULT as an int instead of throwing.
    /// </summary>
    [ComImport]
    [Guid("00000121-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDropSource
    {
        [PreserveSig]
        int QueryContinueDrag(int fEscapePressed, int grfKeyState);

        [PreserveSig]
        int GiveFeedback(int dwEffect);
    }

    /// <summary>
    /// Follows the standard IDataObject interface id and vtable order. With PreserveSig, each
    /// failure code above goes back to OLE as-is.
    /// </summary>
    [ComImport]
    [Guid("0000010e-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IOleDataObject
    {
        [PreserveSig]
        int GetData(ref FORMATETC format, out STGMEDIUM medium);

        [PreserveSig]
        int GetDataHere(ref FORMATETC format, ref STGMEDIUM medium);

        [PreserveSig]
        int QueryGetData(ref FORMATETC format);

        [PreserveSig]
        int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut);

        [PreserveSig]
        int SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, [MarshalAs(UnmanagedType.Bool)] bool release);

        [PreserveSig]
        int EnumFormatEtc(DATADIR direction, out IEnumFORMATETC enumFormatEtc);

        [PreserveSig]
        int DAdvise(ref FORMATETC formatetc, ADVF advf, IAdviseSink? adviseSink, out int connection);

        [PreserveSig]
        int DUnadvise(int connection);

        [PreserveSig]
        int EnumDAdvise(out IEnumSTATDATA enumAdvise);
    }

    /// <summary>
    /// Two sequential ints, matching the POINT layout that GetCursorPos fills and WindowFromPoint
    /// takes by value.
    /// </summary>
    private struct ScreenPoint
    {
        public int X;
        public int Y;
    }
}
