namespace ObdeTro.Mobile;

/// <summary>Pamięć widżetu: dane, czas pobrania oraz tryb niezalogowania/wczytywania.</summary>
public sealed record PamiecWidzetow(DaneWidzetow Dane, DateTimeOffset? Pobrano, bool Niezalogowany = false, bool Wczytywanie = false);
