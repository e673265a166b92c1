/*
 * Runs the VPN client's lifecycle. It loads saved state, signs the device in to the account API,
 * downloads the subscription (a list of vless links) and starts the engine at Paths.Xray as a
 * local SOCKS/HTTP proxy. Optionally it adds a process at Paths.SingBox that sends the whole
 * machine through a TUN adapter. Connect, Disconnect, Select, UpdateSub and RestoreBackup change
 * State and the process fields under _gate; the Exited handler and health timer run on other
 * threads and take the same lock. In auto mode Probe times every server through a temporary
 * engine, PickAuto chooses one, and a timer reprobes and reconnects when the current server stops
 * passing traffic. UI state goes out as small JSON objects through Changed, and token changes
 * through TokenChanged.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalreLix;

public sealed class VpnCore
{
    /// <summary>
    /// Passed to Select to turn on automatic server choice instead of naming a server hash.
    /// </summary>
    public const string AutoGuid = "auto";
    public const string AutoName = "⚡️ Северное Сияние (Авто)";
    /// <summary>
    /// Measure treats any status below 400 from this URL as reachable, so an empty 204 reply counts
    /// as success.
    /// </summary>
    private const string ProbeUrl = "https://www.gstatic.com/generate_204";
    /// <summary>
    /// The SOCKS port search starts here, and the HTTP port search starts one above whatever SOCKS
    /// port was found. For example, if 20808 and 20809 are free, SOCKS gets 20808 and HTTP gets
    /// 20809.
    /// </summary>
    private const int SocksPortBase = 20808;
    public AppState State { get; }
    public string DeviceId { get; }
    /// <summary>
    /// Becomes true only after the engine is up and either the TUN adapter or the system proxy is
    /// in place.
    /// </summary>
    public bool Running { get; private set; }
    /// <summary>
    /// True while Connect is starting things up; RefreshIfDue and HealthTick do nothing while it is
    /// set.
    /// </summary>
    public bool Busy { get; private set; }
    /// <summary>
    /// Unix time in milliseconds of the last successful connect, reset to 0 on disconnect or
    /// unexpected exit.
    /// </summary>
    public long Since { get; private set; }
    /// <summary>
    /// The server actually connected; in auto mode it can differ from State.Selected. Disconnect
    /// does not clear it.
    /// </summary>
    public string ActiveGuid { get; private set; } = "";
    public event Action<JsonObject>? Changed;
    public event Action<string>? TokenChanged;
    public JsonObject? Account { get; private set; }
    public bool TunActive { get; private set; }
    /// <summary>
    /// Latest Probe result per server guid: milliseconds, or -1 when unreachable. It is locked on
    /// itself because Probe also runs from the health timer thread.
    /// </summary>
    private readonly Dictionary<string, int> _pings = new();
    /// <summary>
    /// Read by OnCoreExited on a thread-pool thread; true means a process exit was caused by this
    /// class and must be ignored.
    /// </summary>
    private volatile bool _stopping;
    /// <summary>
    /// Chosen by StartCore. _httpPort feeds the system proxy and health checks, and _socksPort
    /// feeds the TUN config.
    /// </summary>
    private int _httpPort, _socksPort;
    private Process? _proc, _tun;
    private System.Threading.Timer? _health;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so a timer callback that fires while another is still
    /// running returns at once.
    /// </summary>
    private int _healthBusy;
    /// <summary>
    /// Counts consecutive failed health checks; reset on success and after every second failure.
    /// </summary>
    private int _healthFails;
    /// <summary>
    /// Starts at MinValue so the first failover is never held back by the three-minute limit.
    /// </summary>
    private DateTime _lastFailover = DateTime.MinValue;

    public VpnCore()
    {
        State = AppState.Load();
        DeviceId = Device.Id();
        // Kills engine processes running from this app's own engine paths before any port is
        // chosen.
        KillOrphans();
        // When State records a saved proxy setting, it is put back before anything else can change
        // the proxy.
        if (State.ProxySaved)
            SysProxy.Restore(State);
        Session.End();
        Recovery.Sweep();
    }

    // ------------------------------------------------------------ аккаунт

    /// Домены, с которых принимается ссылка подписки
    public static readonly string[] AllowedHosts =
        { "node-one.example", "node-two.example", "api-host.example" };

    // Через прокси не ходим: он может вести в тот самый VPN и подменить список серверов.
    // Запасной клиент идёт через системный прокси; сертификат в обоих случаях проверяет Pinning.Check.
    private static readonly HttpClient Direct = new(new HttpClientHandler
        { UseProxy = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
          ServerCertificateCustomValidationCallback = Pinning.Check })
        { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly HttpClient ViaSystem = new(new HttpClientHandler
        { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
          ServerCertificateCustomValidationCallback = Pinning.Check })
        { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Means at least one server is stored; it does not check that SubUrl is set.
    /// </summary>
    public bool HasSub => State.Servers.Count > 0;

    /// <summary>
    /// True only with no servers, no token and no earlier device sign-in that finished or was
    /// refused.
    /// </summary>
    public bool NeedsAutoRegister =>
        !HasSub && string.IsNullOrEmpty(State.AuthToken) && !State.AutoRegDone;

    /// <summary>
    /// Creates the install secret once, from 32 random bytes as unpadded URL-safe base64 (43
    /// characters), and saves it. Later device sign-ins reuse it, and RestoreBackup can bring it in
    /// from a backup.
    /// </summary>
    private string InstallSecret()
    {
        if (string.IsNullOrEmpty(State.InstallSecret))
        {
            State.InstallSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            State.Save();
        }
        return State.InstallSecret;
    }

    public bool AutoRegister()
    {
        // Signs in without a token; the secret and device id identify the install.
        var (code, body) = Api.Post("device", new JsonObject
            { ["secret"] = InstallSecret(), ["did"] = DeviceId, ["platform"] = "windows" }, null);
        if (code != 200 || body == null || body["ok"]?.GetValue<bool>() != true)
        {
            Log.Write($"auth: вход по устройству не удался ({code}) {Api.S(body, "error")}");
            // A 429 or 400 marks registration as done, so NeedsAutoRegister turns false and
            // callers do not retry in a loop. Other failures can be retried.
            if (code == 429 || code == 400)
            {
                State.AutoRegDone = true;
                State.Save();
            }
            return false;
        }
        var token = Api.S(body, "token");
        // A 200 reply without a token fails without setting AutoRegDone.
        if (string.IsNullOrEmpty(token)) return false;
        State.AuthToken = token;
        State.AutoRegDone = true;
        // Marks the token as coming from the install secret, which lets CheckStatus sign in again
        // on 401 or "relogin".
        State.TokenFromInstall = true;
        var login = Api.S(body, "code");
        // A code containing '•' is not stored, so an earlier LoginCode is kept.
        if (!string.IsNullOrEmpty(login) && !login.Contains('•'))
            State.LoginCode = login;
        State.Save();
        Log.Write("auth: вход по устройству" + (body["new"]?.GetValue<bool>() == true ? " — создан новый аккаунт" : ""));
        TokenChanged?.Invoke(token);
        // ApplyStatus can start UpdateSub, so this call may do further network work.
        if (body["status"] is JsonObject st)
            ApplyStatus(st);
        return true;
    }

    public void AdoptToken(string token)
    {
        token = (token ?? "").Trim();
        // Ignores tokens longer than 100 characters and unchanged tokens. An empty token means
        // sign-out and also clears Account.
        if (token.Length > 100 || token == (State.AuthToken ?? "")) return;
        State.AuthToken = token;
        State.AutoRegDone = true;
        // A token adopted here cannot be renewed from the install secret, so a later 401 in
        // CheckStatus simply clears it.
        State.TokenFromInstall = false;
        if (token == "") Account = null;
        State.Save();
        Log.Write(token == "" ? "auth: выход из кабинета" : "auth: вход из кабинета");
    }

    public JsonObject? CheckStatus()
    {
        if (string.IsNullOrEmpty(State.AuthToken)) return null;
        var (code, body) = Api.Post("status",
            new JsonObject { ["did"] = DeviceId, ["platform"] = "windows" }, State.AuthToken);
        // Install tokens are renewed by signing in again. Otherwise the token is wiped and
        // listeners get an empty string.
        if (code == 401)
        {
            // Returns Account as set by AutoRegister's ApplyStatus. If the reply had no status
            // object, it returns whatever Account held before.
            if (State.TokenFromInstall && !string.IsNullOrEmpty(State.InstallSecret) && AutoRegister())
                return Account;
            State.AuthToken = "";
            State.Save();
            TokenChanged?.Invoke("");
            return null;
        }
        // Any other failure returns null and keeps the token, so a network outage does not sign
        // the user out.
        if (code != 200 || body?["status"] is not JsonObject st) return null;
        // A "relogin" state is answered by a fresh device sign-in; when that fails, null is
        // returned without clearing the token.
        if (Api.S(st, "state") == "relogin" && State.TokenFromInstall && !string.IsNullOrEmpty(State.InstallSecret))
            return AutoRegister() ? Account : null;
        ApplyStatus(st);
        return st;
    }

    private void ApplyStatus(JsonObject st)
    {
        Account = st;
        // Only the "active" state can change the subscription link; other states are just stored
        // in Account.
        if (Api.S(st, "state") != "active") return;
        var link = Api.S(st, "link");
        if (!string.IsNullOrEmpty(link) && !IsAllowedSubUrl(link))
            Log.Write("auth: сервер выдал ссылку на неизвестный адрес — игнорирую: "
                + (Uri.TryCreate(link, UriKind.Absolute, out var u) ? u.Host : "?"));
        // Updates only for an allowed link that differs from the current SubUrl. A null or empty
        // link fails IsAllowedSubUrl, so nothing happens.
        if (IsAllowedSubUrl(link) && link != State.SubUrl)
        {
            Log.Write("auth: сервер выдал новый ключ устройства — обновляю");
            UpdateSub(link);
        }
    }

    /// <summary>
    /// Returns a user message only for the four blocking states; errors, an unknown status and all
    /// other states give null. Connect therefore still goes ahead when the account API is
    /// unreachable.
    /// </summary>
    private string? AccountGate()
    {
        JsonObject? st;
        try { st = CheckStatus(); }
        catch (Exception e) { Log.Write("auth: " + e.Message); return null; }
        if (st == null) return null;
        var state = Api.S(st, "state");
        if (state is not ("expired" or "blocked" or "device_limit" or "no_account")) return null;
        var msg = Api.S(st, "message");
        // Listeners get the raw state, so the UI can react before the caller shows the error text.
        Changed?.Invoke(new JsonObject { ["type"] = "account", ["state"] = state, ["message"] = msg });
        return string.IsNullOrEmpty(msg) ? "Нет активной подписки" : msg;
    }

    /// <summary>
    /// Returns (code, url, error): the first two on success, only the error on failure.
    /// </summary>
    public (string?, string?, string?) LinkCode()
    {
        if (string.IsNullOrEmpty(State.AuthToken))
            return (null, null, "Сначала войди в приложение");
        var (code, body) = Api.Post("link", new JsonObject(), State.AuthToken);
        if (code == 200 && body != null && body["ok"]?.GetValue<bool>() == true)
            return (Api.S(body, "code"), Api.S(body, "url"), null);
        var err = Api.S(body, "error");
        return (null, null, string.IsNullOrEmpty(err) ? "Нет связи с сервером" : err);
    }

    /// <summary>
    /// Yields the given URL first. For either of the two known subscription hosts, it then yields
    /// the other host with its own port and the same path and query. An unparsable URL or any other
    /// host yields only the original.
    /// </summary>
    internal static IEnumerable<string> SubCandidates(string url)
    {
        yield return url;
        Uri u;
        try { u = new Uri(url); } catch { yield break; }
        var host = u.IdnHost.ToLowerInvariant();
        var alt = host == "api-host.example" ? "node-one.example:2096"
                : host == "node-one.example" ? "api-host.example:9443" : null;
        if (alt != null)
            yield return "https://" + alt + u.PathAndQuery;
    }

    /// https-ссылка подписки с разрешённого домена DalreLix
    public static bool IsAllowedSubUrl(string? url)
    {
        // Blank input is rejected before parsing.
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)) return false;
        // Requires https, no user:password part and a listed host, compared in lowercase IDN form.
        // The port is not checked, which lets the alternate candidates with explicit ports pass.
        return u.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(u.UserInfo)
            && AllowedHosts.Contains(u.IdnHost.ToLowerInvariant());
    }

    /// <summary>
    /// Downloads and applies a subscription, always returning a result object whose "ok" says
    /// whether it worked.
    /// </summary>
    public JsonObject UpdateSub(string url)
    {
        var res = new JsonObject { ["type"] = "sub" };
        if (!IsAllowedSubUrl(url))
        {
            res["ok"] = false;
            res["error"] = "Это не ключ DalreLix";
            return res;
        }
        // Trimmed only after the check, because IsAllowedSubUrl trims for itself.
        url = url.Trim();
        try
        {
            var links = new List<string>();
            foreach (var candidate in SubCandidates(url))
            {
                string raw;
                // Each candidate is tried directly first, then through the system proxy; when both
                // fail, the next candidate is used.
                try { raw = Fetch(Direct, candidate); }
                catch (Exception e)
                {
                    Log.Write("sub direct (" + new Uri(candidate).Host + "): " + e.Message);
                    try { raw = Fetch(ViaSystem, candidate); }
                    catch (Exception e2) { Log.Write("sub system (" + new Uri(candidate).Host + "): " + e2.Message); continue; }
                }
                links = ParseSub(raw);
                if (links.Count > 0 && !links.All(l => l.Contains("@127.0.0.1:"))) break;
                Log.Write("sub (" + new Uri(candidate).Host + "): пустой список, пробую запасной адрес");
                // Cleared so a rejected list is not used if this was the last candidate.
                links = new List<string>();
            }
            if (links.Count == 0)
            {
                res["ok"] = false;
                res["error"] = "Сервер не выдал список. Проверь интернет или лимит устройств";
                return res;
            }
            // The guid is the hash of the full link, so identical links collapse to the first
            // copy, while links differing only in name stay separate.
            var list = links.Select(l => new ServerItem { Guid = Hash(l), Name = NameOf(l), Uri = l })
                            .GroupBy(s => s.Guid).Select(g => g.First()).ToList();
            bool reconnect;
            // Connect can reach this through AccountGate while already holding _gate. The Monitor
            // lock is reentrant on the same thread, so that does not deadlock.
            lock (_gate)
            {
                var prev = State.Servers.FirstOrDefault(s => s.Guid == State.Selected);
                State.SubUrl = url;
                State.Servers = list;
                if (!list.Any(s => s.Guid == State.Selected))
                    State.Selected = (list.FirstOrDefault(s => prev != null && s.Name == prev.Name) ?? list[0]).Guid;
                State.LastUpdate = DateTime.UtcNow;
                State.Save();
                // Авто-ключ уже подключён — регионы с новыми серверами подхватит цикл проверки, обрывать из-за этого связь нельзя
                reconnect = Running && (State.AutoSelect
                    ? !list.Any(s => s.Guid == ActiveGuid)
                    : prev != null && prev.Guid != State.Selected);
            }
            Log.Write($"sub ok: {list.Count} servers");
            // Reconnect runs on the thread pool, outside the lock, so this method returns before
            // the reconnect finishes.
            if (reconnect) Task.Run(Reconnect); // ключ изменился — переподключаемся на новом сервере
            res["ok"] = true;
            res["count"] = list.Count;
            // Constant 1 on success; the error field is set to an empty string so the result
            // always has one.
            res["updated"] = 1;
            res["error"] = "";
        }
        catch (Exception e)
        {
            Log.Write("sub error: " + e.Message);
            res["ok"] = false;
            res["error"] = "Не удалось обновить ключ — нет связи с сервером";
        }
        return res;
    }

    /// Тихая фоновая проверка: аккаунт и ключ обновляются по расписанию, пользователю не показывается
    public void RefreshIfDue()
    {
        // Skipped during a connect, since Connect does its own account check.
        if (Busy) return;
        if (!string.IsNullOrEmpty(State.AuthToken))
        {
            try { CheckStatus(); } catch (Exception e) { Log.Write("auth: " + e.Message); }
        }
        if (!HasSub || string.IsNullOrEmpty(State.SubUrl)) return;
        // Refreshes at most every three hours. RestoreBackup sets LastUpdate to MinValue to force
        // the next refresh.
        if (DateTime.UtcNow - State.LastUpdate < TimeSpan.FromHours(3)) return;
        UpdateSub(State.SubUrl);
    }

    /// <summary>
    /// Synchronous GET. EnsureSuccessStatusCode throws on non-2xx, so UpdateSub falls back to the
    /// next client or candidate.
    /// </summary>
    private string Fetch(HttpClient http, string url)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("User-Agent", "v2rayN/7.0 DalreLix/" + AppInfo.Version + " (Windows)");
        // Sends the device id and OS details with each subscription request.
        req.Headers.TryAddWithoutValidation("x-hwid", DeviceId);
        req.Headers.TryAddWithoutValidation("x-device-os", "Windows");
        req.Headers.TryAddWithoutValidation("x-ver-os", Environment.OSVersion.Version.ToString());
        req.Headers.TryAddWithoutValidation("x-device-model", "PC");
        using var res = http.Send(req);
        res.EnsureSuccessStatusCode();
        using var s = res.Content.ReadAsStream();
        using var r = new StreamReader(s, Encoding.UTF8);
        return r.ReadToEnd();
    }

    internal static List<string> ParseSub(string body)
    {
        var text = (body ?? "").Trim();
        // Text with no "://" is taken as base64. If decoding fails, the text stays as it was and
        // yields no links.
        if (!text.Contains("://"))
            if (TryB64(text) is { } dec) text = dec;
        return text.Split('\n').Select(l => l.Trim())
                   .Where(l => l.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// Подписки v2rayN обычно отдаются base64 (в том числе url-safe); не base64 — null
    private static string? TryB64(string s)
    {
        try
        {
            // Strips all whitespace and turns URL-safe '-' and '_' into '+' and '/' so the
            // standard decoder accepts it.
            var c = new string(s.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four. A length of 10 gets (4 - 2) % 4 = 2 '=' characters; a
            // length of 12 gets (4 - 0) % 4 = 0.
            c = c.PadRight(c.Length + (4 - c.Length % 4) % 4, '=');
            return Encoding.UTF8.GetString(Convert.FromBase64String(c));
        }
        catch { return null; }
    }

    /// <summary>
    /// Uses the first 8 bytes of the SHA-1 digest as 16 lowercase hex characters; this becomes the
    /// server guid.
    /// </summary>
    private static string Hash(string s) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s)), 0, 8).ToLowerInvariant();

    private static string NameOf(string link)
    {
        var i = link.IndexOf('#');
        // A link with no '#', or with '#' as its last character, gets a fixed default name.
        if (i < 0 || i == link.Length - 1) return "DalreLix";
        // Percent-decodes the fragment; if decoding throws, the raw fragment is used.
        try { return Uri.UnescapeDataString(link[(i + 1)..]).Trim(); }
        catch { return link[(i + 1)..]; }
    }

    // ------------------------------------------------------------ автовыбор

    public int PingOf(string guid)
    {
        // Returns 0 for a server never probed, -1 for one that failed and milliseconds otherwise.
        lock (_pings)
            return _pings.TryGetValue(guid, out var ms) ? ms : 0;
    }

    private ServerItem PickAuto()
    {
        // Works on a copy so a concurrent UpdateSub cannot change the list mid-probe.
        var list = State.Servers.ToList();
        var res = Probe(list);
        Log.Write("auto: " + string.Join(", ", list.Select(s =>
            s.Name + " = " + (res[s.Guid] > 0 ? res[s.Guid] + " мс" : "нет связи"))));
        var alive = list.Select((s, i) => (Server: s, Index: i, Ms: res[s.Guid]))
                        .Where(x => x.Ms > 0).ToList();
        // With nothing reachable, it stays on the active server, then the selected one, then the
        // first; this throws only if the list is empty.
        if (alive.Count == 0)
            return list.FirstOrDefault(s => s.Guid == ActiveGuid)
                ?? list.FirstOrDefault(s => s.Guid == State.Selected) ?? list[0];
        int best = alive.Min(x => x.Ms);
        // Tolerance is 15% of the best time but at least 20 ms. Best 200 ms gives slack 30, so
        // anything up to 230 ms qualifies; best 80 ms gives slack 20, so up to 100 ms.
        int slack = Math.Max(20, best * 15 / 100);
        // Из почти равных по задержке берём тот, что выше в списке
        return alive.Where(x => x.Ms <= best + slack).OrderBy(x => x.Index).First().Server;
    }

    /// <summary>
    /// Starts one temporary engine with a local HTTP port per server and times a request through
    /// each port in parallel.
    /// </summary>
    private Dictionary<string, int> Probe(List<ServerItem> list)
    {
        var res = new Dictionary<string, int>();
        // Every server starts at -1, so any early return reports all servers as unreachable.
        foreach (var s in list) res[s.Guid] = -1;
        if (list.Count == 0 || !File.Exists(Paths.Xray)) return res;
        var ports = new int[list.Count];
        // Ports start at 21108, and each search begins one above the previous port found, so every
        // server gets a distinct port.
        int next = 21108;
        for (int i = 0; i < list.Count; i++)
        {
            ports[i] = FreePort(next);
            next = ports[i] + 1;
        }
        string config;
        bool[] ok;
        // BuildProbe fills ok to mark which links it could turn into a port.
        try { config = XrayConfig.BuildProbe(list.Select(s => s.Uri).ToArray(), ports, out ok); }
        catch (Exception e) { Log.Write("auto config: " + e.Message); return res; }
        // The first usable port doubles as the readiness signal for the whole engine; with none
        // usable there is nothing to measure.
        int first = Array.IndexOf(ok, true);
        if (first < 0) return res;
        var path = Path.Combine(Paths.Data, "probe-config.json");
        Process? p = null;
        try
        {
            // Written without a BOM.
            File.WriteAllText(path, config, new UTF8Encoding(false));
            var psi = new ProcessStartInfo(Paths.Xray, "run -c \"" + path + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Paths.CoreDir
            };
            // Points the engine at the core directory for its asset files.
            psi.Environment["XRAY_LOCATION_ASSET"] = Paths.CoreDir;
            p = Process.Start(psi);
            if (p == null) return res;
            CoreJob.Add(p);
            // Standard output is read and discarded so the redirected pipe cannot fill up and
            // block the process.
            p.OutputDataReceived += (_, _) => { };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) Log.Core("[auto] " + e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            var sw = Stopwatch.StartNew();
            // Waits up to 5 s, checking every 100 ms, stopping early if the engine exits.
            while (sw.ElapsedMilliseconds < 5000 && !p.HasExited && !PortOpen(ports[first]))
                Thread.Sleep(100);
            // The config is only needed at startup, so it is deleted as soon as the engine is up
            // or the wait ends.
            try { File.Delete(path); } catch { }
            if (p.HasExited) return res;
            // Gives the remaining listeners a short moment after the first port opens.
            Thread.Sleep(150);
            var tasks = new Task<int>[list.Count];
            for (int i = 0; i < list.Count; i++)
                tasks[i] = ok[i] ? Measure(ports[i]) : Task.FromResult(-1);
            // Waits at most 9 s in total; any task not finished by then counts as -1.
            Task.WaitAll(tasks, 9000);
            for (int i = 0; i < list.Count; i++)
                res[list[i].Guid] = tasks[i].Status == TaskStatus.RanToCompletion ? tasks[i].Result : -1;
            // Replaces the whole table so servers removed from the list lose their old times.
            lock (_pings)
            {
                _pings.Clear();
                foreach (var kv in res) _pings[kv.Key] = kv.Value;
            }
        }
        catch (Exception e)
        {
            Log.Write("auto probe: " + e.Message);
        }
        finally
        {
            // The temporary engine and its process tree are killed on every path, including
            // exceptions.
            try { if (p != null && !p.HasExited) p.Kill(true); } catch { }
            try { p?.Dispose(); } catch { }
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
        return res;
    }

    /// <summary>
    /// Returns a latency in milliseconds through the given local HTTP proxy port, or -1 when the
    /// first request fails.
    /// </summary>
    private static async Task<int> Measure(int port)
    {
        try
        {
            using var handler = new HttpClientHandler
                { Proxy = new WebProxy($"http://127.0.0.1:{port}"), UseProxy = true };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(6) };
            var sw = Stopwatch.StartNew();
            using (var first = await http.GetAsync(ProbeUrl))
            {
                // A status of 400 or above on the first request counts as unreachable.
                if ((int)first.StatusCode >= 400) return -1;
            }
            int firstMs = (int)sw.ElapsedMilliseconds;
            // Первый запрос включает установку соединения, поэтому меряем второй
            sw.Restart();
            try
            {
                using var second = await http.GetAsync(ProbeUrl);
                // When the second request fails or returns an error, the first request's time is
                // used instead.
                if ((int)second.StatusCode >= 400) return Math.Max(1, firstMs);
            }
            catch { return Math.Max(1, firstMs); }
            // Floored at 1 because callers read values above 0 as reachable, and a 0 ms reading
            // would otherwise look dead.
            return Math.Max(1, (int)sw.ElapsedMilliseconds);
        }
        catch { return -1; }
    }

    /// <summary>
    /// Runs only in auto mode with two or more servers. The first check comes after 90 s, then
    /// every 60 s.
    /// </summary>
    private void StartHealth()
    {
        StopHealth();
        if (!State.AutoSelect || State.Servers.Count < 2) return;
        _healthFails = 0;
        _health = new System.Threading.Timer(_ => HealthTick(), null,
            TimeSpan.FromSeconds(90), TimeSpan.FromSeconds(60));
    }

    private void StopHealth()
    {
        // The field is cleared before disposing, so the next StopHealth or StartHealth never sees
        // a disposed timer.
        var t = _health;
        _health = null;
        try { t?.Dispose(); } catch { }
    }

    private void HealthTick()
    {
        // Ensures only one tick runs at a time; a tick that fires during a long Probe returns at
        // once.
        if (Interlocked.Exchange(ref _healthBusy, 1) == 1) return;
        try
        {
            if (!Running || Busy || !State.AutoSelect) return;
            // Blocks the timer thread on a request through the live HTTP port.
            if (Measure(_httpPort).GetAwaiter().GetResult() > 0)
            {
                _healthFails = 0;
                return;
            }
            // One failed check only counts; the second one in a row starts a full probe.
            if (++_healthFails < 2) return;
            _healthFails = 0;
            var cur = ActiveGuid;
            var res = Probe(State.Servers.ToList());
            // The switch is cancelled when the current server passes the full probe, or when no
            // other server does.
            if (res.TryGetValue(cur, out var ms) && ms > 0) return;
            if (!res.Any(kv => kv.Key != cur && kv.Value > 0)) return;
            Log.Write("auto: текущий сервер перестал пропускать трафик — переключаюсь на другой");
            // Reconnect calls Connect, and that runs PickAuto again, so the new server comes from
            // another full probe.
            Reconnect();
        }
        catch (Exception e)
        {
            Log.Write("auto health: " + e.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _healthBusy, 0);
        }
    }

    /// <summary>
    /// Called after an unexpected engine exit; returns whether an automatic reconnect was started.
    /// </summary>
    private bool TryFailover()
    {
        if (!State.AutoSelect || State.Servers.Count < 2) return false;
        // At most one failover per three minutes. A second crash two minutes after a failover
        // shows the error instead, which stops a crashing server from looping.
        if (DateTime.UtcNow - _lastFailover < TimeSpan.FromMinutes(3)) return false;
        _lastFailover = DateTime.UtcNow;
        Log.Write("auto: движок остановился — подключаюсь заново с новым выбором сервера");
        // Connect runs on the thread pool so the Exited callback returns without waiting for a
        // full connect.
        Task.Run(Connect);
        return true;
    }

    // ------------------------------------------------------------ подключение

    private readonly object _gate = new();

    internal JsonObject RestoreBackup(Backup.Data d)
    {
        var was = Running;
        // Disconnects first so the running engine is not left on servers that are about to be
        // replaced.
        if (was) Disconnect();
        lock (_gate)
        {
            State.SubUrl = d.SubUrl;
            State.Servers = d.Servers;
            // Keeps the backed-up selection if it exists in the backed-up servers; otherwise it
            // takes the first server, or an empty string when there are none.
            State.Selected = d.Servers.Any(s => s.Guid == d.Selected)
                ? d.Selected : d.Servers.FirstOrDefault()?.Guid ?? "";
            State.AutoStart = d.AutoStart;
            State.TunMode = d.TunMode;
            State.Backdrop = WindowFx.Normalize(d.Backdrop);
            State.AutoSelect = d.AutoSelect;
            // Секрет установки с компа-источника: после переноса этот комп входит тем же аккаунтом
            if (!string.IsNullOrEmpty(d.InstallSecret))
            {
                State.InstallSecret = d.InstallSecret;
                // Clearing the token makes the AutoRegister call below sign in with the restored
                // secret, joining the source machine's account.
                State.AuthToken = "";
                State.AutoRegDone = true;
            }
            // Forces the next RefreshIfDue to download the subscription.
            State.LastUpdate = DateTime.MinValue;
            State.Save();
        }
        Log.Write($"backup: восстановлено ({d.Servers.Count} серверов в копии)");
        if (!string.IsNullOrEmpty(State.InstallSecret) && string.IsNullOrEmpty(State.AuthToken))
            AutoRegister();
        // An empty or disallowed SubUrl makes this return an error result without touching the
        // servers.
        var r = UpdateSub(State.SubUrl);
        // Reconnects only if the client was connected before and servers are now present.
        if (was && HasSub) Connect();
        return r;
    }

    public void Connect()
    {
        // The whole connect, including network calls and process starts, holds _gate, so
        // Disconnect, Select and UpdateSub's state change wait for it.
        lock (_gate)
        {
            // Already connected: listeners are re-sent "on" and nothing restarts.
            if (Running) { Fire("on"); return; }
            var srv = State.Servers.FirstOrDefault(s => s.Guid == State.Selected) ?? State.Servers.FirstOrDefault();
            bool fresh = false;
            // With no server but a token, the account check here may fill the server list. "fresh"
            // skips repeating that check below.
            if (srv == null && !string.IsNullOrEmpty(State.AuthToken))
            {
                // Ключа нет, но вход в кабинет есть (например, только что перенесли настройки):
                // сверяемся с аккаунтом и подтягиваем сервера
                fresh = true;
                var g = AccountGate();
                if (g != null) { FireError(g); return; }
                srv = State.Servers.FirstOrDefault();
            }
            if (srv == null) { FireError("Сначала обнови ключ"); return; }
            Busy = true;
            Fire("connecting");
            try
            {
                // Проверка аккаунта при подключении: истёкшая подписка или лимит устройств
                // сразу дают понятное сообщение
                var msg = fresh ? null : AccountGate();
                if (msg != null) { FireError(msg); return; }
                // Проверка аккаунта могла обновить список серверов
                srv = State.Servers.FirstOrDefault(s => s.Guid == State.Selected)
                      ?? State.Servers.FirstOrDefault() ?? srv;
                // With a single server there is nothing to choose, so probing is skipped.
                bool auto = State.AutoSelect && State.Servers.Count > 1;
                if (auto) srv = PickAuto();
                // Если с гео-базами движок не стартует, пробуем без них
                string? err = StartCore(srv, useGeo: true);
                if (err != null)
                {
                    Log.Write("start with geo failed: " + err + " — retry without geo");
                    err = StartCore(srv, useGeo: false);
                }
                if (err != null) { FireError(err); return; }
                // Whole-machine mode needs admin rights; without them the system proxy is used
                // even when TunMode is on.
                if (State.TunMode && Elevation.IsAdmin)
                {
                    // адрес узла, чтобы он не ушёл в тунель
                    var ips = TunConfigBuilder.ServerIps(srv.Uri);
                    // The server addresses are given to the TUN config so traffic to the server
                    // itself bypasses the adapter.
                    var terr = StartTun(ips);
                    // «Уже существует» — адаптер остался от прошлого запуска:
                    // убираем его и пробуем ещё один раз
                    if (terr != null && terr.Contains("already exists", StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Write("tun: адрес занят старым адаптером — уборка и повтор");
                        // Removes the leftover adapter, then waits briefly before the single
                        // retry.
                        Recovery.Sweep();
                        Thread.Sleep(800);
                        terr = StartTun(ips);
                        if (terr != null && terr.Contains("already exists", StringComparison.OrdinalIgnoreCase))
                            terr = "Режим «Весь компьютер» не запустился: его адрес занят другим VPN-приложением. Закрой другие VPN (например, Happ) и попробуй снова";
                    }
                    // The engine is already running, so it is stopped to avoid leaving it up with
                    // no routing in place.
                    if (terr != null) { StopProc(); FireError(terr); return; }
                }
                else
                {
                    // Points the system proxy at the engine's HTTP port; SysProxy receives State.
                    SysProxy.Enable($"127.0.0.1:{_httpPort}", State);
                }
                // Running is set only after routing is in place. StartHealth comes after it
                // because HealthTick returns while Running is false.
                Running = true;
                ActiveGuid = srv.Guid;
                Since = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Session.Begin(TunActive);
                Guard.Ensure();
                StartHealth();
                Fire("on");
                Log.Write("connected: " + srv.Name + (auto ? " (авто)" : ""));
            }
            catch (Exception e)
            {
                Log.Write("connect: " + e);
                // Stops the engine started earlier in this call.
                StopProc();
                FireError("Не удалось подключиться: " + e.Message);
            }
            finally { Busy = false; }
        }
    }

    public void Disconnect()
    {
        lock (_gate)
        {
            // The timer is stopped first so a tick cannot reconnect in the middle of teardown.
            StopHealth();
            // The TUN process is stopped before the engine it forwards to through the SOCKS port.
            StopTun();
            StopProc();
            SysProxy.Restore(State);
            Session.End();
            Running = false;
            Since = 0;
            Fire("off");
        }
    }

    public void Reconnect()
    {
        // The two calls take _gate separately, so another call can run between them.
        Disconnect();
        Connect();
    }

    public void Select(string guid)
    {
        bool reconnect;
        lock (_gate)
        {
            // Choosing auto while already in auto mode changes nothing and does not save.
            if (guid == AutoGuid)
            {
                if (State.AutoSelect) return;
                State.AutoSelect = true;
                reconnect = Running;
            }
            else
            {
                // An unknown guid is ignored.
                if (!State.Servers.Any(s => s.Guid == guid)) return;
                State.AutoSelect = false;
                State.Selected = guid;
                reconnect = Running && ActiveGuid != guid;
                // Already on this server: no reconnect, but the health timer stops because auto
                // mode is now off.
                if (Running && !reconnect) StopHealth();
            }
            State.Save();
        }
        if (reconnect) Reconnect();
    }

    public void Shutdown()
    {
        try
        {
            // Set first so OnCoreExited ignores the kills below. Processes are killed without
            // waiting and without taking _gate.
            _stopping = true;
            StopHealth();
            try { if (_tun is { HasExited: false }) _tun.Kill(true); } catch { }
            try { if (_proc is { HasExited: false }) _proc.Kill(true); } catch { }
            SysProxy.Restore(State);
            Session.End();
            Running = false;
        }
        catch { }
    }

    // ------------------------------------------------------------ процессы

    private string? StartCore(ServerItem srv, bool useGeo)
    {
        // Starts the engine for one server and waits until its HTTP port accepts connections.
        // Returns null on success or a user-facing message.
        if (!File.Exists(Paths.Xray)) return "Не найден движок VPN. Переустанови DalreLix";
        // Any earlier engine is stopped first, which also frees its ports before the search.
        StopProc();
        _socksPort = FreePort(SocksPortBase);
        _httpPort = FreePort(_socksPort + 1);
        string config;
        // A link the config builder cannot parse is reported as bad server data.
        try { config = XrayConfig.Build(srv.Uri, _socksPort, _httpPort, useGeo, State.TunMode && Elevation.IsAdmin); }
        catch (Exception e) { return "Неверные данные сервера: " + e.Message; }
        // The config lives on disk only during startup; every exit path below deletes it.
        File.WriteAllText(Paths.CoreConfig, config, new UTF8Encoding(false));
        var psi = new ProcessStartInfo(Paths.Xray, "run -c \"" + Paths.CoreConfig + "\"")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Paths.CoreDir
        };
        psi.Environment["XRAY_LOCATION_ASSET"] = Paths.CoreDir;
        // EnableRaisingEvents is required for the Exited event used once the engine is accepted.
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Keeps roughly the last 4000 characters of output, so the final line can be shown when
        // the engine dies.
        var tail = new StringBuilder();
        DataReceivedEventHandler onLine = (_, e) =>
        {
            if (e.Data == null) return;
            Log.Core(e.Data);
            lock (tail)
            {
                tail.AppendLine(e.Data);
                if (tail.Length > 4000) tail.Remove(0, tail.Length - 4000);
            }
        };
        p.OutputDataReceived += onLine;
        p.ErrorDataReceived += onLine;
        // Reset because StopProc set it to true; otherwise a later crash of this engine would be
        // ignored.
        _stopping = false;
        p.Start();
        CoreJob.Add(p);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        var sw = Stopwatch.StartNew();
        // Waits up to 8 s, checking every 150 ms plus up to 300 ms per port probe.
        while (sw.ElapsedMilliseconds < 8000)
        {
            if (p.HasExited)
            {
                DeleteConfig();
                string last;
                // The last output line is usually the engine's reason for exiting.
                lock (tail) last = tail.ToString().Trim().Split('\n').LastOrDefault() ?? "";
                p.Dispose();
                return "Движок VPN остановился: " + last.Trim();
            }
            // An open HTTP port is taken as the sign that the engine is ready.
            if (PortOpen(_httpPort))
            {
                DeleteConfig();
                _proc = p;
                // Exited is attached only now; an exit before this point is caught by the loop.
                p.Exited += OnCoreExited;
                // Rechecks, because the engine may have exited just before the handler was
                // attached.
                return p.HasExited ? "Движок VPN остановился сразу после запуска" : null;
            }
            Thread.Sleep(150);
        }
        // On timeout the engine is killed, so no half-started process stays behind.
        try { p.Kill(true); } catch { }
        p.Dispose();
        DeleteConfig();
        return "Движок VPN долго запускается — попробуй ещё раз";
    }

    private static void DeleteConfig()
    {
        try { if (File.Exists(Paths.CoreConfig)) File.Delete(Paths.CoreConfig); } catch { }
    }

    /// <summary>
    /// Handles the engine or TUN process ending without being stopped by this class: it tears
    /// everything down, then tries failover or reports an error.
    /// </summary>
    private void OnCoreExited(object? sender, EventArgs e)
    {
        if (_stopping) return;
        Log.Write("core exited unexpectedly");
        lock (_gate)
        {
            // Ignores exits from processes that were already replaced or cleared, checked under
            // the lock.
            if (!ReferenceEquals(sender, _proc) && !ReferenceEquals(sender, _tun)) return;
            StopHealth();
            StopTun();
            StopProc();
            SysProxy.Restore(State);
            Session.End();
            Running = false;
            Since = 0;
        }
        // A failover starts a new connect in the background, so no error is shown.
        if (TryFailover()) return;
        FireError("VPN отключился. Нажми на снежинку, чтобы подключиться снова");
    }

    private void StopProc()
    {
        // The field is cleared before killing, so OnCoreExited's check no longer matches this
        // process.
        var p = _proc;
        _proc = null;
        if (p == null) return;
        _stopping = true;
        try
        {
            if (!p.HasExited)
            {
                p.Kill(true);
                // Waits up to 3 s for the process tree to exit.
                p.WaitForExit(3000);
            }
        }
        catch { }
        finally
        {
            try { p.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Kills every process running from either engine path; processes of the same name elsewhere
    /// are left alone.
    /// </summary>
    public static void KillOrphans()
    {
        foreach (var path in new[] { Paths.Xray, Paths.SingBox })
            foreach (var p in OurProcesses(path))
            {
                try { using (p) p.Kill(true); } catch { }
            }
    }

    /// <summary>
    /// Reports whether any process from this exact path is running, disposing each match.
    /// </summary>
    public static bool OurCoreRunning(string path)
    {
        bool any = false;
        foreach (var p in OurProcesses(path))
        {
            any = true;
            p.Dispose();
        }
        return any;
    }

    /// <summary>
    /// Returns processes whose main module path equals the given path, ignoring case, and the
    /// caller must dispose them. Non-matching ones are disposed here.
    /// </summary>
    private static List<Process> OurProcesses(string path)
    {
        var res = new List<Process>();
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
        {
            try
            {
                // Reading MainModule can throw for processes this user cannot inspect; those are
                // skipped.
                var file = p.MainModule?.FileName;
                if (file != null && string.Equals(Path.GetFullPath(file), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                {
                    res.Add(p);
                    continue;
                }
            }
            catch { }
            p.Dispose();
        }
        return res;
    }

    /// <summary>
    /// Starts the TUN process feeding the engine's SOCKS port and waits for its adapter to come up.
    /// Returns null on success or a message.
    /// </summary>
    private string? StartTun(string[] serverIps)
    {
        if (!File.Exists(Paths.SingBox)) return "Не найден компонент «Весь компьютер». Переустанови DalreLix";
        StopTun();
        // Clears leftovers before starting, which reduces "already exists" failures.
        Recovery.Sweep();
        Log.Write("tun: мимо адаптера " + (serverIps.Length != 0 ? string.Join(", ", serverIps) : "— (адрес сервера не определён)"));
        try
        {
            // Uses _socksPort, so StartCore must have run first.
            File.WriteAllText(Paths.TunConfig, TunConfigBuilder.Build(_socksPort, serverIps), new UTF8Encoding(false));
        }
        catch (Exception e)
        {
            return "Не удалось подготовить режим «Весь компьютер»: " + e.Message;
        }
        var psi = new ProcessStartInfo(Paths.SingBox, $"run -c \"{Paths.TunConfig}\" -D \"{Paths.Data}\" --disable-color")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Paths.CoreDir
        };
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var tail = new StringBuilder();
        DataReceivedEventHandler onLine = (_, e) =>
        {
            if (e.Data == null) return;
            Log.Core("[tun] " + e.Data);
            lock (tail)
            {
                tail.AppendLine(e.Data);
                if (tail.Length > 3000) tail.Remove(0, tail.Length - 3000);
            }
        };
        p.OutputDataReceived += onLine;
        p.ErrorDataReceived += onLine;
        _stopping = false;
        p.Start();
        CoreJob.Add(p);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        var sw = Stopwatch.StartNew();
        // Waits up to 10 s for the adapter to come up or the process to exit.
        while (sw.ElapsedMilliseconds < 10000)
        {
            if (p.HasExited)
            {
                string last;
                lock (tail) last = tail.ToString().Trim().Split('\n').LastOrDefault() ?? "";
                try { File.Delete(Paths.TunConfig); } catch { }
                p.Dispose();
                return "Режим «Весь компьютер» не запустился: " + last.Trim();
            }
            if (TunUp())
            {
                // After the adapter appears, it waits 300 ms to confirm the process stays alive.
                // If it died, the next loop pass reports its last output.
                Thread.Sleep(300);
                if (!p.HasExited)
                {
                    _tun = p;
                    p.Exited += OnCoreExited;
                    TunActive = true;
                    // The config is deleted on every exit path once it has been read.
                    try { File.Delete(Paths.TunConfig); } catch { }
                    return null;
                }
            }
            else
            {
                Thread.Sleep(200);
            }
        }
        try { p.Kill(true); } catch { }
        p.Dispose();
        try { File.Delete(Paths.TunConfig); } catch { }
        return "Режим «Весь компьютер» долго запускается — попробуй ещё раз";
    }

    /// <summary>
    /// True when an up interface has a name starting with the app's adapter prefix; any enumeration
    /// error counts as not up.
    /// </summary>
    private static bool TunUp()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.Name.StartsWith("DalreLix", StringComparison.OrdinalIgnoreCase)
                && n.OperationalStatus == OperationalStatus.Up);
        }
        catch { return false; }
    }

    private void StopTun()
    {
        var p = _tun;
        _tun = null;
        // TunActive is cleared even when no process was held.
        TunActive = false;
        if (p == null) return;
        _stopping = true;
        try
        {
            if (!p.HasExited)
            {
                p.Kill(true);
                // Waits up to 4 s for the process tree to exit.
                p.WaitForExit(4000);
            }
        }
        catch { }
        finally
        {
            try { p.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Returns the first loopback port from start to start+199 that can be bound. When all 200 are
    /// busy it returns start anyway.
    /// </summary>
    private static int FreePort(int start)
    {
        for (int port = start; port < start + 200; port++)
        {
            try
            {
                var l = new TcpListener(IPAddress.Loopback, port);
                l.Start();
                l.Stop();
                return port;
            }
            catch { }
        }
        return start;
    }

    private static bool PortOpen(int port)
    {
        try
        {
            using var c = new TcpClient();
            // Counts the port as open only if a loopback connect completes within 300 ms.
            return c.ConnectAsync(IPAddress.Loopback, port).Wait(300) && c.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// Sums bytes received and sent on up interfaces, excluding loopback, tunnel types and the
    /// interface named like the app's adapter. Any enumeration error returns whatever was summed so
    /// far.
    /// </summary>
    public static (long, long) Traffic()
    {
        long rx = 0, tx = 0;
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up) continue;
                if (n.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                if (n.Name.Equals("DalreLix", StringComparison.OrdinalIgnoreCase)) continue;
                var st = n.GetIPStatistics();
                rx += st.BytesReceived;
                tx += st.BytesSent;
            }
        }
        catch { }
        return (rx, tx);
    }

    /// <summary>
    /// Sends a "state" event with the given state, such as "connecting", "on" or "off".
    /// </summary>
    private void Fire(string state) =>
        Changed?.Invoke(new JsonObject { ["type"] = "state", ["state"] = state });

    /// <summary>
    /// Sends a "state" event with state "error" and the message to show.
    /// </summary>
    private void FireError(string err) =>
        Changed?.Invoke(new JsonObject { ["type"] = "state", ["state"] = "error", ["error"] = err });
}
