namespace DalreLix;

/// <summary>Where the app and its engines keep their files.</summary>
internal static class Paths
{
    /// <summary>Per-user data: settings, logs, the web view's profile, engine configs.</summary>
    public static readonly string Data = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalreLix");
    public static readonly string Logs = Path.Combine(Data, "logs");
    public static readonly string WebData = Path.Combine(Data, "WebView2");
    /// <summary>A dalrelix: link waiting to be handed to the page (MainForm watches Data for it).</summary>
    public static readonly string PendingLogin = Path.Combine(Data, "pending-login.txt");
    public static readonly string CoreConfig = Path.Combine(Data, "config.json");
    public static readonly string TunConfig = Path.Combine(Data, "tun-config.json");
    /// <summary>DalreLix.exe itself, for autostart, the guard and an elevated relaunch.</summary>
    public static readonly string Exe = typeof(Paths).Assembly.Location;
    public static readonly string CoreDir = Path.Combine(Path.GetDirectoryName(Exe)!, "core");
    public static readonly string Xray = Path.Combine(CoreDir, "xray.exe");
    public static readonly string SingBox = Path.Combine(CoreDir, "sing-box.exe");
}
