using System;
using System.Drawing;

namespace WeldeZo;

/// <summary>Scales a 96-dpi length to the screen's DPI. Mono's Windows Forms has no
/// Control.LogicalToDeviceUnits, so FilePanel, which calls it, gets its own here.</summary>
internal static class Dpi
{
    public static int Scale(int value)
    {
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(value * g.DpiX / 96F);
    }
}

internal sealed partial class FilePanel
{
    private new int LogicalToDeviceUnits(int value) => Dpi.Scale(value);
}
