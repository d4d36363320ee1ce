namespace ObdeTro.Mobile.Services;

/// <summary>
/// Rodzaje pozycji menu kontekstowego, jak w menu WebView2.
/// </summary>
internal enum DesktopMenuKind
{
    Command,
    CheckBox,
    Radio,
    Separator,
    Submenu
}
