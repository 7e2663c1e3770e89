namespace WeldeZo;

/// <summary>Options that hold for both panels while the program runs.</summary>
internal static class AppOptions
{
    /// <summary>Lists hidden and system entries too; off at start.</summary>
    public static bool ShowHidden { get; set; }
}
