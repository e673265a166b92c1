using System.Diagnostics;
using System.Security.Principal;

namespace DalreLix;

/// <summary>Administrator rights, needed for whole-computer mode.</summary>
internal static class Elevation
{
    private static readonly Lazy<bool> Admin = new(() =>
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    });

    public static bool IsAdmin => Admin.Value;

    /// <summary>Starts this exe again elevated; false when the user refuses or the start fails.</summary>
    public static bool Relaunch(string args)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Paths.Exe, args) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch (Exception e)
        {
            Log.Write("elevation: " + e.Message);
            return false;
        }
    }
}
