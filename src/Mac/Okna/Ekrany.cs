using System.Runtime.InteropServices;

namespace Welnerex.PPTBridge.Mac.Okna;

/// <summary>Monitory i odpowiedź na pytanie „gdzie jest ekran, na którym ma iść pokaz".</summary>
internal static class Ekrany
{
    private const string CoreGraphics =
        "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

    [DllImport(CoreGraphics)] private static extern uint CGMainDisplayID();
    [DllImport(CoreGraphics)] private static extern int CGGetActiveDisplayList(
        uint max, [Out] uint[] ids, out uint ile);
    [DllImport(CoreGraphics)] private static extern CGRect CGDisplayBounds(uint id);
    /// <summary>
    /// Do czego lustrzany jest ekran. <b>0, gdy nie jest lustrzanym</b>.
    /// </summary>
    [DllImport(CoreGraphics)] private static extern uint CGDisplayMirrorsDisplay(uint id);

    /// <summary>Wszystkie monitory systemu — w tym te uśpione, na których nie namalujesz okna.</summary>
    [DllImport(CoreGraphics)] private static extern int CGGetOnlineDisplayList(
        uint max, [Out] uint[] ids, out uint ile);

    /// <summary>ID ekranu głównego.</summary>
    public static uint Glowny() => CGMainDisplayID();

    /// <summary>
    /// Ekrany z <b>własnym</b> obrazem — lustra odjęte.
    /// </summary>
    /// <remarks>
    /// Przyjmuje <i>dane</i>, a nie wywołuje systemu, żeby dało się to sprawdzić bez monitorów.
    /// </remarks>
    public static int ZWlasnymObrazem(
        IEnumerable<uint> aktywne, Func<uint, uint> lustroCzego) =>
        aktywne.Count(id => lustroCzego(id) == 0);

    /// <summary>
    /// Czy jest dokładnie jeden ekran z własnym obrazem.
    /// </summary>
    public static bool JedenEkran(int zWlasnymObrazem) => zWlasnymObrazem == 1;

    /// <summary><inheritdoc cref="JedenEkran(int)"/> Na bieżącym systemie.</summary>
    public static bool JedenEkran() => JedenEkran(ZWlasnymObrazem(Aktywne(), CGDisplayMirrorsDisplay));

    /// <summary>Jeden wiersz do dziennika o monitorach i lustrach.</summary>
    public static string OpisDoDziennika()
    {
        // The online list also holds sleeping displays, so a mirror among them still counts. At
        // most 16 ids are read, and a failed call gives an empty list, so lustro comes out "nie".
        var ids = new uint[16];
        var online = CGGetOnlineDisplayList((uint)ids.Length, ids, out var ilu) == 0
            ? ids.Take((int)ilu) : Enumerable.Empty<uint>();
        var aktywne = Aktywne();
        return Opis(
            aktywne.Count,
            ZWlasnymObrazem(aktywne, CGDisplayMirrorsDisplay),
            online.Any(id => CGDisplayMirrorsDisplay(id) != 0),
            Glowny());
    }

    /// <summary>Tekst — osobna funkcja, żeby dało się go sprawdzić bez czekania na monitor.</summary>
    public static string Opis(int aktywne, int rysowalne, bool lustro, uint glowny) =>
        $"aktywne={aktywne} rysowalne={rysowalne} lustro={(lustro ? "tak" : "nie")} główny={glowny}";

    /// <summary>Aktywne monitory — <i>nie</i> wszystkie (bez uśpionych).</summary>
    public static IReadOnlyList<uint> Aktywne()
    {
        // A nonzero result code gives an empty list. JedenEkran then answers false, and Granice
        // returns null for every id.
        var ids = new uint[16];
        return CGGetActiveDisplayList((uint)ids.Length, ids, out var ilu) != 0
            ? []
            : ids.Take((int)ilu).ToList();
    }

    /// <summary>Granice monitora w punktach macOS — albo <c>null</c>, gdy nie jest aktywny.</summary>
    public static Prostokat? Granice(uint id)
    {
        // Bounds are read only for ids in the active list, so a sleeping or unknown display gets
        // null, not a rectangle.
        if (!Aktywne().Contains(id)) return null;
        var r = CGDisplayBounds(id);
        return new Prostokat(r.X, r.Y, r.W, r.H);
    }

    /// <summary>
    /// Pierwszy aktywny monitor inny niż główny.
    /// </summary>
    public static uint? NieGlowny() =>
        Aktywne().Where(i => i != Glowny()).Cast<uint?>().FirstOrDefault();

    /// <summary>Dowolny monitor inny niż <paramref name="sala"/> — najpierw główny.</summary>
    public static uint? Inny(uint sala) =>
        Glowny() != sala ? Glowny() : Aktywne().Where(i => i != sala).Cast<uint?>().FirstOrDefault();

    /// <summary>Sala, jeśli środek okna leży poza nią; inaczej <c>null</c>.</summary>
    public static Prostokat? CelPokazu(Prostokat okno, Prostokat? sala)
    {
        if (sala is not { } s) return null;
        // The centre is the window origin plus half its size. For X=100 and W=200 it is X=200.
        var środek = new
        {
            X = okno.X + okno.W / 2,
            Y = okno.Y + okno.H / 2
        };
        // Zawiera is half-open, so a centre exactly on the right or bottom edge counts as outside.
        // For a hall at X=1440, W=1920, x=1440 is inside and x=3360 is outside.
        return Zawiera(s, środek.X, środek.Y) ? null : s;
    }

    /// <summary>Czy punkt leży w monitorze.</summary>
    public static bool Zawiera(Prostokat ekran, double x, double y) =>
        x >= ekran.X && x < ekran.X + ekran.W &&
        y >= ekran.Y && y < ekran.Y + ekran.H;
    /// <summary>
    /// The field order must match CGRect: origin x, y, then size width, height, as four doubles.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CGRect
    {
        public double X, Y, W, H;
    }
}
