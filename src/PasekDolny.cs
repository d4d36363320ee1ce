namespace ObdeTro.Mobile;

/// <summary>
/// Widoczność dolnego paska aplikacji.
/// <para>Na stronach <c>/Account/</c> pasek jest widoczny tylko w zarządzaniu kontem i przy braku dostępu; na pozostałych adresach zawsze.</para>
/// </summary>
public static class PasekDolny
{
    /// <summary>Czy pasek ma być widoczny dla danego adresu.</summary>
    public static bool Widoczny(string? url)
    {
        // An empty or unparseable url keeps the bar visible.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u))
            return true;
        var path = u.AbsolutePath;
        if (!path.StartsWith("/Account/", StringComparison.OrdinalIgnoreCase))
            return true;
        // Prefix match: "/Account/Login" hides the bar, while "/Account/Manage/Email" and
        // "/account/accessdenied" show it.
        return path.StartsWith("/Account/Manage", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("/Account/AccessDenied", StringComparison.OrdinalIgnoreCase);
    }
}
