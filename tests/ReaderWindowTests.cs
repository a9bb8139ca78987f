using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class ReaderWindowTests : IDisposable {
    private const string LinkFailed = "Не удалось открыть ссылку";
    private readonly ReaderWindow window = new ReaderWindow();
    private readonly System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 50 };
    /// <summary>
    /// Keeps a form that is still open at a later tick from being answered or recorded twice.
    /// </summary>
    private readonly HashSet<Form> seen = new HashSet<Form>();
    // Titles of the dialogs and message boxes that the window opened, in order.
    private readonly List<string> answered = new List<string>();

    public ReaderWindowTests() {
        // Each box or dialog that the window opens is answered with its accept button.
        answer.Tick += (source, args) => {
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) {
                if (form == window || !seen.Add(form)) continue;
                answered.Add(form.Text);
                form.AcceptButton.PerformClick();
            }
        };
        answer.Start();
    }

    public void Dispose() {
        answer.Dispose();
        window.Dispose();
    }

    private WebView2 Start() {
        window.Show();
        var browser = window.Controls.OfType<WebView2>().Single();
        for (var i = 0; i < 500 && browser.Text == ""; i++) {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return browser;
    }

    [Fact]
    public void StartsAndOpensTheLibraryPage() {
        var browser = Start();
        Assert.Equal("ТАСС · Библиотека", window.Text);
        Assert.StartsWith("https://reader.evdera.local/index.html" + Environment.NewLine + "window.evderaDesktop = true;", browser.Text);
        Assert.Contains("<h1>ТАСС · Библиотека</h1>", browser.Text);
        Assert.Contains("Сохранить библиотеку для передачи", browser.Text);
        Assert.Empty(answered);
    }

    [Fact]
    public void SendsLinksThatLeaveTheHostToTheSystemBrowser() {
        var browser = Start();
        var page = browser.Text;
        // An https link to another host brings up the failure box; the http link and the lookalike
        // host that only begins with the reader's host add one more box between them, not two.
        browser.CoreWebView2.Navigate("https://tass.ru/");
        Assert.Equal(new[] { LinkFailed }, answered);
        browser.CoreWebView2.Navigate("http://tass.ru/");
        Assert.Single(answered);
        browser.CoreWebView2.Navigate("https://reader.evdera.local.example.com/index.html");
        Assert.Equal(2, answered.Count);
        Assert.Equal(page, browser.Text);
        browser.CoreWebView2.Navigate("https://reader.evdera.local/other.html");
        Assert.StartsWith("https://reader.evdera.local/other.html", browser.Text);
        Assert.Equal(2, answered.Count);
    }

    [Fact]
    public void HandsANewWindowToTheSystemBrowser() {
        var browser = Start();
        Assert.True(browser.CoreWebView2.OpenWindow("https://tass.ru/"));
        Assert.Equal(new[] { LinkFailed }, answered);
    }

    [Fact]
    public void SavesTheArchiveThatThePageSends() {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        // The assert below expects the saved file in this fresh folder once the save dialog is
        // accepted.
        Directory.SetCurrentDirectory(folder);
        var browser = Start();
        browser.CoreWebView2.PostMessage("{\"action\":\"saveArchive\",\"filename\":\"library.evdera\",\"base64\":\"AQID/w==\"}");
        Assert.Equal(new[] { "Сохранить библиотеку для передачи" }, answered);
        Assert.Equal(new byte[] { 1, 2, 3, 255 }, File.ReadAllBytes(Path.Combine(folder, "library.evdera")));
        Assert.EndsWith("{detail:{message:\"Архив сохранён для передачи.\"}}));", browser.Text);

        // Without base64 no file is written; the failure message arrives as the last executed
        // script and no second dialog opens.
        browser.CoreWebView2.PostMessage("{\"action\":\"saveArchive\",\"filename\":\"library.evdera\"}");
        Assert.Contains("{detail:{message:\"Не удалось сохранить архив. ", browser.Text.Split('\n').Last());
        var page = browser.Text;
        // The .zip filename is ignored: no dialog opens and the text stays the same.
        browser.CoreWebView2.PostMessage("{\"action\":\"saveArchive\",\"filename\":\"library.zip\",\"base64\":\"AQID\"}");
        Assert.Equal(page, browser.Text);
        Assert.Single(answered);
    }
}
