namespace ObdeTro.Mobile;

/// Widoczność dolnego paska nawigacji: ukryty na stronach /Account/, poza zarządzaniem
/// kontem i odmową dostępu.
public static class PasekDolny
{
    public static bool Widoczny(string? url)
    {
        // A missing or unparsable address leaves the bar visible.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u))
        {
            return true;
        }
        var path = u.AbsolutePath;
        // Pages outside /Account/ keep the bar; inside it only Manage and AccessDenied keep it.
        if (!path.StartsWith("/Account/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return path.StartsWith("/Account/Manage", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/Account/AccessDenied", StringComparison.OrdinalIgnoreCase);
    }
}
