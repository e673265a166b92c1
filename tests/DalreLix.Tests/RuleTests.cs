/*
 * Covers the rules the job tests build on, mostly by calling the program's static helpers
 * directly. These are the engine and tun configs built from links, key parsing and the
 * allowed-host list, token adoption and the two 401 paths, version and signature checks, sealed
 * backups, saving and restoring the proxy, and deep links. A few tests start the app to reach its
 * core, its page or its private refresh timer. It runs in the same "app" collection as JobTests
 * because both write the same registry key and state file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

namespace DalreLix.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
[Collection("app")]
public sealed class RuleTests
{
    static JsonNode Outbound(string link) => XrayConfig.Outbound(link);

    [Fact]
    public void XrayConfig_ReadsLinks()
    {
        // The link has a percent-encoded id, an IPv6 host in brackets, the ws transport and a
        // fragment that contains @. The host comes back without brackets, %40 becomes @ in the id,
        // flow is dropped because the network is not tcp, and without sni the TLS server name
        // falls back to the host.
        var v6 = Outbound("vless://id%40x@[2001:db8::1]:8443?type=ws&flow=xtls-rprx-vision&security=tls#a@b");
        var server = v6["settings"]!["vnext"]![0]!;
        Assert.Equal("2001:db8::1", (string)server["address"]!);
        Assert.Equal(8443, (int)server["port"]!);
        Assert.Equal("id@x", (string)server["users"]![0]!["id"]!);
        Assert.Null(server["users"]![0]!["flow"]);                       // flow only with tcp
        Assert.Equal("2001:db8::1", (string)v6["streamSettings"]!["tlsSettings"]!["serverName"]!);
        // With no type the transport is tcp, so flow is kept. The empty sni and the pbk value go
        // into reality settings as the public key.
        var tcp = Outbound("vless://u@h.example:443?flow=xtls-rprx-vision&security=reality&sni=&pbk=K");
        Assert.Equal("xtls-rprx-vision", (string)tcp["settings"]!["vnext"]![0]!["users"]![0]!["flow"]!);
        Assert.Equal("K", (string)tcp["streamSettings"]!["realitySettings"]!["publicKey"]!);
        // splithttp is written out as the xhttp network.
        Assert.Equal("xhttp", (string)Outbound("vless://u@h:1?type=splithttp")["streamSettings"]!["network"]!);
        // A scheme other than vless and an empty user id both throw FormatException.
        Assert.Throws<FormatException>(() => Outbound("vmess://u@h:1"));
        Assert.Throws<FormatException>(() => Outbound("vless://@h:1"));
    }

    [Fact]
    public void XrayConfig_KeepsDirectRulesAboveTheCatchAll()
    {
        // For both geo settings every rule except the last routes direct, and the last is the
        // proxy catch-all. Geo uses IPIfNonMatch and no geo uses AsIs, and tun mode forces AsIs
        // even with geo.
        foreach (var geo in new[] { true, false })
        {
            var doc = JsonNode.Parse(XrayConfig.Build("vless://u@h:1", 10, 11, geo))!;
            var rules = doc["routing"]!["rules"]!.AsArray();
            Assert.All(rules.Take(rules.Count - 1), r => Assert.Equal("direct", (string)r!["outboundTag"]!));
            Assert.Equal("proxy", (string)rules.Last()!["outboundTag"]!);
            Assert.Equal(geo ? "IPIfNonMatch" : "AsIs", (string)doc["routing"]!["domainStrategy"]!);
        }
        Assert.Equal("AsIs", (string)JsonNode.Parse(XrayConfig.Build("vless://u@h:1", 10, 11, true, tun: true))!["routing"]!["domainStrategy"]!);
        // The junk link is flagged false and its port 6 is dropped, leaving inbounds 5 and 7. The
        // rule for the third link, now second, is tagged p2, so tags follow each link's place in
        // the input and not the count of valid links.
        var probe = JsonNode.Parse(XrayConfig.BuildProbe(new[] { "vless://u@h:1", "junk", "vless://u@g:2" }, new[] { 5, 6, 7 }, out var ok))!;
        Assert.Equal(new[] { true, false, true }, ok);
        Assert.Equal(new[] { 5, 7 }, probe["inbounds"]!.AsArray().Select(i => (int)i!["port"]!));
        Assert.Equal("p2", (string)probe["routing"]!["rules"]![1]!["outboundTag"]!);
    }

    [Fact]
    public void Key_ParsingHostsAndAlternates()
    {
        var links = "vless://a@h:1#One\nvless://b@h:2#Two";
        // This is base64url without padding, the form the feed may use, and it decodes to two
        // links.
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(links)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(2, VpnCore.ParseSub(b64).Count);
        // Plain text is read line by line: lines that are not vless links are skipped, and text
        // that decodes to nothing gives an empty list instead of throwing.
        Assert.Equal(2, VpnCore.ParseSub("junk\n" + links + "\nvmess://x").Count);
        Assert.Empty(VpnCore.ParseSub("not base64 at all!"));

        // Spaces are trimmed and the host is matched without regard to case. Plain http, a user
        // part and a subdomain of an allowed host are all refused.
        Assert.True(VpnCore.IsAllowedSubUrl(" https://NODE-ONE.example/sub/x "));
        Assert.False(VpnCore.IsAllowedSubUrl("http://node-one.example/sub/x"));
        Assert.False(VpnCore.IsAllowedSubUrl("https://user@node-one.example/sub/x"));
        Assert.False(VpnCore.IsAllowedSubUrl("https://evil.node-one.example/sub/x"));

        // The API host gives itself and then node-one on port 2096 with the same path and query.
        // node-one ends with the API host on port 9443, and node-two has no alternate.
        Assert.Equal(new[] { "https://api-host.example/s/k?a=1", "https://node-one.example:2096/s/k?a=1" },
            VpnCore.SubCandidates("https://api-host.example/s/k?a=1"));
        Assert.Equal("https://api-host.example:9443/s/k", VpnCore.SubCandidates("https://node-one.example/s/k").Last());
        Assert.Single(VpnCore.SubCandidates("https://node-two.example/s/k"));
    }

    [Fact]
    public void Account_TokenAdoptionAndTheTwo401Paths()
    {
        using var app = App.Start();
        var core = app.Core;
        var token = core.State.AuthToken;
        // A 101-character token is refused and the current one is kept.
        core.AdoptToken(new string('x', 101));
        Assert.Equal(token, core.State.AuthToken);

        // 401 for a token issued to this install: renewed through the install secret, page told.
        core.State.AuthToken = "stale";
        int mark = app.Mark();
        Assert.Equal("active", Api.S(core.CheckStatus(), "state"));
        var renewed = core.State.AuthToken;
        Assert.NotEqual("stale", renewed);
        Stand.Wait(() => app.Web!.Executed.Skip(mark).Any(s => s.Contains("localStorage.setItem('sc_tok'") && s.Contains(renewed)));

        // 401 for a token adopted from the page: dropped.
        core.AdoptToken("foreign");
        Assert.Null(core.CheckStatus());
        Assert.Equal("", core.State.AuthToken);
        Assert.Equal("", AppState.Load().AuthToken);
    }

    [Fact]
    public void Api_AnswersStatusesAndReadsValues()
    {
        // An unknown token makes the status call come back with code 401 and an error body, and no
        // exception is thrown.
        var (code, body) = Api.Post("status", new JsonObject(), "nobody");
        Assert.Equal(401, code);
        Assert.Equal("unauthorized", Api.S(body, "error"));
        var o = new JsonObject { ["n"] = 5, ["b"] = true };
        Assert.Equal("5", Api.S(o, "n"));
        Assert.Equal("", Api.S(o, "missing"));
        Assert.Equal("", Api.S(null, "n"));
    }

    [Fact]
    public void Updater_ComparesVersionsAndVerifiesOnlyThePublishersSignature()
    {
        // Parts are compared as numbers, so 1.10 is above 1.9, and missing parts count as zero, so
        // 1.2 equals 1.2.0. The test also expects 1.2-beta to rank below 1.1.
        Assert.Equal(1, Updater.Cmp("1.10", "1.9"));
        Assert.Equal(0, Updater.Cmp("1.2", "1.2.0"));
        Assert.Equal(-1, Updater.Cmp("1.2-beta", "1.1"));
        // A fresh P-256 key signs the exact message form, product|version|hash. Verify has to
        // refuse it because the key is not the publisher's, and it gives false for text that is
        // not base64.
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var other = gen.GenerateKeyPair();
        var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
        signer.Init(true, other.Private);
        var text = Encoding.ASCII.GetBytes("DalreLix-Windows|9.0.0|" + new string('a', 64));
        signer.BlockUpdate(text, 0, text.Length);
        Assert.False(Updater.Verify("9.0.0", new string('a', 64), Convert.ToBase64String(signer.GenerateSignature())));
        Assert.False(Updater.Verify("9.0.0", new string('a', 64), "not base64"));
    }

    [Fact]
    public void Backup_RoundTripAndItsTwoRefusals()
    {
        // This state fills every field the round trip checks, including the install secret and a
        // server.
        var state = new AppState { SubUrl = "https://node-two.example/k", Selected = "g", TunMode = true, InstallSecret = "s",
            Servers = { new ServerItem { Guid = "g", Name = "N", Uri = "vless://u@h:1" } } };
        var copy = Backup.Seal(Backup.ToJson(state), "pw");
        var back = Backup.FromJson(Backup.Open(copy, "pw"));
        Assert.Equal(("https://node-two.example/k", "g", true, "s", "vless://u@h:1"),
            (back.SubUrl, back.Selected, back.TunMode, back.InstallSecret, back.Servers.Single().Uri));
        // A wrong password, or one flipped bit forty bytes from the end, makes Open throw.
        Assert.ThrowsAny<CryptographicException>(() => Backup.Open(copy, "wrong"));
        copy[copy.Length - 40] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => Backup.Open(copy, "pw"));
        // Bytes that are not a sealed copy get InvalidDataException with the fixed message, and so
        // does JSON that lacks the other settings.
        Assert.Equal("Это не резервная копия DalreLix",
            Assert.Throws<InvalidDataException>(() => Backup.Open(Encoding.UTF8.GetBytes(new string('{', 200)), "pw")).Message);
        Assert.Throws<InvalidDataException>(() => Backup.FromJson("{\"SubUrl\":\"x\"}"));
    }

    [Fact]
    public void SysProxy_KeepsTheUsersSettingsAndPutsThemBack()
    {
        // The user's own setting is a corporate proxy that is switched on and has no
        // ProxyOverride.
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
        {
            k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            k.SetValue("ProxyServer", "corp:8080");
            k.DeleteValue("ProxyOverride", false);
        }
        var state = new AppState();
        SysProxy.Enable("127.0.0.1:1", state);
        // The second Enable does not overwrite the saved values, so Restore puts back the
        // corporate proxy, not the first local one.
        SysProxy.Enable("127.0.0.1:2", state);      // a second connect keeps the first kept values
        Assert.True(AppState.Load().ProxySaved);
        SysProxy.Restore(state);
        // After the first restore nothing is kept, so this call writes nothing. The override that
        // was absent stays absent.
        SysProxy.Restore(state);                    // nothing kept: nothing written
        using var r = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
        Assert.Equal((1, "corp:8080", null), ((int)r.GetValue("ProxyEnable")!, (string?)r.GetValue("ProxyServer"), r.GetValue("ProxyOverride")));
        Assert.False(state.ProxySaved);
        // The proxy is switched off afterwards, so later tests in the collection start from a
        // disabled proxy.
        r.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
    }

    [Fact]
    public void DeepLink_IsTakenOnceAndEscaped()
    {
        // Take escapes the whole link, with a space as %20 and & as %26, and gives it only once;
        // the second call gives null.
        DeepLink.Keep("dalrelix://login?code=a b&x=1");
        Assert.Equal("dalrelix%3A%2F%2Flogin%3Fcode%3Da%20b%26x%3D1", DeepLink.Take());
        Assert.Null(DeepLink.Take());
    }

    [Fact]
    public void TunConfig_RoutesServersAndEngineAroundTheAdapter()
    {
        // An IPv6 literal is returned bare, and a host that does not resolve gives an empty list.
        Assert.Equal(new[] { "2001:db8::1" }, TunConfigBuilder.ServerIps("vless://u@[2001:db8::1]:1"));
        Assert.Empty(TunConfigBuilder.ServerIps("vless://u@no-such-host.invalid:1"));
        // Traffic from the engine process and to each server address, as /32 and /128 host routes,
        // goes direct. That keeps the engine's own connections out of the adapter, while
        // everything else ends at the proxy outbound on port 20808.
        var doc = JsonNode.Parse(TunConfigBuilder.Build(20808, new[] { "192.0.2.1", "2001:db8::1" }))!;
        Assert.Equal("DalreLix", (string)doc["inbounds"]![0]!["interface_name"]!);
        Assert.Equal(20808, (int)doc["outbounds"]!.AsArray().Single(o => (string)o!["tag"]! == "proxy")!["server_port"]!);
        var direct = doc["route"]!["rules"]!.AsArray().Where(r => (string?)r!["outbound"] == "direct").ToList();
        Assert.Contains(direct, r => r!["process_name"]?[0]?.GetValue<string>() == "xray.exe");
        Assert.Contains(direct, r => r!["ip_cidr"]?.ToJsonString() == "[\"192.0.2.1/32\",\"2001:db8::1/128\"]");
        Assert.Equal("proxy", (string)doc["route"]!["final"]!);
    }

    [Fact]
    public void RefreshTimer_PushesAChangedListOfTheSameLength()
    {
        // Setting LastUpdate four hours back makes the list due for a refresh, and the names file
        // renames the two servers in the feed. The private _refresh timer is fired at once through
        // reflection. A snapshot that carries the second new name proves that a list of the same
        // length was still pushed.
        using var app = App.Start();
        app.Post("setSub", Stand.Key);
        Stand.Wait(() => app.Core.State.SubUrl == Stand.Key);
        app.Core.State.LastUpdate = DateTime.UtcNow.AddHours(-4);
        File.WriteAllLines(Path.Combine(Stand.StubsDir, "names"), new[] { "Север", "Юг" });
        try
        {
            int mark = app.Mark();
            var timer = (System.Threading.Timer)typeof(MainForm).GetField("_refresh",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(app.Form)!;
            timer.Change(0, Timeout.Infinite);
            Stand.Wait(() => app.Snapshots(mark).Any(s => s["servers"]!.AsArray().Any(x => (string?)x!["name"] == "Юг")));
        }
        finally { File.Delete(Path.Combine(Stand.StubsDir, "names")); }
    }
}
