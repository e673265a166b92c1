using System.Diagnostics;

namespace DalreLix;

/// <summary>
/// A second process (DalreLix.exe --guard pid) that puts the system proxy back when the app dies
/// with a VPN session still live.
/// </summary>
internal static class Guard
{
    private static int _started;

    /// <summary>Starts the guard once per run.</summary>
    public static void Ensure()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        try
        {
            Process.Start(new ProcessStartInfo(Paths.Exe, "--guard " + Process.GetCurrentProcess().Id)
                { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
        }
        catch (Exception e)
        {
            Log.Write("guard: " + e.Message);
            _started = 0;
        }
    }

    /// <summary>The guard itself: waits for the app to exit, then cleans up after a session it left live.</summary>
    public static void Watch(int pid)
    {
        // Polled: under Mono, waiting on a process that is not our child returns at once.
        while (true)
        {
            try
            {
                using var app = Process.GetProcessById(pid);
                if (app.HasExited) break;
            }
            catch (ArgumentException) { break; }   // gone
            Thread.Sleep(500);
        }
        if (!Session.Live) return;
        Log.Write("guard: приложение закрылось при включённом VPN — возвращаю настройки прокси");
        SysProxy.Restore(AppState.Load());
        VpnCore.KillOrphans();
        Recovery.Sweep();
        Session.End();
    }
}
