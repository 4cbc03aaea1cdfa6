// STAND-IN: Microsoft.Web.WebView2's settings, event arguments, requests and responses, with the members
// 004_BeltaDex uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsScriptEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public enum CoreWebView2WebResourceContext
    {
        All = 0,
        Document = 1,
        /// <summary>XMLHttpRequest, fetch and EventSource requests, as in WebView2.</summary>
        XmlHttpRequest = 7,
        Other = 16,
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        Timeout = 7,
        ConnectionAborted = 9,
        ConnectionReset = 10,
        Disconnected = 11,
        CannotConnect = 12,
        HostNameNotResolved = 13,
        OperationCanceled = 14,
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited = 0,
        RenderProcessExited = 1,
    }

    public enum CoreWebView2ProcessFailedReason
    {
        Unexpected = 0,
        Crashed = 3,
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind, CoreWebView2ProcessFailedReason reason)
        {
            ProcessFailedKind = kind;
            Reason = reason;
        }

        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
        public CoreWebView2ProcessFailedReason Reason { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson)
        {
            WebMessageAsJson = webMessageAsJson;
        }

        /// <summary>The message the page posted, as JSON text.</summary>
        public string WebMessageAsJson { get; }

        /// <summary>The message when the page posted a string; otherwise ArgumentException, as in WebView2.</summary>
        public string TryGetWebMessageAsString()
        {
            using (var doc = JsonDocument.Parse(WebMessageAsJson))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.String)
                    throw new ArgumentException("The web message is not a string.");
                return doc.RootElement.GetString();
            }
        }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        internal readonly Dictionary<string, string> Values;

        internal CoreWebView2HttpRequestHeaders(IDictionary<string, string> values)
        {
            Values = new Dictionary<string, string>(values ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        }

        public void SetHeader(string name, string value)
        {
            Values[name] = value;
        }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method, Stream content, CoreWebView2HttpRequestHeaders headers)
        {
            Uri = uri;
            Method = method;
            Content = content;
            Headers = headers;
        }

        public string Uri { get; set; }
        public string Method { get; set; }
        /// <summary>The request body, or null when it has none.</summary>
        public Stream Content { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            Headers = headers;
        }

        internal Stream Content { get; }
        internal int StatusCode { get; }
        internal string ReasonPhrase { get; }
        /// <summary>"Name: value" lines.</summary>
        internal string Headers { get; }
    }

    public class CoreWebView2Deferral
    {
        readonly TaskCompletionSource<bool> _completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Task Completed => _completed.Task;

        public void Complete()
        {
            _completed.TrySetResult(true);
        }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;

        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request)
        {
            Request = request;
        }

        public CoreWebView2WebResourceRequest Request { get; }

        /// <summary>Set by a handler to answer the request itself; left null, the request goes on.</summary>
        public CoreWebView2WebResourceResponse Response { get; set; }

        /// <summary>The request waits for Complete before it is answered or passed on.</summary>
        public CoreWebView2Deferral GetDeferral()
        {
            return Deferral ?? (Deferral = new CoreWebView2Deferral());
        }
    }
}
