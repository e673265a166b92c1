/*
 * Sets up one shared test environment for every test class in the "app" collection, and drives the
 * app's main window inside it. The environment has a temp data folder, a Python stub server
 * started as a child process, proxy and PATH variables pointing at that server and its tools, and
 * one background STA thread running a message loop around a hidden host form. App clears the saved
 * state, optionally seeds it, and opens the main window on that thread. It then posts bridge
 * messages as the page would and reads back the scripts the app ran on the page. Stand must be
 * constructed before App is used, because every UI call goes through its host form.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace DalreLix.Tests;

/// <summary>
/// xUnit builds one Stand for this collection and shares it among its classes.
/// </summary>
[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<Stand> { }

/// <summary>
/// The run's own data folder, the servers' stand-in (stubs/servers.py) on loopback reached as the
/// system route, the Windows tools' stand-ins on PATH, and one UI thread for the forms.
/// </summary>
public sealed class Stand : IDisposable
{
    /// <summary>
    /// The process id in the name keeps runs that overlap apart.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dalrelix-tests-" + Process.GetCurrentProcess().Id);
    public static readonly string StubsDir = Path.Combine(Root, "stubs");
    public static readonly string ToolsLog = Path.Combine(Root, "tools.log");
    public const string Key = "https://node-one.example/sub/demo";
    private static Form _host = null!;
    private readonly Process _server;

    public Stand()
    {
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "stubs", "servers.py"))) repo = Path.GetDirectoryName(repo)!;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("DALRELIX_STUB_LOG", ToolsLog);
        // Prepending stubs/bin makes its tools shadow any of the same name.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Directory.CreateDirectory(StubsDir);
        _server = Process.Start(new ProcessStartInfo("python3", $"\"{repo}/stubs/servers.py\" --dir \"{StubsDir}\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Blocks until the server prints its first line, a JSON object such as {"proxy": 8080}, so
        // this also waits for the server to be up.
        int port = JsonNode.Parse(_server.StandardOutput.ReadLine()!)!["proxy"]!.GetValue<int>();
        // Runs after the port line and is awaited, so the CA in StubsDir is registered before any
        // request goes through the proxy.
        Process.Start(new ProcessStartInfo("cert-sync", $"--user \"{StubsDir}/ca.pem\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!.WaitForExit();
        Environment.SetEnvironmentVariable("https_proxy", $"http://127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("http_proxy", $"http://127.0.0.1:{port}");
        // Loopback traffic skips the proxy.
        Environment.SetEnvironmentVariable("no_proxy", "localhost,127.0.0.1");
        var ready = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            _host = new Form();
            // Reading Handle creates the window on this thread, which Invoke needs.
            _ = _host.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Without this wait, an early Ui call could find _host still null.
        ready.Wait();
    }

    public static void Ui(Action a) => _host.Invoke(a);

    public static T Ui<T>(Func<T> f) => (T)_host.Invoke(f);

    /// <summary>
    /// Polls every 100 ms and throws TimeoutException carrying what once the limit passes.
    /// </summary>
    public static void Wait(Func<bool> done, int seconds = 30, string what = "condition")
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException(what);
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // SIGTERM, so the stand-in stops its VLESS servers too.
        Process.Start("kill", _server.Id.ToString())?.WaitForExit();
        // Gives up after 5 seconds without throwing.
        _server.WaitForExit(5000);
    }
}

/// <summary>DalreLix's main window as the program starts it, with the WebView2 stand-in as its page.</summary>
public sealed class App : IDisposable
{
    public MainForm Form = null!;
    public VpnCore Core => Form.Core;
    /// <summary>
    /// Null until WebView2 has finished initializing.
    /// </summary>
    public CoreWebView2? Web => Stand.Ui(() => Form.Controls.OfType<WebView2>().First().CoreWebView2);

    /// <summary>A fresh start: no settings but those seed writes.</summary>
    public static App Start(Action<AppState>? seed = null, bool autostart = false, bool connect = false)
    {
        foreach (var f in new[] { "state.json", "session", "pending-login.txt" })
            File.Delete(Path.Combine(Paths.Data, f));
        if (seed != null)
        {
            var s = new AppState();
            seed(s);
            s.Save();
        }
        var app = new App();
        Stand.Ui(() =>
        {
            app.Form = new MainForm(autostart, connect);
            app.Form.Show();
        });
        // With autostart, the caller decides what to wait for.
        if (!autostart) app.WaitPage();
        return app;
    }

    public void WaitPage() => Stand.Wait(() => Web?.Source.StartsWith(MainForm.Home) == true && Snapshots().Any(), what: "page");

    /// <summary>Posts a bridge message from the page, as window.chrome.webview.postMessage does.</summary>
    public void Post(string cmd, params object[] args)
    {
        // For example, Post("x", 1, "a") sends {"cmd":"x","args":[1,"a"]}.
        var msg = new JsonObject { ["cmd"] = cmd, ["args"] = new JsonArray(args.Select(a => JsonValue.Create(a)).ToArray<JsonNode?>()) };
        Stand.Ui(() => Web!.PostFromPage(msg.ToJsonString()));
    }

    /// <summary>The page's connect, until the app reports the state "on".</summary>
    public void Connect()
    {
        // The mark is taken before posting, so an older "on" event cannot satisfy the wait.
        int mark = Mark();
        Post("connect");
        WaitEvent(e => (string?)e["state"] == "on", mark);
    }

    public int Mark() => Web!.Executed.Count;

    /// <summary>The payloads the app passed to the page hook (window.scNative or window.__scSnap), oldest first.</summary>
    public List<JsonObject> Calls(string hook, int from = 0) => Web!.Executed.Skip(from)
        .Where(s => s.StartsWith($"window.{hook}&&"))
        .Select(s => JsonNode.Parse(s.Substring(s.IndexOf('(') + 1, s.Length - s.IndexOf('(') - 2))!.AsObject()).ToList();

    /// <summary>
    /// Calls parses the text between the first '(' and the final character of each matching script.
    /// </summary>
    public List<JsonObject> Events(int from = 0) => Calls("scNative", from);

    /// <summary>
    /// Snap calls without servers are skipped.
    /// </summary>
    public List<JsonObject> Snapshots(int from = 0) => Calls("__scSnap", from).Where(s => s["servers"] != null).ToList();

    public JsonObject WaitEvent(Func<JsonObject, bool> match, int from, int seconds = 40)
    {
        JsonObject? hit = null;
        // The first match at or after from wins.
        Stand.Wait(() => (hit = Events(from).FirstOrDefault(match)) != null, seconds, "event");
        return hit!;
    }

    public void Dispose()
    {
        // The core is shut down first, off the UI thread, and only then is the form disposed on
        // the UI thread.
        Core.Shutdown();
        Stand.Ui(() => Form.Dispose());
    }
}
