namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>
/// Trzyma referencje do przekazanych obiektów, aby nie zostały zebrane przez GC.
/// </summary>
internal static class PowiadomieniaWebViewBezSprzatania
{
    /// <summary>
    /// Nothing is ever removed, so every object added stays reachable for the life of the process.
    /// </summary>
    private static readonly List<object> Trzymane = new();

    public static void Trzymaj(object? obiekt)
    {
        if (obiekt is not null)
            Trzymane.Add(obiekt);
    }

    /// <summary>
    /// Lets a test confirm that held objects are still counted after forced collections.
    /// </summary>
    public static int Ile => Trzymane.Count;
}
