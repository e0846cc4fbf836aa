/*
 * Runs a save-job print operation on Avalonia's native WKWebView without print or progress panels
 * and awaits its outcome as a bool. RunAsync builds the print info and operation on the main
 * thread, calling WebKit and AppKit selectors through direct objc_msgSend bindings, and starts the
 * operation modally for the view's window. A registered delegate receives the completion callback
 * and completes the shared TaskCompletionSource; a GCHandle keeps that delegate alive until the
 * task finishes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using WebKit;

namespace UI.ViewModels;

internal static class MacOSPrintSaveJob
{
    /// <summary>
    /// Bindings for a one-argument call returning a pointer and a four-argument void call, matched
    /// to the two selectors sent below.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr IntPtr_objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void Void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr(
        IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4);

    // Save the page as a PDF without any panels by running NSPrintOperation
    // directly against Avalonia's native WKWebView.
    internal static async Task<bool> RunAsync(NativeWebView nativeWebView, string fileName)
    {
        var tcs = new TaskCompletionSource<bool>();
        var printDelegate = new MacOSPrintSaveJobDelegate(tcs);
        // Keeps the managed delegate from being collected while only native code refers to it;
        // freed in the finally once the task completes.
        var delegateHandle = GCHandle.Alloc(printDelegate);
        // AppKit and WebKit objects are used on the main thread; every path out of this block
        // completes tcs.
        NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
        {
            try
            {
                if (nativeWebView.TryGetPlatformHandle() is not IAppleWKWebViewPlatformHandle handle
                    || handle.WKWebView == IntPtr.Zero)
                {
                    tcs.SetResult(false);
                    return;
                }

                var webView = Runtime.GetNSObject<WKWebView>(handle.WKWebView);
                var window = webView?.Window;
                if (webView is null || window is null)
                {
                    tcs.SetResult(false);
                    return;
                }

                using var printInfo = new NSPrintInfo();
                // A save-job disposition sends the output to a file rather than a printer.
                printInfo.JobDisposition = "NSPrintSaveJob";
                // Fixed paper size in points with zero margins, so the content fills each page.
                printInfo.PaperSize = new CGSize(612, 792);
                printInfo.LeftMargin = 0;
                printInfo.RightMargin = 0;
                printInfo.TopMargin = 0;
                printInfo.BottomMargin = 0;
                // Let WKWebView draw its background into the saved PDF.
                webView.SetValueForKey(NSObject.FromObject(true), new NSString("drawsBackground"));

                // printOperationWithPrintInfo: is sent by selector and the returned pointer
                // wrapped as an NSPrintOperation.
                var selPrintOperationWithPrintInfo = new Selector("printOperationWithPrintInfo:");
                using var printOperation = Runtime.GetNSObject<NSPrintOperation>(
                    IntPtr_objc_msgSend_IntPtr(
                        webView.Handle, selPrintOperationWithPrintInfo.Handle, printInfo.Handle));
                if (printOperation is null)
                {
                    tcs.SetResult(false);
                    return;
                }

                printOperation.JobTitle = fileName;
                printOperation.ShowsPrintPanel = false;
                printOperation.ShowsProgressPanel = false;

                var selRunOperation = new Selector("runOperationModalForWindow:delegate:didRunSelector:contextInfo:");
                var selPrintOperationDidRun = new Selector("printOperationDidRun:success:contextInfo:");
                // Runs modally for the window and later sends
                // printOperationDidRun:success:contextInfo: to the delegate, which completes tcs;
                // no context info is passed.
                Void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr(
                    printOperation.Handle,
                    selRunOperation.Handle,
                    window.Handle,
                    printDelegate.Handle,
                    selPrintOperationDidRun.Handle,
                    IntPtr.Zero);
            }
            catch (Exception ex)
            {
                // The exception resurfaces from the await below.
                tcs.SetException(ex);
            }
        });

        try
        {
            return await tcs.Task;
        }
        finally
        {
            // Reached only after the callback, an early exit or an exception has completed the
            // task.
            delegateHandle.Free();
        }
    }
}

/// <summary>
/// Registered with the Objective-C runtime so AppKit can call the exported selector below.
/// </summary>
[Register("CanopyPrintOperationDelegate")]
internal sealed class MacOSPrintSaveJobDelegate : NSObject
{
    private readonly TaskCompletionSource<bool> tcs;

    public MacOSPrintSaveJobDelegate(TaskCompletionSource<bool> taskCompletionSource)
    {
        tcs = taskCompletionSource;
    }

    [Export("printOperationDidRun:success:contextInfo:")]
    public void PrintOperationDidRun(NSPrintOperation operation, bool success, IntPtr __)
    {
        // TrySetResult ignores a repeated callback instead of throwing.
        tcs.TrySetResult(success);
    }
}
