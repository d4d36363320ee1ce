namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>
/// How WebView2 draws its pages and menus. OBDETRO_MENU_RENDERER=software turns GPU drawing off,
/// for machines whose graphics driver leaves menus blank; anything else keeps the GPU.
/// </summary>
internal static class DesktopMenuConfiguration
{
    internal static (string Engine, string? Arguments) Renderer(string? value) =>
        string.Equals(value?.Trim(), "software", StringComparison.OrdinalIgnoreCase)
            ? ("software", "--disable-gpu")
            : ("gpu", null);
}
