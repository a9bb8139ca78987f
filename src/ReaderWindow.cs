/*
 * Hosts a desktop reader that shows local web pages in an embedded WebView2 browser. After the
 * form is first shown, Initialize creates a browser profile, maps a virtual host name onto the www
 * folder beside the executable, and loads its index page. Navigation outside that origin is
 * cancelled and handed to the system browser, and only https addresses are passed on. Pages may
 * post a JSON message asking to save a base64 archive; SaveArchive writes it through a save dialog
 * and reports the outcome back to the page as a DOM event.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

public class ReaderWindow : Form {
    private const string Origin = "https://reader.evdera.local";
    private readonly WebView2 browser = new WebView2();
    private readonly string root = AppDomain.CurrentDomain.BaseDirectory;

    public ReaderWindow() {
        Text = "ТАСС · Библиотека";
        Size = new Size(1280, 900);
        MinimumSize = new Size(390, 600);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(16, 23, 34);
        var icon = Path.Combine(root, "evdera.ico");
        if (File.Exists(icon)) Icon = new Icon(icon);
        browser.Dock = DockStyle.Fill;
        browser.DefaultBackgroundColor = BackColor;
        Controls.Add(browser);
        // Setup is deferred until the window is first shown and runs in an async void handler, so
        // its errors are caught inside Initialize, which closes the form on failure.
        Shown += Initialize;
    }

    private async void Initialize(object sender, EventArgs args) {
        try {
            var data = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NorbeVo");
            Directory.CreateDirectory(data);
            // The browser profile lives in a folder under local application data, created
            // beforehand.
            var environment = await CoreWebView2Environment.CreateAsync(null, data);
            await browser.EnsureCoreWebView2Async(environment);
            var core = browser.CoreWebView2;
            // Requests to the virtual host are served from the www folder next to the executable,
            // so the app needs no web server or network.
            core.SetVirtualHostNameToFolderMapping(
                "reader.evdera.local",
                Path.Combine(root, "www"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            core.Settings.IsStatusBarEnabled = false;
            // Developer tools are enabled only when the environment variable equals exactly "1".
            core.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("NORBEVO_DEV") == "1";
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.IsZoomControlEnabled = true;
            // The flag is set before any page script runs in each new document, so pages can
            // detect the desktop host.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("window.evderaDesktop = true;");
            core.WebMessageReceived += SaveArchive;
            core.NewWindowRequested += (source, request) => {
                request.Handled = true;
                OpenExternal(request.Uri);
            };
            core.NavigationStarting += (source, request) => {
                // Any address not under Origin followed by a slash is cancelled, including other
                // hosts, and handed to OpenExternal.
                if (request.Uri.StartsWith(Origin + "/", StringComparison.OrdinalIgnoreCase)) return;
                request.Cancel = true;
                OpenExternal(request.Uri);
            };
            core.Navigate(Origin + "/index.html");
        } catch (WebView2RuntimeNotFoundException) {
            MessageBox.Show(
                "Для запуска требуется Microsoft Edge WebView2 Runtime. Установите его из комплекта Microsoft и снова откройте приложение.\n\nПосле установки библиотека работает без интернета.\n\nhttps://developer.microsoft.com/microsoft-edge/webview2/",
                "Компонент для чтения",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            Close();
        } catch (Exception error) {
            MessageBox.Show(error.Message, "Не удалось открыть библиотеку", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    private void OpenExternal(string address) {
        // Only absolute https addresses are opened in the shell; others are silently ignored.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var target) || target.Scheme != "https") return;
        try {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) {
                UseShellExecute = true
            });
        } catch (Exception error) {
            MessageBox.Show(error.Message, "Не удалось открыть ссылку");
        }
    }

    private async void SaveArchive(object sender, CoreWebView2WebMessageReceivedEventArgs request) {
        // Messages from pages outside Origin are ignored with no reply.
        if (!request.Source.StartsWith(Origin + "/", StringComparison.OrdinalIgnoreCase)) return;
        string message;
        try {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 90000000 };
            var input = serializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(request.WebMessageAsJson);
            // A missing key throws, and the catch below reports it to the page as a failure.
            if (input["action"] != "saveArchive") return;
            // Directory parts are stripped, so "..\x.evdera" becomes "x.evdera".
            var suggested = Path.GetFileName(input["filename"]);
            // The base64 text is capped at the same 90,000,000 characters, so the decoded file is
            // at most 67,500,000 bytes (three bytes per four characters).
            if (!suggested.EndsWith(".evdera", StringComparison.OrdinalIgnoreCase) || input["base64"].Length > serializer.MaxJsonLength) return;
            using (var dialog = new SaveFileDialog {
                Title = "Сохранить библиотеку для передачи",
                Filter = "Библиотека ТАСС (*.evdera)|*.evdera",
                FileName = suggested,
                DefaultExt = "evdera",
                AddExtension = true
            }) {
                // Cancelling the dialog returns without sending any result to the page.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                File.WriteAllBytes(dialog.FileName, Convert.FromBase64String(input["base64"]));
            }
            message = "Архив сохранён для передачи.";
        } catch (Exception error) {
            message = "Не удалось сохранить архив. " + error.Message;
        }
        // The message is serialized as a JSON string literal, so quotes in error text cannot break
        // the injected script.
        await browser.CoreWebView2.ExecuteScriptAsync(
            "window.dispatchEvent(new CustomEvent('evderaNativeResult',{detail:{message:" +
            new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(message) +
            "}}));");
    }

    /// <summary>
    /// WinForms and its common dialogs require a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new ReaderWindow());
    }
}
