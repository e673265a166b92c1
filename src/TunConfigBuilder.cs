/*
 * Builds the sing-box config for whole-computer mode. A TUN adapter named DalreLix takes the
 * traffic. DNS is hijacked and resolved over TCP through the proxy, Xray's process and the
 * server's addresses go direct, and everything else goes to Xray's SOCKS inbound at socksPort.
 * ServerIps finds the server's addresses from the Xray outbound built from the link.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace DalreLix;

/// <summary>The sing-box config of whole-computer mode: a TUN adapter whose traffic goes to Xray's SOCKS inbound.</summary>
internal static class TunConfigBuilder
{
    /// <summary>The adapter's own address.</summary>
    public const string Address = "172.19.0.1";

    /// <summary>The IP addresses of the server in a vless:// link; none when it can't be resolved.</summary>
    public static string[] ServerIps(string link)
    {
        // A bad link or a failed lookup is logged and gives an empty array, and Build then leaves
        // out the address rule.
        try
        {
            var host = XrayConfig.Outbound(link)["settings"]!["vnext"]![0]!["address"]!.GetValue<string>();
            // A literal IP address is used as it is, without a DNS lookup.
            if (IPAddress.TryParse(host, out var ip)) return new[] { ip.ToString() };
            return Dns.GetHostAddresses(host).Select(a => a.ToString()).Distinct().ToArray();
        }
        catch (Exception e)
        {
            Log.Write("tun: адрес сервера не определён: " + e.Message);
            return Array.Empty<string>();
        }
    }

    public static string Build(int socksPort, string[] serverIps)
    {
        var direct = serverIps.Select(ip => JsonValue.Create(ip + (ip.Contains(':') ? "/128" : "/32"))!).ToArray();
        // The rules are checked in order: sniffing first lets the DNS rule see the protocol, and
        // the direct rules come before the final proxy route.
        var rules = new JsonArray
        {
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
            // Xray's own traffic and the server itself never loop into the tunnel.
            new JsonObject { ["process_name"] = new JsonArray(Path.GetFileName(Paths.Xray)), ["outbound"] = "direct" },
        };
        // Without resolved addresses, only the Xray process rule keeps the server's traffic out of
        // the tunnel.
        if (direct.Length > 0)
            rules.Add(new JsonObject { ["ip_cidr"] = new JsonArray(direct), ["outbound"] = "direct" });
        var doc = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn", ["timestamp"] = true },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray
                {
                    new JsonObject { ["type"] = "tcp", ["tag"] = "remote", ["server"] = "1.1.1.1", ["detour"] = "proxy" },
                },
            },
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    // The name DalreLix is what Recovery looks for on a stale adapter, and the /30
                    // around Address is the address it removes with netsh.
                    ["type"] = "tun", ["tag"] = "tun-in", ["interface_name"] = "DalreLix",
                    ["address"] = new JsonArray(Address + "/30"), ["mtu"] = 9000,
                    ["auto_route"] = true, ["strict_route"] = true, ["stack"] = "mixed",
                },
            },
            ["outbounds"] = new JsonArray
            {
                new JsonObject { ["type"] = "socks", ["tag"] = "proxy", ["server"] = "127.0.0.1",
                    ["server_port"] = socksPort, ["version"] = "5" },
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" },
            },
            ["route"] = new JsonObject { ["rules"] = rules, ["final"] = "proxy", ["auto_detect_interface"] = true },
        };
        // Output is indented JSON, ready to be written to Paths.TunConfig.
        return doc.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }
}
