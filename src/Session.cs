using System.Diagnostics;

namespace DalreLix;

/// <summary>A mark in Paths.Data that a VPN session of this process is live.</summary>
internal static class Session
{
    private static string Mark => Path.Combine(Paths.Data, "session");

    public static bool Live => File.Exists(Mark);

    public static void Begin(bool tun)
    {
        try
        {
            Directory.CreateDirectory(Paths.Data);
            File.WriteAllText(Mark, Process.GetCurrentProcess().Id + (tun ? " tun" : " proxy"));
        }
        catch (Exception e) { Log.Write("session: " + e.Message); }
    }

    public static void End()
    {
        try { File.Delete(Mark); } catch { }
    }
}
