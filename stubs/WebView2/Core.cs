// Stand-in for Microsoft.Web.WebView2.Core (see WebView2.cs): the members the app uses. Navigate
// fetches the address over HTTP the way the system route goes (the default proxy) and reports
// the real outcome; no page is rendered and no script is run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors,
        CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse,
        ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved,
        OperationCanceled, RedirectFailed, UnexpectedError,
    }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Never throws WebView2RuntimeNotFoundException in this stub, whereas WebView2 throws it
        /// when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null)
        {
            if (userDataFolder != null) System.IO.Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Edg/120.0";
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message)
        {
            Source = source;
            _message = message;
        }
        public string Source { get; }
        public string TryGetWebMessageAsString() => _message;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
        private readonly Control _host;
        private readonly List<string> _startScripts = new();
        private readonly List<string> _executed = new();
        private int _navigation;

        internal CoreWebView2(Control host) => _host = host;
        internal event Action? Changed;

        public CoreWebView2Settings Settings { get; } = new();
        /// <summary>The address of the current document.</summary>
        public string Source { get; private set; } = "about:blank";
        /// <summary>The text of the current document (the fetched page, or the string given).</summary>
        public string DocumentText { get; private set; } = "";
        /// <summary>The scripts added to run before each document's own.</summary>
        public IReadOnlyList<string> StartScripts { get { lock (_startScripts) return _startScripts.ToList(); } }
        /// <summary>The scripts the app has run in the page, oldest first.</summary>
        public IReadOnlyList<string> Executed { get { lock (_executed) return _executed.ToList(); } }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            lock (_startScripts) _startScripts.Add(javaScript);
            return Task.FromResult("script" + _startScripts.Count);
        }

        /// <summary>
        /// Always gives "null" in this stub and runs nothing; WebView2 returns the script's result
        /// as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            lock (_executed) _executed.Add(javaScript);
            Console.WriteLine("exec: " + javaScript);
            Changed?.Invoke();
            return Task.FromResult("null");
        }

        public void Navigate(string uri)
        {
            var id = ++_navigation;
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel)
            {
                Complete(id, false, CoreWebView2WebErrorStatus.OperationCanceled, null, null);
                return;
            }
            Console.WriteLine("navigate: " + uri);
            Task.Run(async () =>
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                    req.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                    using var res = await Http.SendAsync(req);
                    var text = await res.Content.ReadAsStringAsync();
                    Post(() => Complete(id, res.IsSuccessStatusCode, res.IsSuccessStatusCode
                        ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse,
                        uri, text));
                }
                catch (Exception e)
                {
                    Console.WriteLine("navigate failed: " + e.GetBaseException().Message);
                    Post(() => Complete(id, false, Status(e), null, null));
                }
            });
        }

        /// <summary>
        /// No size limit in this stub; WebView2 refuses content over 2 MB.
        /// </summary>
        public void NavigateToString(string htmlContent)
        {
            var id = ++_navigation;
            var uri = "data:text/html;charset=utf-8," + Uri.EscapeDataString(htmlContent);
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, start);
            Complete(id, !start.Cancel, start.Cancel ? CoreWebView2WebErrorStatus.OperationCanceled
                : CoreWebView2WebErrorStatus.Unknown, start.Cancel ? null : uri, htmlContent);
        }

        /// <summary>
        /// Reloads only http(s) documents in this stub; WebView2 reloads whatever is current.
        /// </summary>
        public void Reload()
        {
            if (Source.StartsWith("http", StringComparison.OrdinalIgnoreCase)) Navigate(Source);
        }

        /// <summary>
        /// Posts a message from the current document to the app, as the page's
        /// window.chrome.webview.postMessage(message) does.
        /// </summary>
        public void PostFromPage(string message)
            => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, message));

        internal string Transcript()
        {
            var lines = new List<string> { "WebView2 stand-in — " + Source };
            lock (_executed) lines.AddRange(_executed.Skip(Math.Max(0, _executed.Count - 30)));
            return string.Join(Environment.NewLine, lines);
        }

        private void Complete(int id, bool ok, CoreWebView2WebErrorStatus status, string? uri, string? text)
        {
            // A navigation replaced by a newer one ends as canceled, as in the real control.
            if (id != _navigation) { ok = false; status = CoreWebView2WebErrorStatus.OperationCanceled; }
            else if (uri != null)
            {
                Source = uri;
                DocumentText = text ?? "";
                Console.WriteLine("document: " + (uri.StartsWith("data:") ? "data: (" + DocumentText.Length + " chars)" : uri));
            }
            Changed?.Invoke();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs
                { IsSuccess = ok, WebErrorStatus = status });
        }

        private void Post(Action a)
        {
            try { _host.BeginInvoke(a); } catch { }
        }

        private static CoreWebView2WebErrorStatus Status(Exception e)
        {
            if (e is TaskCanceledException) return CoreWebView2WebErrorStatus.Timeout;
            if (e.GetBaseException() is WebException we)
                return we.Status == WebExceptionStatus.NameResolutionFailure
                    ? CoreWebView2WebErrorStatus.HostNameNotResolved
                    : we.Status == WebExceptionStatus.TrustFailure || we.Status == WebExceptionStatus.SecureChannelFailure
                        ? CoreWebView2WebErrorStatus.CertificateIsInvalid
                        : CoreWebView2WebErrorStatus.CannotConnect;
            return CoreWebView2WebErrorStatus.CannotConnect;
        }
    }
}
