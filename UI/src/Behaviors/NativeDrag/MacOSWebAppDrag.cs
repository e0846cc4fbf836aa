/*
 * Starts a native macOS drag session from a WKWebView so files, or an opaque token when no paths
 * are given, can be dragged out of the app, and reports through a callback whether the drop
 * counts. A local event monitor, installed on the first Start, records the latest left-mouse event
 * and sets a shared cancel flag on Escape. Start needs a mouse event to anchor the session and
 * falls back to the recorded one. The static dragging source holds the callback until the session
 * ends, when it decides the result and clears itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Controls;
using Avalonia.Platform;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using WebKit;

namespace UI.Behaviors.NativeDrag;

internal static class MacOSWebAppDrag
{
    /// <summary>
    /// Fallback source event for Start when the current event is not a left mouse down or drag;
    /// updated on every such event the monitor sees.
    /// </summary>
    private static NSEvent? _lastMouseDragEvent;
    private static NSObject? _eventMonitor;
    /// <summary>
    /// Set by the monitor on Escape, reset at each Start and read in Ended, so an Escape pressed
    /// between drags is forgotten.
    /// </summary>
    private static bool _cancelled;
    /// <summary>
    /// Keeps the current dragging source referenced from managed code until Ended clears it.
    /// </summary>
    private static WebAppDraggingSource? _draggingSource;

    private static void EnsureEventMonitor()
    {
        // Remember the latest mouse event to start drags from, and note Escape
        // presses that cancel a running drag.
        _eventMonitor ??= NSEvent.AddLocalMonitorForEventsMatchingMask(
            NSEventMask.LeftMouseDown | NSEventMask.LeftMouseDragged | NSEventMask.KeyDown,
            nsEvent =>
            {
                if (nsEvent.Type == NSEventType.KeyDown)
                {
                    // The |= keeps the flag true once set, so later keys cannot clear it before
                    // the session ends.
                    _cancelled |= nsEvent.KeyCode == 53; // kVK_Escape
                }
                else
                {
                    _lastMouseDragEvent = nsEvent;
                }

                // Returning the event unchanged lets normal dispatch continue; the monitor only
                // observes.
                return nsEvent;
            });
    }

    public static void Start(
        NativeWebView nativeWebView,
        IReadOnlyList<string> filePaths,
        string token,
        Action<bool> completed)
    {
        EnsureEventMonitor();
        _cancelled = false;

        if (nativeWebView.TryGetPlatformHandle() is not IAppleWKWebViewPlatformHandle handle
            || handle.WKWebView == IntPtr.Zero)
        {
            completed(false);
            return;
        }

        var webView = Runtime.GetNSObject<WKWebView>(handle.WKWebView);
        var sourceEvent = NSApplication.SharedApplication.CurrentEvent;
        // Prefer the current event, otherwise the last recorded mouse event; give up below if
        // neither is a left mouse down or drag.
        if (sourceEvent is not { Type: NSEventType.LeftMouseDown or NSEventType.LeftMouseDragged })
        {
            sourceEvent = _lastMouseDragEvent;
        }

        if (webView is null || sourceEvent is not { Type: NSEventType.LeftMouseDown or NSEventType.LeftMouseDragged })
        {
            completed(false);
            return;
        }

        // Passing null converts from window coordinates into the web view's own, so each icon can
        // be centred on the pointer.
        var localPoint = webView.ConvertPointFromView(sourceEvent.LocationInWindow, null);
        var draggingItems = new List<NSDraggingItem>();
        // With no paths one item is still built so the session has something to drag; it carries
        // the token as generic data instead of a file URL.
        var pasteboardedFilePaths = filePaths.Count > 0 ? filePaths : new[] { string.Empty };
        foreach (var filePath in pasteboardedFilePaths)
        {
            var pasteboardItem = new NSPasteboardItem();

            // In-app drops are resolved through this token; external drops get real file URLs.
            pasteboardItem.SetDataForType(
                NSData.FromArray(Encoding.UTF8.GetBytes(token)),
                "video.hedge.canopy.drag-token");
            if (!string.IsNullOrEmpty(filePath))
            {
                pasteboardItem.SetStringForType(NSUrl.FromFilename(filePath).AbsoluteString, "public.file-url");
            }
            else
            {
                pasteboardItem.SetDataForType(NSData.FromArray(Encoding.UTF8.GetBytes(token)), "public.data");
            }

            var draggingItem = new NSDraggingItem(pasteboardItem);
            // Items without a path show the root folder's icon.
            var icon = NSWorkspace.SharedWorkspace.IconForFile(string.IsNullOrEmpty(filePath) ? "/" : filePath);
            // Example: pointer at (100, 200) with a 32 by 32 icon gives a frame starting at (84,
            // 184), 32 wide and 32 high.
            var draggingFrame = new CGRect(
                localPoint.X - icon.Size.Width / 2,
                localPoint.Y - icon.Size.Height / 2,
                icon.Size.Width,
                icon.Size.Height);
            draggingItem.SetDraggingFrame(draggingFrame, icon);
            draggingItems.Add(draggingItem);
        }

        _draggingSource = new WebAppDraggingSource(completed);
        webView.BeginDraggingSession(draggingItems.ToArray(), sourceEvent, _draggingSource);
    }

    [Register("CanopyWebAppDraggingSource")]
    internal sealed class WebAppDraggingSource : NSObject, INSDraggingSource
    {
        private readonly Action<bool> completed;

        public WebAppDraggingSource(Action<bool> completed)
        {
            this.completed = completed;
        }

        [Export("draggingSession:sourceOperationMaskForDraggingContext:")]
        public NSDragOperation SourceOperationMaskForDraggingContext(NSDraggingSession session, NSDraggingContext context)
        {
            // Copy only.
            return NSDragOperation.Copy;
        }

        [Export("draggingSession:endedAtPoint:operation:")]
        public void Ended(NSDraggingSession session, CGPoint point, NSDragOperation operation)
        {
            // The reported operation is ignored: the drag counts only when it was not
            // cancelled by Escape and ended outside this app's windows.
            nint windowNumber = NSWindow.WindowNumberAtPoint(point, 0);
            // A window number of 0 or less means no window at the point; a positive one counts
            // only if this app owns that window.
            bool overAppWindow = windowNumber > 0 && NSApplication.SharedApplication.WindowWithWindowNumber(windowNumber) is not null;
            var escapeEvent = NSApplication.SharedApplication.CurrentEvent;
            // A drag also fails when the event ending the session is itself an Escape key down.
            bool escapeReleased = escapeEvent?.Type == NSEventType.KeyDown && escapeEvent.KeyCode == 53;
            // Cleared before the callback so a new Start from inside it is not undone.
            _draggingSource = null;
            completed(!_cancelled && !escapeReleased && !overAppWindow);
        }
    }
}
