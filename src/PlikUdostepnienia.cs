namespace ObdeTro.Mobile;

/// <summary>
/// Metadane udostępnionego pliku: ścieżka, nazwa, typ i rozmiar w bajtach.
/// </summary>
public sealed record PlikUdostepnienia(string Plik, string Nazwa, string Typ, long Rozmiar);
