/*
 * Keeps an Avalonia window attached as a native macOS child of its owner window while it is open,
 * so that the child stays ordered above the owner. The constructor subscribes to the window's
 * Opened, PropertyChanged and Closed events. Each open drops any earlier attachment and asks the
 * attach function to link the owner and the child. A change of Owner detaches, and Closed
 * disposes, which unsubscribes and detaches. The constructor and Dispose both call VerifyAccess,
 * so they must run on the UI thread.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs;

internal sealed class MacOsChildWindowAttachment : IDisposable
{
    private readonly Window _window;
    private readonly Func<Window, Window, IDisposable?> _attach;
    /// <summary>
    /// Current native link, or null when the window is unowned, not yet opened, or the attach
    /// function declined.
    /// </summary>
    private IDisposable? _attachment;
    private bool _disposed;

    private MacOsChildWindowAttachment(Window window, Func<Window, Window, IDisposable?> attach)
    {
        Dispatcher.UIThread.VerifyAccess();
        _window = window;
        _attach = attach;
        window.Opened += OnOpened;
        window.PropertyChanged += OnPropertyChanged;
        window.Closed += OnClosed;
    }

    /// <summary>
    /// The instance is not stored anywhere else; the window's event handlers keep it reachable
    /// until Closed disposes it.
    /// </summary>
    internal static void Track(Window window) =>
        new MacOsChildWindowAttachment(window, NativeAttachment.TryAttach);

    private void OnOpened(object? sender, EventArgs args)
    {
        // Detaching first means that reopening the window never leaves two native links alive.
        Detach();
        if (_window.Owner is not Window owner)
        {
            return;
        }

        var attachment = _attach(owner, _window);
        // The attach call runs native code, so the state is checked again afterwards: if the
        // tracker was disposed, the window hid, or the owner changed meanwhile, the new link is
        // released at once instead of being kept.
        if (_disposed || !_window.IsVisible || _window.Owner != owner)
        {
            attachment?.Dispose();
            return;
        }

        _attachment = attachment;
    }

    private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        // A new owner, or none, invalidates the link; the next Opened builds a fresh one.
        if (args.Property == Window.OwnerProperty)
        {
            Detach();
        }
    }

    private void OnClosed(object? sender, EventArgs args) => Dispose();

    /// <summary>
    /// The field is cleared before Dispose so that any call that reaches Detach again during that
    /// disposal finds nothing left to release.
    /// </summary>
    private void Detach()
    {
        var attachment = _attachment;
        _attachment = null;
        attachment?.Dispose();
    }

    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _window.Opened -= OnOpened;
        _window.PropertyChanged -= OnPropertyChanged;
        _window.Closed -= OnClosed;
        Detach();
    }

    /// <summary>
    /// Holds retained owner and child NSWindow pointers from addChildWindow:ordered: until removal;
    /// the pointers are zero once disposed.
    /// </summary>
    private sealed class NativeAttachment : IDisposable
    {
        private const string ObjectiveCLibrary = "/usr/lib/libobjc.A.dylib";
        /// <summary>
        /// NSWindowAbove ordering mode, which places the child above its owner.
        /// </summary>
        private const nint NSWindowAbove = 1;

        private IntPtr _owner;
        private IntPtr _child;

        [DllImport(ObjectiveCLibrary, EntryPoint = "sel_registerName")]
        private static extern IntPtr RegisterSelector([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

        /// <summary>
        /// objc_msgSend is declared several times, each with the argument and return shape of the
        /// one selector it is used with.
        /// </summary>
        [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
        private static extern IntPtr GetParent(IntPtr receiver, IntPtr selector);

        [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
        private static extern void AddChild(IntPtr receiver, IntPtr selector, IntPtr child, IntPtr orderingMode);

        [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
        private static extern void RemoveChild(IntPtr receiver, IntPtr selector, IntPtr child);

        [DllImport(ObjectiveCLibrary, EntryPoint = "objc_retain")]
        private static extern IntPtr Retain(IntPtr instance);

        [DllImport(ObjectiveCLibrary, EntryPoint = "objc_release")]
        private static extern void Release(IntPtr instance);

        /// <summary>
        /// Retaining both windows keeps the pointers valid until Dispose releases them.
        /// </summary>
        private NativeAttachment(IntPtr owner, IntPtr child)
        {
            _owner = Retain(owner);
            _child = Retain(child);
        }

        /// <summary>
        /// Returns null off macOS, for handles that are not NSWindow or are zero, or when the child
        /// already has a parentWindow; otherwise it adds the child above the owner. If AddChild
        /// throws, the retains are released and the exception is rethrown.
        /// </summary>
        internal static IDisposable? TryAttach(Window owner, Window child)
        {
            if (!OperatingSystem.IsMacOS())
            {
                return null;
            }

            var ownerHandle = owner.TryGetPlatformHandle();
            if (ownerHandle is not { HandleDescriptor: "NSWindow" } ||
                child.TryGetPlatformHandle() is not { HandleDescriptor: "NSWindow" } childHandle ||
                ownerHandle.Handle == IntPtr.Zero || childHandle.Handle == IntPtr.Zero ||
                GetParent(childHandle.Handle, RegisterSelector("parentWindow")) != IntPtr.Zero)
            {
                return null;
            }

            var attachment = new NativeAttachment(ownerHandle.Handle, childHandle.Handle);
            try
            {
                AddChild(attachment._owner, RegisterSelector("addChildWindow:ordered:"), attachment._child,
                    NSWindowAbove);
                return attachment;
            }
            catch
            {
                attachment.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            var owner = _owner;
            var child = _child;
            // A zero owner marks the link as already disposed, which makes repeated calls no-ops.
            if (owner == IntPtr.Zero)
            {
                return;
            }

            _owner = IntPtr.Zero;
            _child = IntPtr.Zero;
            try
            {
                // The child is removed only if it is still parented to this owner, so a link made
                // elsewhere is left alone; the finally block releases both retains either way.
                if (GetParent(child, RegisterSelector("parentWindow")) == owner)
                {
                    RemoveChild(owner, RegisterSelector("removeChildWindow:"), child);
                }
            }
            finally
            {
                Release(child);
                Release(owner);
            }
        }
    }
}
