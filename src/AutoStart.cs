/*
 * Sets up or removes start at logon. With on and no TUN mode it uses a Run value under HKCU, and
 * with on and TUN mode it uses a scheduled task at the highest run level. Set always updates both,
 * so switching modes removes the other mechanism.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace DalreLix;

/// <summary>Start at logon: the Run value, or an elevated logon task in whole-computer mode.</summary>
internal static class AutoStart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "DalreLix";

    public static void Set(bool on, bool tunMode)
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so that a path with spaces still starts.
            if (on && !tunMode) run.SetValue(Name, $"\"{Paths.Exe}\" --autostart");
            else run.DeleteValue(Name, false);
        }
        catch (Exception e) { Log.Write("autostart: " + e.Message); }
        // The delete branch also runs when no task exists; Schtasks logs only a failing exit code
        // from a create.
        Schtasks(on && tunMode
            ? $"/Create /F /TN {Name} /SC ONLOGON /RL HIGHEST /TR \"\\\"{Paths.Exe}\\\" --autostart\""
            : $"/Delete /F /TN {Name}");
    }

    private static void Schtasks(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("schtasks.exe", args)
                { UseShellExecute = false, CreateNoWindow = true });
            // The wait is at most 15 seconds, and nothing is logged when it times out.
            if (p != null && p.WaitForExit(15000) && p.ExitCode != 0 && args.StartsWith("/Create"))
                Log.Write("autostart: schtasks " + p.ExitCode);
        }
        catch (Exception e) { Log.Write("autostart: schtasks: " + e.Message); }
    }
}
