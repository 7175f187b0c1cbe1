using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Platform;

namespace VellaVia.Mac.Platform;

/// <summary>
/// The Script View's web view on macOS: a WKWebView hosted in an Avalonia NativeControlHost
/// (the WKWebView is created by name through the Objective-C runtime, no native sources to
/// build). The view loads a page over a loopback port; the page's messages travel
/// ScriptPageServer's token-gated bridge.
/// </summary>
public sealed class WebKitView : NativeControlHost
{
    private string? _url;

    /// <summary>Load a page URL — applied now if the native view exists, else when it does.</summary>
    public void Load(string url) { _url = url; if (_webView != IntPtr.Zero) LoadNow(); }

    /// <summary>Why the view couldn't be made (WebKit missing, ...) — shown to the operator.</summary>
    public string? Problem { get; private set; }

    /// <summary>Re-request the page (the Script View Reload verb).</summary>
    public void Reload() { if (_webView != IntPtr.Zero) Send(_webView, sel_registerName("reload")); }

    // The objc runtime is already loaded (Avalonia runs on it); called through directly.
    private const string ObjC = "/usr/lib/libobjc.dylib";
    /// <summary>
    /// objc_msgSend is declared once per argument shape, so each call marshals its arguments to
    /// match the selector's signature.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_getClass")] private static extern IntPtr objc_getClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")] private static extern IntPtr sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr Send(IntPtr receiver, IntPtr selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr arg);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr SendRect(IntPtr receiver, IntPtr selector, CGRect rect, IntPtr arg);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void SendULong(IntPtr receiver, IntPtr selector, ulong arg);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void SendBool(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.I1)] bool arg);

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlopen")] private static extern IntPtr dlopen(string path, int mode);
    private const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    [DllImport(CoreFoundationLib, EntryPoint = "CFStringCreateWithCString")] private static extern IntPtr CFStringCreateWithCString(IntPtr alloc, string cStr, uint encoding);
    [DllImport(CoreFoundationLib, EntryPoint = "CFRelease")] private static extern void CFRelease(IntPtr cf);

    private IntPtr _webView = IntPtr.Zero;

    [StructLayout(LayoutKind.Sequential)]
    private struct CGRect
    {
        public double X, Y, W, H;
    }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        try
        {
            // WebKit is loaded so objc_getClass can find its classes. The class check below
            // catches a failure.
            dlopen("/System/Library/Frameworks/WebKit.framework/WebKit", 2);   // RTLD_NOW (2)
            var configClass = objc_getClass("WKWebViewConfiguration");
            var webViewClass = objc_getClass("WKWebView");
            if (configClass == IntPtr.Zero || webViewClass == IntPtr.Zero)
                throw new InvalidOperationException("WebKit isn't available.");
            var config = Send(Send(configClass, sel_registerName("alloc")), sel_registerName("init"));
            // A minimum of 100 points stands in when the control has not been laid out yet.
            var frame = new CGRect { X = 0, Y = 0, W = Math.Max(100, Bounds.Width), H = Math.Max(100, Bounds.Height) };
            _webView = SendRect(Send(webViewClass, sel_registerName("alloc")), sel_registerName("initWithFrame:configuration:"), frame, config);
            // The configuration came from alloc/init, so this release balances it after use.
            Send(config, sel_registerName("release"));
            if (_webView == IntPtr.Zero)
                throw new InvalidOperationException("The web view couldn't be made.");
            // NSViewWidthSizable | NSViewHeightSizable: follow the control's size.
            SendULong(_webView, sel_registerName("setAutoresizingMask:"), 2 | 16);
            // No back/forward swipe gestures.
            SendBool(_webView, sel_registerName("setAllowsBackForwardNavigationGestures:"), false);
            if (_url is not null) LoadNow();
            return new PlatformHandle(_webView, "NSView");
        }
        catch (Exception ex)
        {
            Problem = ex.Message;
            Log.Warn("Script View: the WebKit view couldn't be made.", ex);
            // The fallback gives the host a native handle even without WebKit. Problem tells the
            // operator why.
            return base.CreateNativeControlCore(parent);
        }
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // Only the WKWebView made here is released. Any other handle is the fallback and goes to
        // the base class.
        if (_webView != IntPtr.Zero && control.Handle == _webView)
        {
            try
            {
                Send(_webView, sel_registerName("removeFromSuperview"));
                // This balances the alloc in CreateNativeControlCore.
                Send(_webView, sel_registerName("release"));
            }
            catch { }
            _webView = IntPtr.Zero;
            return;
        }
        base.DestroyNativeControlCore(control);
    }

    private void LoadNow()
    {
        // The CFString is passed where an NSString is expected and released in finally once the
        // request is made.
        var urlString = CFStringCreateWithCString(IntPtr.Zero, _url!, 0x08000100);   // kCFStringEncodingUTF8
        try
        {
            var url = Send(objc_getClass("NSURL"), sel_registerName("URLWithString:"), urlString);
            var request = Send(objc_getClass("NSURLRequest"), sel_registerName("requestWithURL:"), url);
            Send(_webView, sel_registerName("loadRequest:"), request);
        }
        finally { CFRelease(urlString); }
    }
}
