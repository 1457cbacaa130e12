using Welnerex.PPTBridge.Interop;

namespace Welnerex.PPTBridge.Displays;

/// <summary>
/// Odsunięcie okna pokazu poza wszystkie monitory i rozpoznanie, kiedy ma wrócić na ekran.
/// </summary>
internal static class PozaEkranami
{
    /// <summary>Przerwa między prostokątem a najbliższym monitorem, żeby się z nim nie stykał.</summary>
    private const int Odstep = 100;

    /// <summary>
    /// Prostokąt wielkości monitora głównego na lewo od wszystkich monitorów, na wysokości
    /// głównego; nie przecina ani nie dotyka żadnego.
    /// </summary>
    public static Win32.RECT Prostokat(IReadOnlyList<(Win32.RECT Bounds, bool IsPrimary)> monitory)
    {
        var glowny = monitory.FirstOrDefault(m => m.IsPrimary).Bounds;
        var lewa = monitory.Count == 0 ? 0 : monitory.Min(m => m.Bounds.left);
        var prawa = lewa - Odstep;
        return new Win32.RECT
        {
            left = prawa - glowny.Width,
            top = glowny.top,
            right = prawa,
            bottom = glowny.top + glowny.Height,
        };
    }

    /// <summary>Czy prostokąt zachodzi na któryś monitor; stykanie krawędziami się nie liczy.</summary>
    public static bool PrzecinaMonitor(Win32.RECT r, IEnumerable<Win32.RECT> monitory) =>
        monitory.Any(b => r.left < b.right && r.right > b.left && r.top < b.bottom && r.bottom > b.top);

    /// <summary>Przy dokładnie jednym monitorze pokaz odsunięty poza ekrany wraca na ten monitor.</summary>
    public static bool PrzywrocicNaJedynyEkran(int liczbaMonitorow, bool pozaEkranami) =>
        liczbaMonitorow == 1 && pozaEkranami;
}
