/*
 * Builds Xray JSON configuration text from VLESS share links. Build turns one link into a client
 * config with local socks and http inbounds and three outbounds: proxy, direct and block. Its
 * routing sends local and listed Russian destinations direct, then a catch-all rule sends the rest
 * to the proxy. BuildProbe turns many links into one config where each parseable link gets its own
 * http inbound and outbound, and it reports which links parsed. Both depend on Outbound to parse a
 * link and on Rule or inline objects for routing entries.
 */
using System.Text.Json.Nodes;

namespace DalreLix;

// Конфигурация Xray для выбранного сервера VLESS: socks- и http-входы и outbound.
// Маршрутизация: сначала прямые направления (локальные адреса, домены РФ, при geo - базы geoip/geosite),
// всё остальное - через прокси.
static class XrayConfig
{
    /// <summary>
    /// Shared by both branches of Build; the "domain:" prefix makes Xray match the listed domain
    /// and its subdomains.
    /// </summary>
    static readonly string[] RuDomains =
    {
        // зоны .ru/.su и кириллические .рф/.москва/.дети идут напрямую
        "domain:ru", "domain:su", "domain:xn--p1ai", "domain:xn--80adxhks", "domain:xn--d1acj3b",
        // крупные российские сервисы (IP вкладок и подключений часто не из RU, SNI/Host - да)
        "domain:yandex.net", "domain:yandex.com", "domain:yastatic.net", "domain:yandexcloud.net", "domain:yandex.cloud",
        "domain:vk.com", "domain:vk.me", "domain:vkuser.net", "domain:userapi.com", "domain:vk-cdn.net",
        "domain:vk-portal.net", "domain:vkvideo.ru", "domain:mycdn.me", "domain:okcdn.ru",
        "domain:mail.ru", "domain:imgsmail.ru", "domain:mradx.net",
        "domain:2gis.com", "domain:avito.st",
        "domain:wbstatic.net", "domain:wbbasket.ru", "domain:ozone.ru", "domain:ozonusercontent.com",
        "domain:sberbank.com", "domain:sber.ru", "domain:sbrf.ru", "domain:tbank-online.com", "domain:tinkoffjournal.ru",
        "domain:kaspersky.com", "domain:drweb.com", "domain:1c.ru",
        "domain:mos.ru", "domain:nalog.gov.ru", "domain:gosuslugi.ru",
        "domain:rutube.ru", "domain:dzen.ru", "domain:kinopoisk.ru", "domain:ivi.ru", "domain:okko.tv", "domain:start.ru", "domain:wink.ru",
        "domain:max.ru", "domain:oneme.ru",
        "domain:rustore.ru", "domain:hh.ru", "domain:rzd.ru", "domain:tutu.ru",
    };

    // tun: режим VPN - домены не резолвятся правилами маршрутизации
    public static string Build(string link, int socksPort, int httpPort, bool useGeo, bool tun = false)
    {
        // Parse errors from Outbound are not caught here, so a malformed link makes Build throw
        // instead of returning a config.
        var ob = Outbound(link);
        // With routeOnly, sniffed http/tls host names feed routing rules without replacing the
        // connection's destination; the object is cloned per inbound because a JsonNode can have
        // only one parent.
        var sniff = new JsonObject { ["enabled"] = true, ["destOverride"] = new JsonArray("http", "tls"), ["routeOnly"] = true };
        var rules = new JsonArray();
        // Xray checks rules top to bottom and the first match wins, so every direct rule must
        // precede the catch-all added below.
        if (useGeo) // с базами geoip/geosite
        {
            rules.Add(Rule("direct", ip: new[] { "geoip:private" }));
            rules.Add(Rule("direct", domain: new[] { "geosite:private" }));
            // Append yields a new sequence, so RuDomains itself is not changed.
            rules.Add(Rule("direct", domain: RuDomains.Append("geosite:category-ru").ToArray()));
            rules.Add(Rule("direct", ip: new[] { "geoip:ru" }));
        }
        else
        {
            rules.Add(Rule("direct", domain: new[] { "localhost" }));
            rules.Add(Rule("direct", domain: RuDomains));
        }
        // Catch-all: any tcp or udp traffic not matched above goes to the outbound tagged "proxy",
        // which is the tag Outbound assigns.
        rules.Add(new JsonObject { ["type"] = "field", ["network"] = "tcp,udp", ["outboundTag"] = "proxy" });
        var doc = new JsonObject
        {
            // файловый лог Xray не нужен
            ["log"] = new JsonObject { ["loglevel"] = "warning", ["access"] = "none" },
            ["inbounds"] = new JsonArray
            {
                new JsonObject { ["tag"] = "socks", ["listen"] = "127.0.0.1", ["port"] = socksPort, ["protocol"] = "socks",
                    ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = true }, ["sniffing"] = sniff.DeepClone() },
                new JsonObject { ["tag"] = "http", ["listen"] = "127.0.0.1", ["port"] = httpPort, ["protocol"] = "http",
                    ["settings"] = new JsonObject(), ["sniffing"] = sniff.DeepClone() },
            },
            ["outbounds"] = new JsonArray
            {
                ob,
                new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" },
                new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" },
            },
            // с базой geoip домены резолвятся для проверки правил по IP (IPIfNonMatch);
            // без неё и в режиме VPN (tun) - без резолва (AsIs)
            ["routing"] = new JsonObject { ["domainStrategy"] = useGeo && !tun ? "IPIfNonMatch" : "AsIs", ["rules"] = rules },
        };
        return doc.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    // конфигурация проверчика серверов: по одному http-входу и своему исходящему на каждую VLESS-ссылку
    public static string BuildProbe(string[] links, int[] ports, out bool[] valid)
    {
        // Entries stay false for links that failed to parse; ports is read with the same index as
        // links, so it must cover every parseable position.
        valid = new bool[links.Length];
        var inbounds = new JsonArray();
        var outbounds = new JsonArray();
        var rules = new JsonArray();
        for (int i = 0; i < links.Length; i++)
        {
            JsonObject ob;
            // Any exception from parsing skips the link; tags keep the original index, so with
            // link 0 bad and link 1 good the config has only in1 on ports[1] routed to p1.
            try { ob = Outbound(links[i]); }
            catch { continue; } // кривая ссылка - пропускаем, проверим только остальные
            // Overwrites the "proxy" tag so each outbound is unique and addressable by its rule.
            ob["tag"] = "p" + i;
            outbounds.Add(ob);
            inbounds.Add(new JsonObject { ["tag"] = "in" + i, ["listen"] = "127.0.0.1", ["port"] = ports[i], ["protocol"] = "http", ["settings"] = new JsonObject() });
            // Binds each inbound to the outbound with the same index, so a request to ports[i] is
            // carried only through link i.
            rules.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray(JsonValue.Create("in" + i)), ["outboundTag"] = "p" + i });
            valid[i] = true;
        }
        outbounds.Add(new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" });
        var doc = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning", ["access"] = "none" },
            ["inbounds"] = inbounds,
            ["outbounds"] = outbounds,
            ["routing"] = new JsonObject { ["domainStrategy"] = "AsIs", ["rules"] = rules },
        };
        return doc.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Emits a field rule with only the keys given; for example Rule("direct", ip: new[] {
    /// "geoip:ru" }) yields type field, outboundTag direct and ip ["geoip:ru"].
    /// </summary>
    static JsonObject Rule(string tag, string[]? domain = null, string[]? ip = null)
    {
        var r = new JsonObject { ["type"] = "field", ["outboundTag"] = tag };
        if (domain != null) r["domain"] = new JsonArray(domain.Select(d => JsonValue.Create(d)!).ToArray());
        if (ip != null) r["ip"] = new JsonArray(ip.Select(d => JsonValue.Create(d)!).ToArray());
        return r;
    }

    // разбор ссылки VLESS: uuid@host:port?параметры#имя
    internal static JsonObject Outbound(string link)
    {
        // The scheme check ignores case, but the slicing below only assumes the prefix length.
        if (!link.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)) throw new FormatException("поддерживаются только серверы VLESS");
        string s = link;
        // The display name is cut first so any '@', '?' or ':' in it cannot affect parsing.
        int h = s.IndexOf('#');
        if (h >= 0) s = s[..h];
        s = s["vless://".Length..];
        // The last '@' splits id from address; at <= 0 rejects a missing or empty id.
        int at = s.LastIndexOf('@');
        if (at <= 0) throw new FormatException("нет идентификатора");
        string uuid = Uri.UnescapeDataString(s[..at]);
        s = s[(at + 1)..];
        string query = "";
        int q = s.IndexOf('?');
        // The query is removed before host and port are split, so its colons are not mistaken for
        // the port separator.
        if (q >= 0) { query = s[(q + 1)..]; s = s[..q]; }
        // Handles links such as "host:443/?type=ws", where a slash precedes the query.
        s = s.TrimEnd('/');
        string host; int port;
        // For brackets, e + 2 skips "]:" so "[::1]:443" gives host "::1" and port 443; a missing
        // port or bracket makes slicing or int.Parse throw.
        if (s.StartsWith('[')) { int e = s.IndexOf(']'); host = s[1..e]; port = int.Parse(s[(e + 2)..]); }
        else { int c = s.LastIndexOf(':'); host = s[..c]; port = int.Parse(s[(c + 1)..]); }
        // Keys match regardless of case, a repeated key keeps its last value, and a key without
        // '=' maps to an empty string.
        var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            string k = Uri.UnescapeDataString(eq >= 0 ? pair[..eq] : pair), v = eq >= 0 ? Uri.UnescapeDataString(pair[(eq + 1)..]) : "";
            p[k] = v;
        }
        // An empty value counts as absent, so "sni=" with tls still falls back to the host.
        string Get(string k, string def = "") => p.TryGetValue(k, out var v) && v != "" ? v : def;
        // Type defaults to tcp and security to none; both are lowercased before comparison.
        string net = Get("type", "tcp").ToLowerInvariant();
        string sec = Get("security", "none").ToLowerInvariant();
        var stream = new JsonObject { ["network"] = net, ["security"] = sec };
        // Unlike tls, reality gets no host fallback for serverName, and missing keys become empty
        // strings.
        if (sec == "reality")
            stream["realitySettings"] = new JsonObject
            {
                ["serverName"] = Get("sni"), ["fingerprint"] = Get("fp", "chrome"),
                ["publicKey"] = Get("pbk"), ["shortId"] = Get("sid"), ["spiderX"] = Get("spx"),
            };
        else if (sec == "tls")
        {
            var t = new JsonObject { ["serverName"] = Get("sni", host), ["fingerprint"] = Get("fp", "chrome") };
            string alpn = Get("alpn");
            // A value like "h2, http/1.1" becomes ["h2","http/1.1"] after splitting and trimming.
            if (alpn != "") t["alpn"] = new JsonArray(alpn.Split(',').Select(a => JsonValue.Create(a.Trim())!).ToArray());
            stream["tlsSettings"] = t;
        }
        // Networks not listed, such as tcp or raw, get no transport settings object.
        switch (net)
        {
            case "xhttp": // она же splithttp в старых версиях Xray
            case "splithttp":
                var xh = new JsonObject { ["path"] = Get("path", "/"), ["mode"] = Get("mode", "auto") };
                string xhost = Get("host");
                if (xhost != "") xh["host"] = xhost;
                string extra = Get("extra");
                if (extra != "")
                {
                    // When extra parses, it is embedded as a JSON node rather than as a string.
                    try { xh["extra"] = JsonNode.Parse(extra); } catch { } // кривой extra не ломает подключение
                }
                stream["network"] = "xhttp"; // единое имя транспорта для обоих вариантов ссылки
                stream["xhttpSettings"] = xh;
                break;
            case "ws":
                var w = new JsonObject { ["path"] = Get("path", "/") };
                string wh = Get("host");
                if (wh != "") w["host"] = wh;
                stream["wsSettings"] = w;
                break;
            case "grpc":
                // multiMode is true only when mode equals "multi" exactly, since the value is
                // compared without changing case.
                stream["grpcSettings"] = new JsonObject { ["serviceName"] = Get("serviceName"), ["multiMode"] = Get("mode") == "multi" };
                break;
            case "httpupgrade":
                var hu = new JsonObject { ["path"] = Get("path", "/") };
                string huh = Get("host");
                if (huh != "") hu["host"] = huh;
                stream["httpupgradeSettings"] = hu;
                break;
        }
        // The id is the unescaped text before '@'; encryption defaults to none.
        var user = new JsonObject { ["id"] = uuid, ["encryption"] = Get("encryption", "none") };
        string flow = Get("flow");
        if (flow != "" && (net == "tcp" || net == "raw")) user["flow"] = flow; // xtls-rprx-vision допустим только с tcp
        // The "proxy" tag matches Build's catch-all rule; BuildProbe replaces it with its own tag.
        return new JsonObject
        {
            ["tag"] = "proxy", ["protocol"] = "vless",
            ["settings"] = new JsonObject { ["vnext"] = new JsonArray { new JsonObject { ["address"] = host, ["port"] = port, ["users"] = new JsonArray(user) } } },
            ["streamSettings"] = stream,
        };
    }
}
