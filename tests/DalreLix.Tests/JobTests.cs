/*
 * Runs the whole program end to end, with one test for each user-facing job. Each test starts the
 * app with App.Start, sometimes with seeded state or the autostart and connect flags. It then
 * talks to the app as its page would through app.Post, and checks what comes back through
 * app.Mark, WaitEvent, Snapshots and Calls, or through side effects in the current user's
 * registry, the saved AppState and the tools log. The xUnit collection "app" also holds RuleTests,
 * so no two of these tests run at once. That matters because they all write the same proxy keys,
 * state file and files in the stubs folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Xunit;

namespace DalreLix.Tests;

/// <summary>One test a job of ../shared/JOBS.md, through the program as it joins its parts.</summary>
[Collection("app")]
public sealed class JobTests
{
    /// <summary>
    /// Per-user proxy settings: ProxyEnable and ProxyServer here are what the app switches on
    /// connect and must put back on disconnect or after a crash.
    /// </summary>
    const string ProxyKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>
    /// CreateSubKey opens the key or creates it first, so on a fresh profile a value that was never
    /// set reads as null instead of throwing.
    /// </summary>
    static object? ProxyValue(string name)
    {
        using var k = Registry.CurrentUser.CreateSubKey(ProxyKey);
        return k.GetValue(name);
    }

    /// <summary>
    /// A missing log reads as empty, so a Contains check against it stays false, rather than
    /// throwing, until the first tool run writes the file.
    /// </summary>
    static string ToolsLog() => File.Exists(Stand.ToolsLog) ? File.ReadAllText(Stand.ToolsLog) : "";

    [Fact]
    public void Start_SeedsBridgeOpensHomeAndHidesOnClose()
    {
        // The bridge must be the only start script, and its placeholder must be replaced by init
        // data that carries the version and device id. Closing then only hides the window: it is
        // no longer visible but is not disposed, so the app keeps running in the tray.
        using var app = App.Start();
        var bridge = app.Web!.StartScripts.Single();
        Assert.DoesNotContain("__INIT__", bridge);
        Assert.Contains($"\"version\":\"{AppInfo.Version}\"", bridge);
        Assert.Contains($"\"deviceId\":\"{app.Core.DeviceId}\"", bridge);
        Stand.Ui(() => app.Form.Close());
        Assert.False(Stand.Ui(() => app.Form.Visible));
        Assert.False(app.Form.IsDisposed);
    }

    [Fact]
    public void Autostart_StaysInTrayUntilShown()
    {
        // After a second in autostart mode there is still no window and no web view (Web is null).
        // Only showing from the tray creates the page.
        using var app = App.Start(autostart: true);
        Thread.Sleep(1000);
        Assert.False(Stand.Ui(() => app.Form.Visible));
        Assert.Null(app.Web);
        Stand.Ui(() => app.Form.ShowFromTray());
        app.WaitPage();
    }

    [Fact]
    public void ConnectFlag_ConnectsAtStart()
    {
        // A first, ordinary start signs in and saves its state. The second start copies that
        // account into its seed and marks registration as done, so connect: true finds a server
        // and a token and has to be running without any page action.
        AppState signedIn;
        using (App.Start()) signedIn = AppState.Load();
        using var app = App.Start(s =>
        {
            (s.Servers, s.Selected, s.SubUrl, s.AuthToken) = (signedIn.Servers, signedIn.Selected, signedIn.SubUrl, signedIn.AuthToken);
            (s.AutoRegDone, s.TokenFromInstall, s.InstallSecret) = (true, true, signedIn.InstallSecret);
        }, connect: true);
        Stand.Wait(() => app.Core.Running, what: "connected");
    }

    [Fact]
    public void Account_FirstStartSignsInAndAdoptsPageToken()
    {
        using var app = App.Start();
        // A first start must leave a non-empty token and a loaded key. The same token has to reach
        // the page inside the bridge script, and posting an empty authToken signs the app out.
        var token = app.Core.State.AuthToken;
        Assert.NotEqual("", token);
        Assert.True(app.Core.HasSub);
        Assert.Contains($"\"appToken\":\"{token}\"", app.Web!.StartScripts.Single());
        app.Post("authToken", "");
        Assert.Equal("", app.Core.State.AuthToken);
    }

    [Fact]
    public void SetSub_LoadsServersAndRefusesForeignHosts()
    {
        using var app = App.Start();
        // The mark is taken before posting, so WaitEvent only sees the sub reply to this post. The
        // test key lists two servers. A host outside the allowed list gets the refusal text
        // instead.
        int mark = app.Mark();
        app.Post("setSub", Stand.Key);
        var ev = app.WaitEvent(e => (string?)e["type"] == "sub", mark);
        Assert.True((bool)ev["ok"]!);
        Assert.Equal(2, (int)ev["count"]!);
        Assert.Equal(Stand.Key, app.Core.State.SubUrl);
        mark = app.Mark();
        app.Post("setSub", "https://evil.example/sub/demo");
        ev = app.WaitEvent(e => (string?)e["type"] == "sub", mark);
        Assert.Equal("Это не ключ DalreLix", (string)ev["error"]!);
    }

    [Fact]
    public void Connect_SetsProxyThroughEngineAndDisconnectRestoresIt()
    {
        using var app = App.Start();
        // This may be null on a clean profile. The assert after disconnect compares against it
        // either way, so the exact earlier value, absent or not, has to come back.
        var before = ProxyValue("ProxyServer");
        app.Connect();
        // ProxyServer now holds the engine's host:port, which this test uses directly as its own
        // proxy.
        var server = (string)ProxyValue("ProxyServer")!;
        Assert.Equal(1, ProxyValue("ProxyEnable"));
        // The engine's HTTP port carries traffic through the VLESS server to the probe address.
        var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler
            { Proxy = new System.Net.WebProxy("http://" + server), UseProxy = true });
        // A 204 from the probe address only arrives if the request really crossed the engine and
        // the server. .Result blocks the test thread until the answer comes.
        Assert.Equal(204, (int)http.GetAsync("https://www.gstatic.com/generate_204").Result.StatusCode);
        int mark = app.Mark();
        app.Post("disconnect");
        app.WaitEvent(e => (string?)e["state"] == "off", mark);
        Assert.Equal(before, ProxyValue("ProxyServer"));
        Assert.False(app.Core.Running);
    }

    [Fact]
    public void Connect_EngineDeathGivesTheErrorStateAndRestoresTheProxy()
    {
        using var app = App.Start();
        app.Connect();
        int mark = app.Mark();
        // pkill -f matches the engine's full command line, config path included, so only the app's
        // engine is killed. Within 15 seconds the app has to report the error state, stop counting
        // itself as running and clear ProxySaved, which means the user's proxy was put back.
        Process.Start("pkill", $"-f \"v2ray -config {Paths.CoreConfig}\"")!.WaitForExit();
        var ev = app.WaitEvent(e => (string?)e["state"] == "error", mark, 15);
        Assert.StartsWith("VPN отключился", (string)ev["error"]!);
        Assert.False(app.Core.Running);
        Assert.False(AppState.Load().ProxySaved);
    }

    [Fact]
    public void ServerChoice_SelectSavesAndAutoModeProbesPings()
    {
        using var app = App.Start();
        // The second server is used, so the saved selection has to change from the default for the
        // wait to pass.
        var second = app.Core.State.Servers[1].Guid;
        app.Post("select", second);
        Stand.Wait(() => AppState.Load().Selected == second);
        int mark = app.Mark();
        app.Post("autoMode", true);
        Stand.Wait(() => app.Snapshots(mark).Any(s => (bool)s["auto"]!));
        app.Post("connect");
        // Pings are only measured once auto mode connects, so any snapshot with a positive ping
        // proves the probe ran. Sixty seconds leaves room for the probing.
        Stand.Wait(() => app.Snapshots(mark).Any(s => s["servers"]!.AsArray().Any(x => (int?)x!["ping"] > 0)), 60);
        Assert.True(app.Core.State.AutoSelect);
    }

    [Fact]
    public void TunMode_StartsTheAdapterBesideTheEngineAndStopsIt()
    {
        // This fails rather than skips when the test is not elevated, because the adapter cannot
        // be created without root.
        Assert.True(Elevation.IsAdmin, "whole-computer mode needs root here");
        using var app = App.Start();
        app.Connect();
        int mark = app.Mark();
        app.Post("tunMode", true);
        Stand.Wait(() => app.Snapshots(mark).Any(s => (bool)s["tunActive"]! && (bool)s["running"]!), 60);
        // The adapter is found by its interface name. Turning tun mode off must keep the engine
        // running, and the adapter has to disappear within ten seconds.
        Assert.Contains(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces(), n => n.Name == "DalreLix");
        Assert.True(AppState.Load().TunMode);
        mark = app.Mark();
        app.Post("tunMode", false);
        Stand.Wait(() => app.Snapshots(mark).Any(s => !(bool)s["tunActive"]! && (bool)s["running"]!), 60);
        Stand.Wait(() => System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().All(n => n.Name != "DalreLix"), 10);
    }

    [Fact]
    public void AutoStart_AddsAndRemovesTheRunValue()
    {
        using var app = App.Start();
        object? Run()
        {
            using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return run.GetValue("DalreLix");
        }
        app.Post("autoStart", true);
        // The Run value is the quoted exe path plus --autostart, which is what makes the next
        // login start the app hidden in the tray.
        Assert.Equal($"\"{Paths.Exe}\" --autostart", Run());
        Assert.True(AppState.Load().AutoStart);
        app.Post("autoStart", false);
        Assert.Null(Run());
    }

    [Fact]
    public void Backdrop_IsSavedAndReported()
    {
        using var app = App.Start();
        int mark = app.Mark();
        app.Post("backdrop", "acrylic");
        // Picking acrylic makes the newest snapshot report that backdrop with glass set to false,
        // and the choice is saved to disk.
        var snap = app.Snapshots(mark).Last();
        Assert.Equal("acrylic", (string)snap["backdrop"]!);
        Assert.False((bool)snap["glass"]!);
        Assert.Equal("acrylic", AppState.Load().Backdrop);
    }

    [Fact]
    public void Backup_RestoresSettingsFromTheSealedCopy()
    {
        string json;
        using (var app = App.Start())
        {
            // These changes exist only in memory; the backup taken from them is what carries them
            // to the second start.
            app.Core.State.AutoStart = true;
            app.Core.State.Backdrop = "off";
            json = Backup.ToJson(app.Core.State);
        }
        var sealedCopy = Backup.Seal(json, "пароль");
        // The fresh start is seeded as already registered. After the sealed copy is opened with
        // the same password and restored, the two servers, autostart and backdrop come back, and a
        // token is present.
        using var fresh = App.Start(s => s.AutoRegDone = true);
        var r = fresh.Core.RestoreBackup(Backup.FromJson(Backup.Open(sealedCopy, "пароль")));
        Assert.True((bool)r["ok"]!);
        Assert.Equal(2, fresh.Core.State.Servers.Count);
        Assert.True(fresh.Core.State.AutoStart);
        Assert.Equal("off", AppState.Load().Backdrop);
        Assert.NotEqual("", fresh.Core.State.AuthToken);
    }

    [Fact]
    public void Update_RefusesAManifestNotSignedByThePublisher()
    {
        using var app = App.Start();
        int mark = app.Mark();
        // The manifest the test environment serves is not signed with the publisher's key, so the
        // update ends at the error stage with the fixed refusal text.
        app.Post("installUpdate");
        var ev = app.WaitEvent(e => (string?)e["type"] == "update", mark);
        Assert.Equal("error", (string)ev["stage"]!);
        Assert.Equal("Подпись обновления не прошла проверку — обновление отменено", (string)ev["text"]!);
    }

    [Fact]
    public void Telegram_LinkCodeNeedsSignIn()
    {
        using var app = App.Start();
        // LinkCode gives a code, a link that contains it, and an error, which is null while signed
        // in. After sign-out only the error is set, and it asks the user to sign in first.
        var (code, url, err) = app.Core.LinkCode();
        Assert.Null(err);
        Assert.Contains(code!, url);
        app.Post("authToken", "");
        Assert.Equal("Сначала войди в приложение", app.Core.LinkCode().Item3);
    }

    [Fact]
    public void Advanced_ZipsTheLogsOntoTheDesktop()
    {
        using var app = App.Start();
        // The desktop folder may be missing on the test machine, so it is created before the app
        // writes the zip there.
        var zip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DalreLix-logs.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        int mark = app.Mark();
        app.Post("advanced");
        app.WaitEvent(e => (string?)e["type"] == "toast", mark);
        using var z = ZipFile.OpenRead(zip);
        Assert.Contains(z.Entries, e => e.Name == "app.log");
        // The tools log has to record explorer being called with /select on the zip, so that the
        // file is shown to the user.
        Stand.Wait(() => ToolsLog().Contains("explorer.exe /select," + zip), 10, "explorer");
    }

    [Fact]
    public void Links_OffTheAppsHostLeaveTheViewAndForeignBridgeCallsAreIgnored()
    {
        using var app = App.Start();
        // Navigating to a foreign host must leave the view on the home address.
        Stand.Ui(() => app.Web!.Navigate("https://elsewhere.example/page"));
        Assert.StartsWith(MainForm.Home, app.Web!.Source);
        // After this the document is a data: page rather than the app's host, so the bridge call
        // that follows must be ignored, and AutoStart stays false.
        Stand.Ui(() => app.Web!.NavigateToString("<p>x</p>"));
        app.Post("autoStart", true);
        Assert.False(app.Core.State.AutoStart);
    }

    [Fact]
    public void DeepLink_WhileRunningNavigatesHomeWithTheLink()
    {
        using (var app = App.Start())
        {
            // While the app runs, a kept link is handed to the page by navigating home with the
            // link escaped into a dl parameter, and the pending-login file is consumed.
            DeepLink.Keep("dalrelix://login?code=42");
            Stand.Wait(() => app.Web!.Source == MainForm.Home + "&dl=" + Uri.EscapeDataString("dalrelix://login?code=42"));
            Assert.False(File.Exists(Paths.PendingLogin));
        }
        // In the tray after autostart, before the page has ever opened: the page opens with the link.
        using var hidden = App.Start(autostart: true);
        // In the tray before the page has ever opened, a kept link opens the page with the link in
        // it and also shows the window.
        DeepLink.Keep("dalrelix://login?code=43");
        hidden.WaitPage();
        Assert.Equal(MainForm.Home + "&dl=" + Uri.EscapeDataString("dalrelix://login?code=43"), hidden.Web!.Source);
        Assert.True(Stand.Ui(() => hidden.Form.Visible));
    }

    [Fact]
    public void Stats_ArePushedEverySecondWhileConnected()
    {
        using var app = App.Start();
        app.Connect();
        int mark = app.Mark();
        // Stats pushes are snapshot calls without a server list but with stats.since set. At least
        // two of them within ten seconds shows that they repeat.
        Stand.Wait(() => app.Calls("__scSnap", mark).Count(s => s["servers"] == null && s["stats"]?["since"] != null) >= 2, 10);
    }

    [Fact]
    public void Offline_PageAppearsWhenTheAppIsDownAndReloadOpensHome()
    {
        // While this marker file exists the app's site counts as down. It is removed in finally,
        // so a failed assert cannot leave later tests offline.
        var down = Path.Combine(Stand.StubsDir, "app-down");
        File.WriteAllText(down, "");
        try
        {
            using var app = App.Start(s => s.AutoRegDone = true, autostart: true);
            Stand.Ui(() => app.Form.ShowFromTray());
            // The offline page has to be shown, and it must contain the home address that its
            // retry link uses.
            Stand.Wait(() => app.Web?.DocumentText.Contains("Нет связи") == true);
            Assert.Contains(MainForm.Home, app.Web!.DocumentText);
            File.Delete(down);
            // the retry link of the offline page, then the bridge's reload
            Stand.Ui(() => app.Web!.Navigate(MainForm.Home));
            Stand.Wait(() => app.Web!.Source == MainForm.Home);
            app.Post("reload");
            Stand.Wait(() => app.Web!.DocumentText.Contains("Web app stand-in"));
        }
        finally { File.Delete(down); }
    }

    [Fact]
    public void CrashSafety_StartRestoresAProxyLeftByACrashAndTheGuardRestoresOne()
    {
        // A crashed run is imitated by turning the proxy on with nothing put back. Starting with
        // ProxySaved and a saved ProxyEnable of 0 must switch the proxy off at once, even when
        // started in autostart mode.
        var state = new AppState();
        SysProxy.Enable("127.0.0.1:1", state);   // a run that died while connected
        Assert.Equal("127.0.0.1:1", ProxyValue("ProxyServer"));
        using (App.Start(s => { s.ProxySaved = true; s.SavedProxyEnable = 0; s.AutoRegDone = true; }, autostart: true))
            Assert.Equal(0, ProxyValue("ProxyEnable"));

        state = AppState.Load();
        SysProxy.Enable("127.0.0.1:2", state);
        // A live session, a config file and a dead engine are set up. The true command exits at
        // once, so Guard.Watch finds its process already gone. By the time it returns, the proxy
        // must be off, the session ended and the config file deleted.
        Session.Begin(false);
        File.WriteAllText(Paths.CoreConfig, "{}");
        using var dead = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        dead.WaitForExit();
        Guard.Watch(dead.Id);
        Assert.Equal(0, ProxyValue("ProxyEnable"));
        Assert.False(Session.Live);
        Assert.False(File.Exists(Paths.CoreConfig));
    }
}
