/*
 * Points the user's WinINet proxy at the app and puts it back. Enable keeps the user's values in
 * AppState once, guarded by ProxySaved, then writes the app's server and a local bypass list.
 * Restore writes the kept values back and clears the flag. Both call Notify so running programs
 * reload the settings.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DalreLix;

/// <summary>The user's system proxy (WinINet settings under HKCU).</summary>
internal static class SysProxy
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    /// <summary>
    /// The bypass list covers localhost, 127.*, 10.*, 172.16.* to 172.31.*, 192.168.* and plain
    /// host names (&lt;local&gt;).
    /// </summary>
    const string Local = "localhost;127.*;10.*;172.16.*;172.17.*;172.18.*;172.19.*;172.20.*;172.21.*;172.22.*;172.23.*;172.24.*;172.25.*;172.26.*;172.27.*;172.28.*;172.29.*;172.30.*;172.31.*;192.168.*;<local>";

    /// <summary>Points the user's proxy at hostPort, keeping the user's own settings first.</summary>
    public static void Enable(string hostPort, AppState state)
    {
        using (var k = Registry.CurrentUser.CreateSubKey(Key))
        {
            // The flag keeps a second Enable from overwriting the user's values with the app's
            // own. Saving before the registry changes lets the guard or a later start restore them
            // even if the app dies.
            if (!state.ProxySaved)
            {
                // A missing or non-DWORD ProxyEnable is kept as 0.
                state.SavedProxyEnable = k.GetValue("ProxyEnable") is int on ? on : 0;
                state.SavedProxyServer = k.GetValue("ProxyServer") as string;
                state.SavedProxyOverride = k.GetValue("ProxyOverride") as string;
                state.ProxySaved = true;
                state.Save();
            }
            k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            k.SetValue("ProxyServer", hostPort);
            k.SetValue("ProxyOverride", Local);
        }
        // Enable has no try, so a registry error reaches the caller before Notify runs.
        Notify();
        Log.Write("proxy: " + hostPort);
    }

    /// <summary>Writes the kept settings back; nothing when none are kept.</summary>
    public static void Restore(AppState state)
    {
        if (!state.ProxySaved) return;
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(Key);
            k.SetValue("ProxyEnable", state.SavedProxyEnable, RegistryValueKind.DWord);
            Put(k, "ProxyServer", state.SavedProxyServer);
            Put(k, "ProxyOverride", state.SavedProxyOverride);
        }
        catch (Exception e)
        {
            Log.Write("proxy restore: " + e.Message);
            // After a failure the flag stays set, so a later Restore tries again.
            return;
        }
        state.ProxySaved = false;
        state.Save();
        Notify();
        Log.Write("proxy: восстановлен");
    }

    private static void Put(RegistryKey k, string name, string? value)
    {
        // null means the value was absent before, so it is deleted rather than written as empty.
        if (value == null) k.DeleteValue(name, false);
        else k.SetValue(name, value);
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int option, IntPtr buffer, int length);

    private static void Notify()
    {
        try
        {
            InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);   // INTERNET_OPTION_SETTINGS_CHANGED
            InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);   // INTERNET_OPTION_REFRESH
        }
        catch { }   // no WinINet here
    }
}
