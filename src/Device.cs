/*
 * Gives a stable id for this computer. It takes MachineGuid from the registry, or else a random
 * GUID kept in the device-id file. It hashes "DalreLix|" plus that value with SHA-256 and keeps
 * the first 16 bytes as 32 lowercase hex characters, cached for the rest of the run.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DalreLix;

/// <summary>A stable id of this computer (sent as did and x-hwid).</summary>
internal static class Device
{
    /// <summary>
    /// The cache is not locked; concurrent first calls compute the same value as long as the source
    /// does.
    /// </summary>
    private static string? _id;

    public static string Id()
    {
        if (_id != null) return _id;
        string? machine = null;
        try
        {
            machine = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        }
        catch { }
        if (string.IsNullOrEmpty(machine))
        {
            // No machine id (not Windows): a random one, kept for later starts.
            var file = Path.Combine(Paths.Data, "device-id");
            try { machine = File.ReadAllText(file).Trim(); } catch { }
            if (string.IsNullOrEmpty(machine))
            {
                machine = Guid.NewGuid().ToString();
                try
                {
                    Directory.CreateDirectory(Paths.Data);
                    // When this write fails, the next start makes a new GUID and so a different
                    // id.
                    File.WriteAllText(file, machine);
                }
                catch (Exception e) { Log.Write("device id: " + e.Message); }
            }
        }
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("DalreLix|" + machine));
        // Sixteen bytes become 32 hex characters.
        return _id = Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }
}
