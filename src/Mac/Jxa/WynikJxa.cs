namespace Welnerex.PPTBridge.Mac.Jxa;

/// <summary>
/// Wynik jednego skryptu: powodzenie, wynik, opis i numer błędu oraz czas wykonania w ms.
/// </summary>
internal sealed record WynikJxa(bool Ok, string? Wynik, string? Blad, int Numer, double Ms);
