namespace ObdeTro.Mobile;

/// <summary>
/// Holds whether the call is outgoing, whether it was ever active and when talking began; Koniec
/// reports the outcome.
/// </summary>
public sealed class StanPolaczenia
{
    /// Czy połączenie jest wychodzące.
    private bool _wychodzace;

    public StanPolaczenia(bool wychodzace)
    {
        _wychodzace = wychodzace;
    }

    /// Etap połączenia.
    public enum Stan { Bezczynny, Dzwoni, Rozmowa }

    /// Czy połączenie było aktywne i od kiedy trwa rozmowa.
    private bool _bylAktywny;
    private DateTimeOffset? _rozmowaOd;

    /// Wynik zakończonego połączenia: czy odebrane i czas rozmowy w sekundach.
    public sealed record Koniec(bool? Odebrane, int? CzasSekund);
}
