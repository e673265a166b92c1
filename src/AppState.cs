/*
 * Holds the user's settings and keeps them as JSON in state.json under Paths.Data. Load reads that
 * file and falls back to defaults when it is missing or unreadable. Save writes a temporary file
 * and then moves it over the old one. The SavedProxy fields hold the user's own proxy values:
 * SysProxy.Enable fills them and sets ProxySaved, and SysProxy.Restore writes them back and clears
 * it.
 */
using System.Text.Json;

namespace DalreLix;

/// <summary>The user's settings, kept as JSON in Paths.Data.</summary>
public sealed class AppState
{
    /// <summary>
    /// Gate is static, so Save calls from any instance or thread take turns on the one file.
    /// </summary>
    private static readonly object Gate = new();
    private static string FilePath => Path.Combine(Paths.Data, "state.json");

    public List<ServerItem> Servers { get; set; } = new();
    public string Selected { get; set; } = "";
    public string SubUrl { get; set; } = "";
    /// <summary>When the server list was last stored (UTC).</summary>
    public DateTime LastUpdate { get; set; }
    public bool AutoStart { get; set; }
    public bool TunMode { get; set; }
    public bool AutoSelect { get; set; }
    public string? Backdrop { get; set; }
    public string AuthToken { get; set; } = "";
    public bool AutoRegDone { get; set; }
    public bool TokenFromInstall { get; set; }
    public string LoginCode { get; set; } = "";
    public string InstallSecret { get; set; } = "";
    /// <summary>The user's own proxy settings are kept below while the app's proxy is set.</summary>
    public bool ProxySaved { get; set; }
    public int SavedProxyEnable { get; set; }
    public string? SavedProxyServer { get; set; }
    public string? SavedProxyOverride { get; set; }

    public static AppState Load()
    {
        try
        {
            // The file text "null" deserializes to null and falls through to defaults, and a
            // stored "Servers": null is reset to an empty list so callers need no null check.
            var s = JsonSerializer.Deserialize<AppState>(File.ReadAllText(FilePath));
            if (s != null)
            {
                s.Servers ??= new();
                return s;
            }
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        catch (Exception e) { Log.Write("state: " + e.Message); }
        // A missing file or folder gives defaults without logging, and any other read or parse
        // error is logged first.
        return new AppState();
    }

    public void Save()
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Paths.Data);
                // Writing to state.json.tmp and moving it over state.json with overwrite keeps a
                // crash mid-write from leaving a truncated state.json; if anything fails, the old
                // file stays as it was.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(this));
                File.Move(tmp, FilePath, true);
            }
        }
        catch (Exception e) { Log.Write("state save: " + e.Message); }
    }
}
