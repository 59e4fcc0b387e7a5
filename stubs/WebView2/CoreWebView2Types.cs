// Stand-in for the WebView2 runtime: the settings, event arguments and enumerations of
// Microsoft.Web.WebView2.Core that src/ uses, with the values it reads and sets.
using System;
using System.Collections.Generic;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Holds only the WebView2 settings, event arguments and enumerations that the program uses.
    /// The settings are plain properties that start false, whereas most of WebView2's start true
    /// and change the control's behaviour.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool IsScriptEnabled { get; set; }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2WebResourceContext { All }

    [Flags]
    public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1, SharedWorker = 2, ServiceWorker = 4, All = -1 }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2ContextMenuItemKind { Command, CheckBox, Radio, Separator, Submenu }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public enum CoreWebView2WebErrorStatus { Unknown = 0, OperationCanceled = 14 }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
    }

    /// <summary>
    /// There is no GetDeferral here, so a response must be set before the handler returns, whereas
    /// WebView2's arguments offer a deferral.
    /// </summary>
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    // PermissionRequested and ContextMenuRequested have no DevTools counterpart: their arguments are
    // declared for src/ and never made.
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
    }

    public class CoreWebView2ContextMenuItem
    {
        public string Name { get; internal set; }
        public CoreWebView2ContextMenuItemKind Kind { get; internal set; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }
}
