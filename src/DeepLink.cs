namespace DalreLix;

/// <summary>A dalrelix: login link from the command line, handed to the page through Paths.PendingLogin.</summary>
internal static class DeepLink
{
    public static bool IsLink(string arg) => arg.StartsWith("dalrelix:", StringComparison.OrdinalIgnoreCase);

    /// <summary>Keeps the link for the running instance (its watcher) or for this start's StartWeb.</summary>
    public static void Keep(string link)
    {
        try
        {
            Directory.CreateDirectory(Paths.Data);
            var tmp = Paths.PendingLogin + ".tmp";
            File.WriteAllText(tmp, link);
            File.Move(tmp, Paths.PendingLogin, true);
        }
        catch (Exception e) { Log.Write("deeplink: " + e.Message); }
    }

    /// <summary>The pending link escaped for a query value, removed once taken; null when there is none.</summary>
    public static string? Take()
    {
        try
        {
            if (!File.Exists(Paths.PendingLogin)) return null;
            var link = File.ReadAllText(Paths.PendingLogin).Trim();
            File.Delete(Paths.PendingLogin);
            return link.Length == 0 ? null : Uri.EscapeDataString(link);
        }
        catch { return null; }
    }
}
