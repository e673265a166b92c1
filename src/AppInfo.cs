/*
 * Reads resources embedded in the assembly by name and turns them into the icon, logo or text the
 * app shows; every loader goes through Resource, which throws FileNotFoundException for an unknown
 * name.
 */
using System.Drawing;

namespace DalreLix;

/// <summary>The app's version and its embedded resources.</summary>
internal static class AppInfo
{
    public static readonly string Version = typeof(AppInfo).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    /// <summary>The window and tray icon: connected or not.</summary>
    public static Icon LoadIcon(bool on)
    {
        using var s = Resource(on ? "on.ico" : "off.ico");
        return new Icon(s);
    }

    /// <summary>The splash logo.</summary>
    public static Bitmap LoadBitmap()
    {
        using var s = Resource("logo.png");
        // The new Bitmap is a copy, so it outlives the stream that the using closes on return.
        return new Bitmap(Image.FromStream(s));
    }

    public static string ResourceText(string name)
    {
        using var r = new StreamReader(Resource(name));
        return r.ReadToEnd();
    }

    private static Stream Resource(string name) =>
        typeof(AppInfo).Assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException(name);
}
