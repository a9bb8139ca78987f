// Stand-in for Microsoft Edge WebView2, built in its place off Windows. It runs no script: it shows
// the current document's mapped file as text, then each script that the host executes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2HostResourceAccessKind { DenyCors = 2 }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment {
        /// <summary>
        /// Always succeeds and ignores both folders, unlike WebView2, whose CreateAsync throws
        /// WebView2RuntimeNotFoundException when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) {
            Source = source;
            WebMessageAsJson = json;
        }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2 {
        private readonly Action<string> show;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> documentScripts = new List<string>();
        private string source;
        private string shown = "";

        internal CoreWebView2(Action<string> show) { this.show = show; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        /// <summary>
        /// The stub ignores accessKind, whereas WebView2 enforces it.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) {
            folders[hostName] = folderPath;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            documentScripts.Add(javaScript);
            return Task.FromResult(documentScripts.Count.ToString());
        }

        /// <summary>
        /// Raises NavigationStarting and loads the mapped file before returning, whereas WebView2's
        /// Navigate returns at once and raises its events later; an unmapped host shows a fixed
        /// text here instead of loading from the network.
        /// </summary>
        public void Navigate(string uri) {
            var address = new Uri(uri);
            var request = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, request);
            if (request.Cancel) return;
            source = uri;
            var file = folders.TryGetValue(address.Host, out var folder)
                ? Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'))
                : null;
            var document = File.Exists(file) ? File.ReadAllText(file) : "Nothing is there.";
            shown = uri + Environment.NewLine + string.Join(Environment.NewLine, documentScripts)
                + Environment.NewLine + Environment.NewLine + document;
            show(shown);
        }

        public Task<string> ExecuteScriptAsync(string javaScript) {
            shown += Environment.NewLine + javaScript;
            show(shown);
            // Always yields "null", unlike WebView2, which yields the script's result as JSON.
            return Task.FromResult("null");
        }

        // What the page's chrome.webview.postMessage(...) does.
        public void PostMessage(string webMessageAsJson) {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, webMessageAsJson));
        }

        // What the page's window.open(uri) does; nothing opens here.
        public bool OpenWindow(string uri) {
            var request = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, request);
            return request.Handled;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        private readonly TextBox page = new TextBox {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill
        };

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(Show);
            return Task.CompletedTask;
        }

        private void Show(string text) {
            if (page.Parent == null) Controls.Add(page);
            Text = page.Text = text;
        }
    }
}
