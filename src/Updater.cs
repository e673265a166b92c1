using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalreLix;

/// <summary>
/// Self-update: pull the signed manifest, verify it against the public key baked into the app,
/// download the installer, check its SHA-256, then hand over to it. We never run a file we could
/// not verify — if the signature does not check out, nothing happens.
/// </summary>
internal static class Updater
{
    const string Base = "https://updates.example/app/dl/";
    const string PublicKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJtbsgSW0nbzyKlp8jluMlmB2AOr5
        98jUoOCWQdHLJCSwsZiuQH/5xlXm4uBFIX9eyW3v2k/FFmzLdkBNZbQNNA==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// The update server is trusted through its pinned certificate and is reached the direct way
    /// first; the system route stays as a fallback for machines behind a required proxy.
    /// </summary>
    static HttpClient Make(bool useProxy)
    {
        return new HttpClient(new HttpClientHandler
        {
            UseProxy = useProxy,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            ServerCertificateCustomValidationCallback = Pinning.Check,
        })
        {
            Timeout = TimeSpan.FromMinutes(15)   // the installer is tens of MB on a slow line
        };
    }
    static readonly HttpClient Direct = Make(false);
    static readonly HttpClient ViaSystem = Make(true);

    static int _busy;

    /// <summary>
    /// Compares dotted versions part by part as numbers and returns -1, 0 or 1. Missing parts count
    /// as 0, so "1.2" equals "1.2.0". Non-numeric parts also count as 0, so "1.2-beta" reads as
    /// 1.0. "1.10" is newer than "1.9" because 10 &gt; 9.
    /// </summary>
    public static int Cmp(string a, string b)
    {
        int[] P(string s) => (s ?? "").Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
        var x = P(a); var y = P(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int d = (i < x.Length ? x[i] : 0) - (i < y.Length ? y[i] : 0);
            if (d != 0) return d > 0 ? 1 : -1;
        }
        return 0;
    }

    /// <summary>A GET: direct first, then through the system route.</summary>
    static async Task<HttpResponseMessage> Get(string url, CancellationToken ct)
    {
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the installer body streams
            // and progress can be reported instead of being buffered whole.
            var r = await Direct.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (r.IsSuccessStatusCode) return r;
            r.Dispose();                     // a bad status is not a broken route: try the other one
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Write("update direct: " + ex.Message);
        }
        // The fallback response is returned even with a failing status; callers check it with
        // EnsureSuccessStatusCode.
        return await ViaSystem.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
    }

    public static async Task<Manifest?> Fetch()
    {
        // The timestamp query makes each request unique, so no cache can serve a stale manifest.
        using var r = await Get(Base + "win.json?" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), CancellationToken.None);
        r.EnsureSuccessStatusCode();
        var j = JsonNode.Parse(await r.Content.ReadAsStringAsync());
        return new Manifest
        {
            Version = S("version"),
            Sha256 = S("sha256").ToLowerInvariant(),
            Sig = S("sig"),
            Size = L("size"),
        };
        // A missing or wrongly typed key yields "" or 0 rather than throwing, and Install's checks
        // then reject the manifest.
        string S(string k) { try { return j?[k]?.GetValue<string>() ?? ""; } catch { return ""; } }
        long L(string k) { try { return j?[k]?.GetValue<long>() ?? 0; } catch { return 0; } }
    }

    public sealed class Manifest
    {
        public string Version = "";
        public string Sha256 = "";
        public string Sig = "";
        public long Size;
    }

    /// <summary>Checks the publisher's signature over the version and hash the server publishes.</summary>
    public static bool Verify(string version, string sha256, string sigB64)
    {
        try
        {
            var key = (Org.BouncyCastle.Crypto.AsymmetricKeyParameter)new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(PublicKey)).ReadObject();
            var ec = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withECDSA");
            ec.Init(false, key);
            // This text must match what the publisher signed, byte for byte. The hash is
            // lowercased so that hex case does not affect the result.
            var data = System.Text.Encoding.ASCII.GetBytes("DalreLix-Windows|" + version + "|" + sha256.ToLowerInvariant());
            // A DER-encoded signature is expected. The raw r||s form would fail here.
            ec.BlockUpdate(data, 0, data.Length);
            return ec.VerifySignature(Convert.FromBase64String(sigB64));
        }
        catch (Exception ex)
        {
            Log.Write("update verify: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Downloads and hands over to the installer. Returns null on success (the app then quits),
    /// otherwise a readable reason.
    /// </summary>
    public static async Task<string?> Install(bool reconnect, Action<int> progress)
    {
        // Only one install runs at a time. A second call returns at once, and the flag is cleared
        // in finally.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return "Обновление уже скачивается";
        try
        {
            var m = await Fetch();
            // 64 hex characters is the length of a SHA-256 digest.
            if (m is null || string.IsNullOrEmpty(m.Version) || string.IsNullOrEmpty(m.Sig) || m.Sha256.Length != 64)
                return "Обновление пока не готово — попробуй позже";
            // Only strictly newer versions install, so the same or an older signed release is
            // refused.
            if (Cmp(m.Version, AppInfo.Version) <= 0) return "У тебя уже последняя версия";
            if (!Verify(m.Version, m.Sha256, m.Sig))
            {
                Log.Write("update: подпись " + m.Version + " не прошла проверку");
                return "Подпись обновления не прошла проверку — обновление отменено";
            }

            var file = Path.Combine(Path.GetTempPath(), "DalreLix-Update.exe");
            try { File.Delete(file); } catch { }

            using (var r = await Get(Base + "DalreLix-Setup.exe?" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), CancellationToken.None))
            {
                r.EnsureSuccessStatusCode();
                // Content-Length can be absent, so the manifest size is used. If both are 0, no
                // progress is reported.
                var total = r.Content.Headers.ContentLength ?? m.Size;
                using var src = await r.Content.ReadAsStreamAsync();
                using var dst = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None);
                var buf = new byte[81920];
                long done = 0; int last = -1;
                for (int n; (n = await src.ReadAsync(buf)) > 0;)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    if (total > 0)
                    {
                        // Capped at 100 in case more bytes arrive than announced. For example, 40
                        // MB of 80 MB gives 50. Each percentage is reported at most once.
                        int pct = (int)Math.Min(100, done * 100 / total);
                        if (pct != last) { last = pct; progress?.Invoke(pct); }
                    }
                }
            }

            // Check the downloaded file against the signed hash before running it.
            using (var f = File.OpenRead(file))
            {
                // ToHexString returns uppercase, so it is lowercased to match the manifest value.
                var got = Convert.ToHexString(await SHA256.HashDataAsync(f)).ToLowerInvariant();
                if (got != m.Sha256)
                {
                    try { File.Delete(file); } catch { }
                    Log.Write($"update: SHA-256 не совпал ({got} ≠ {m.Sha256})");
                    return "Файл обновления не совпал с подписью — обновление отменено";
                }
            }

            Log.Write($"update: {AppInfo.Version} → {m.Version}, подпись и SHA-256 верны, запускаю установщик");
            // /scargs=--connect → after the update the app starts itself and reconnects, so the user
            // does not have to find the shortcut and click PROTECT again.
            var args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-" + (reconnect ? " /scargs=--connect" : "");
            Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true });
            // Null tells the caller the installer started.
            return null;
        }
        catch (Exception ex)
        {
            Log.Write("update: " + ex);
            return "Не удалось скачать обновление — проверь интернет и попробуй ещё раз";
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }
}
