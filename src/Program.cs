using System.Windows.Forms;

namespace DalreLix;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--guard")
        {
            if (int.TryParse(args[1], out var pid)) Guard.Watch(pid);
            return;
        }
        var link = args.FirstOrDefault(DeepLink.IsLink);
        if (link != null) DeepLink.Keep(link);
        // One instance per user. The wait lets an elevated relaunch or the updater's restart take
        // over from an instance that is exiting; a second start leaves its link to the running one.
        using var instance = OneInstance(TimeSpan.FromSeconds(link != null ? 1 : 5));
        if (instance == null) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(args.Contains("--autostart"), args.Contains("--connect")));
    }

    /// <summary>
    /// A lock on a file in Paths.Data, held while this instance runs; null when another instance
    /// holds it for the whole wait. (A named mutex would do on Windows, but under Mono it is
    /// process-local; a file lock holds across processes on both.)
    /// </summary>
    private static FileStream? OneInstance(TimeSpan wait)
    {
        Directory.CreateDirectory(Paths.Data);
        var until = DateTime.UtcNow + wait;
        while (true)
        {
            var f = new FileStream(Path.Combine(Paths.Data, "instance.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                f.Lock(0, 1);
                return f;
            }
            catch (IOException)
            {
                f.Dispose();
                if (DateTime.UtcNow > until) return null;
                Thread.Sleep(200);
            }
        }
    }
}
