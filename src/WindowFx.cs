using System.Drawing;
using System.Runtime.InteropServices;

namespace DalreLix;

/// <summary>
/// The Windows 11 material: Mica (the desktop tint) or Acrylic (a frosted glass) on a window.
/// Pure DWM — no extra runtime — and on anything older than Windows 11 the window is just opaque.
/// </summary>
internal static class WindowFx
{
    public const string Mica = "mica";
    public const string Acrylic = "acrylic";
    public const string Off = "off";

    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    const int DWMWA_CAPTION_COLOR = 35;
    const int DWMWA_TEXT_COLOR = 36;
    const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    const int DWMWA_COLOR_DEFAULT = unchecked((int)0xFFFFFFFF);
    const int DWMSBT_NONE = 1, DWMSBT_MAINWINDOW = 2, DWMSBT_TRANSIENTWINDOW = 3;

    /// <summary>
    /// Major is 10 on Windows 11 as well, so the build number is what gates the backdrop attribute.
    /// </summary>
    public static bool Supported => Environment.OSVersion.Version.Major >= 10 && Environment.OSVersion.Version.Build >= 22621;

    /// <summary>
    /// Any other value, including null, becomes Mica.
    /// </summary>
    public static string Normalize(string? mode) => mode == Acrylic || mode == Off ? mode! : Mica;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    [DllImport("dwmapi.dll")]
    static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref Margins margins);

    /// <summary>
    /// The material for a window: dark title bar, readable text, then the backdrop (or a flat
    /// tint when it is off or cannot be set). Returns whether the material is on.
    /// </summary>
    public static bool Apply(nint hwnd, string mode)
    {
        mode = Normalize(mode);
        var on = Supported && mode != Off;
        try
        {
            int dark = 1;
            // Return codes are ignored: a system that lacks the attribute simply leaves the
            // default.
            _ = DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
            // COLORREF 0xFFFFFF is white.
            int text = 0xFFFFFF;
            _ = DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref text, 4);
            if (on)
            {
                // Resets the caption to the system default, which undoes a flat tint left by an
                // earlier call.
                int caption = DWMWA_COLOR_DEFAULT;
                _ = DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref caption, 4);
                int type = mode == Acrylic ? DWMSBT_TRANSIENTWINDOW : DWMSBT_MAINWINDOW;
                // A nonzero HRESULT means the backdrop was refused, so the flat tint below is used
                // instead.
                if (DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref type, 4) != 0)
                {
                    on = false;
                }
                else
                {
                    // All -1 margins extend the frame over the whole client area, so the backdrop
                    // fills the window.
                    var m = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
                    _ = DwmExtendFrameIntoClientArea(hwnd, ref m);
                }
            }
            if (!on)
            {
                // No material: switch the backdrop off where it exists and tint the caption flat.
                if (Supported)
                {
                    // Clears a backdrop and frame extension left by an earlier call with the
                    // material on.
                    int none = DWMSBT_NONE;
                    _ = DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref none, 4);
                    var z = default(Margins);
                    _ = DwmExtendFrameIntoClientArea(hwnd, ref z);
                }
                // COLORREF is 0x00BBGGRR: red 0x08, green 0x1A, blue 0x3D.
                int tint = 0x3D1A08;  // the app's deep navy as a COLORREF
                _ = DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref tint, 4);
            }
        }
        catch (Exception ex)
        {
            Log.Write("backdrop: " + ex.Message);
            on = false;
        }
        return on;
    }

    public static readonly Color Brand = Color.FromArgb(6, 15, 42);

    /// <summary>
    /// The field order must match the native MARGINS layout: left, right, top, bottom.
    /// </summary>
    struct Margins { public int Left, Right, Top, Bottom; }
}
