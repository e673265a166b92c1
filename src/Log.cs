/*
 * Appends timestamped lines to app.log or core.log under one lock. Every failure is swallowed, so
 * a call to Write or Core never throws.
 */
namespace DalreLix;

/// <summary>The app's log (app.log) and the engines' output (core.log) in Paths.Logs.</summary>
internal static class Log
{
    private static readonly object Gate = new();

    public static void Write(string text) => Append("app.log", text);

    public static void Core(string line) => Append("core.log", line);

    private static void Append(string file, string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Paths.Logs);
                // The timestamp is local time with milliseconds.
                File.AppendAllText(Path.Combine(Paths.Logs, file),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
            }
        }
        catch { }
    }
}
