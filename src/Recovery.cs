using System.Diagnostics;
using System.Net.NetworkInformation;

namespace DalreLix;

/// <summary>Removes what a crashed or killed run left behind.</summary>
internal static class Recovery
{
    public static void Sweep()
    {
        // Leftover engine configs hold server keys.
        foreach (var f in new[] { Paths.CoreConfig, Paths.TunConfig, Path.Combine(Paths.Data, "probe-config.json") })
            try { if (File.Exists(f)) File.Delete(f); } catch { }
        if (VpnCore.OurCoreRunning(Paths.SingBox)) return;
        // A DalreLix adapter without its engine keeps an address that blocks a new start.
        bool stale;
        try
        {
            stale = NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.Name.StartsWith("DalreLix", StringComparison.OrdinalIgnoreCase));
        }
        catch { return; }
        if (!stale) return;
        Log.Write("recovery: старый адаптер DalreLix — убираю его адрес");
        try
        {
            using var p = Process.Start(new ProcessStartInfo("netsh.exe",
                $"interface ipv4 delete address name=\"DalreLix\" address={TunConfigBuilder.Address}")
                { UseShellExecute = false, CreateNoWindow = true });
            p?.WaitForExit(10000);
        }
        catch (Exception e) { Log.Write("recovery: netsh: " + e.Message); }
    }
}
