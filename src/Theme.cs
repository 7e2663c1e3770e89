using System.Drawing;

namespace WeldeZo;

/// <summary>The colours and fonts of every window.</summary>
internal static class Theme
{
    public static readonly Color Plane = Color.FromArgb(243, 243, 243);
    public static readonly Color Accent = Color.FromArgb(0, 103, 192);
    public static readonly Color Ink = Color.FromArgb(32, 32, 32);
    public static readonly Color Muted = Color.FromArgb(96, 96, 96);
    public static readonly Color ButtonFace = Color.FromArgb(253, 253, 253);
    public static readonly Color ButtonEdge = Color.FromArgb(204, 204, 204);
    public static readonly Color Surface = Color.White;
    public static readonly Color SurfaceAlt = Color.FromArgb(235, 235, 235);
    public static readonly Color SurfaceDim = Color.FromArgb(110, 110, 110);
    public static readonly Color SurfaceText = Color.FromArgb(32, 32, 32);
    /// <summary>Text of the marked rows, off and on the cursor.</summary>
    public static readonly Color Marked = Color.FromArgb(196, 43, 28);
    public static readonly Color MarkedOnCursor = Color.FromArgb(255, 214, 0);
    /// <summary>The status line when it tells of an error.</summary>
    public static readonly Color Error = Color.FromArgb(196, 43, 28);

    public static readonly Font UiFont = new("Segoe UI", 9F);
    public static readonly Font UiBold = new(UiFont, FontStyle.Bold);
    public static readonly Font SmallFont = new("Segoe UI", 8F);
    /// <summary>The viewer's text.</summary>
    public static readonly Font FixedFont = new(FontFamily.GenericMonospace, 10F);
}
