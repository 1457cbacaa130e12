/*
 * Reads the windows currently on screen from CoreGraphics, turns each window's CoreFoundation
 * dictionary into an OknoSystemu, keeps those that overlap a given rectangle and do not belong to
 * system processes or system layers, and builds a JSON answer from them. Systemu makes the native
 * calls and returns windows in the order the system list gives them. Wybierz filters and numbers
 * that list, and Odpowiedz serializes the result. Wybierz and Odpowiedz work on plain data, so
 * they run without any native calls. The CFString keys are created once, on first use, and every
 * later call reuses them.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace Welnerex.PPTBridge.Mac.Okna;

/// <summary>Jedno okno ekranowe — tak, jak je widzi system, z warstwą i krawędziami.</summary>
internal readonly record struct OknoSystemu(
    int Pid,
    string Wlasciciel,
    int Warstwa,
    Prostokat Granice,
    string Tytul,
    double Alpha);

/// <summary>Okna innych programów, które stoją na salce.</summary>
internal static class OknaNaMonitorze
{
    private const string CoreGraphics =
        "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundation =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// Systemu combines these two flags with a bitwise or, so the option mask passed is 1 | 16 =
    /// 17.
    /// </summary>
    private const uint OnScreenOnly = 1 << 0;
    private const uint ExcludeDesktopElements = 1 << 4; // ikony, nie okna apek
    /// <summary>
    /// These type codes tell CFNumberGetValue what to write. SInt64 matches the long out parameter
    /// and Double matches the double one, so each call writes exactly eight bytes.
    /// </summary>
    private const int CFNumberSInt64Type = 4;
    private const int CFNumberDoubleType = 13;
    private const uint Utf8 = 0x08000100; // kCFStringEncodingUTF8

    [DllImport(CoreGraphics)]
    private static extern nint CGWindowListCopyWindowInfo(uint opcje, uint wzgledemOkna);

    /// <summary>
    /// Returns false when the dictionary does not describe a rectangle. Systemu then skips that
    /// window.
    /// </summary>
    [DllImport(CoreGraphics)]
    [return: MarshalAs(UnmanagedType.U1)] // C bool ma jeden bajt
    private static extern bool CGRectMakeWithDictionaryRepresentation(nint slownik, out CGRect rect);

    [DllImport(CoreFoundation)] private static extern nint CFArrayGetCount(nint tablica);
    [DllImport(CoreFoundation)] private static extern nint CFArrayGetValueAtIndex(nint tablica, nint i);
    [DllImport(CoreFoundation)] private static extern nint CFDictionaryGetValue(nint slownik, nint klucz);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFNumberGetValue(nint liczba, int typ, out long wartosc);

    /// <summary>
    /// The same native function is bound a second time under another managed name, so that its out
    /// parameter can be a double instead of a long.
    /// </summary>
    [DllImport(CoreFoundation, EntryPoint = "CFNumberGetValue")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFNumberGetDouble(nint liczba, int typ, out double wartosc);

    [DllImport(CoreFoundation)] private static extern nint CFStringGetLength(nint s);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFStringGetCString(nint s, byte[] bufor, nint rozmiar, uint kodowanie);

    [DllImport(CoreFoundation)]
    private static extern nint CFStringCreateWithCString(
        nint alloc, [MarshalAs(UnmanagedType.LPUTF8Str)] string s, uint kodowanie);

    /// <summary>
    /// Only the array from CGWindowListCopyWindowInfo is released here. Dictionaries, numbers and
    /// strings obtained through Get calls belong to that array and are not released separately.
    /// </summary>
    [DllImport(CoreFoundation)] private static extern void CFRelease(nint cf);

    /// <summary>Klucze alokowane <b>raz</b>, nie raz na okno.</summary>
    private static readonly Lazy<Dictionary<string, nint>> Klucze = new(() =>
        new[] { "kCGWindowOwnerPID", "kCGWindowOwnerName", "kCGWindowLayer", "kCGWindowBounds",
            "kCGWindowName", "kCGWindowAlpha" }
        .ToDictionary(k => k, k => CFStringCreateWithCString(nint.Zero, k, Utf8)));

    /// <summary>Procesy systemowe, których okna nie liczą się jako przeszkoda na sali.</summary>
    private static readonly HashSet<string> Systemowe = new(StringComparer.Ordinal)
    {
        "Window Server", "Dock", "Control Center", "SystemUIServer", "Notification Center",
        "NotificationCenter", "Spotlight", "TextInputMenuAgent", "WindowManager"
    };

    /// <summary>Czy warstwa okna jest systemowa.</summary>
    private static bool WarstwaSystemu(int warstwa) => warstwa is >= 20 and <= 25;

    /// <summary>Czy dwa prostokąty zachodzą na siebie.</summary>
    /// <remarks>Stykanie krawędziami się nie liczy.</remarks>
    public static bool Zachodzi(Prostokat a, Prostokat b) =>
        a.X < b.X + b.W && b.X < a.X + a.W && a.Y < b.Y + b.H && b.Y < a.Y + a.H;

    /// <summary>Wybiera widoczne okna innych programów, które zachodzą na salę, z kolejnością od wierzchu.</summary>
    public static IReadOnlyList<(int ZOrder, OknoSystemu Okno)> Wybierz(
        IEnumerable<OknoSystemu> odWierzchu, Prostokat sala) =>
        odWierzchu.Where(o => o.Alpha > 0 && o.Granice.W > 0 && o.Granice.H > 0
                              && !Systemowe.Contains(o.Wlasciciel)
                              && !WarstwaSystemu(o.Warstwa)
                              && Zachodzi(o.Granice, sala))
            .Select((o, i) => (i, o)).ToList();

    /// <summary>Odpowiedź z listą okien na sali.</summary>
    public static JsonObject Odpowiedz(IReadOnlyList<(int ZOrder, OknoSystemu Okno)> okna) => new()
    {
        ["windows"] = new JsonArray(okna.Select(t => (JsonNode?)new JsonObject
        {
            // The index is counted after filtering, so 0 is the topmost window that was kept, not
            // its position in the full system list.
            ["zOrder"] = t.ZOrder,
            ["pid"] = t.Okno.Pid,
            ["processName"] = t.Okno.Wlasciciel,
            ["className"] = null,                 // nie używane w macOS
            ["title"] = t.Okno.Tytul,
            ["bounds"] = new JsonObject
            {
                ["x"] = Math.Round(t.Okno.Granice.X),
                ["y"] = Math.Round(t.Okno.Granice.Y),
                ["width"] = Math.Round(t.Okno.Granice.W),
                ["height"] = Math.Round(t.Okno.Granice.H)
            },
            ["topmost"] = t.Okno.Warstwa > 0  // >0 = ponad normalnym
        }).ToArray())
    };

    /// <summary>Wszystkie widoczne okna z geometrią — tak, jak je widzi macOS.</summary>
    public static unsafe List<OknoSystemu> Systemu()
    {
        var wynik = new List<OknoSystemu>();
        // The array comes from a Copy function, so this code owns it and must release it. The
        // finally block below does that even if parsing throws.
        nint lista = CGWindowListCopyWindowInfo(OnScreenOnly | ExcludeDesktopElements, 0);
        if (lista == nint.Zero) return wynik;
        try
        {
            // The first access creates the six CFStrings. They are never released and stay alive
            // for the rest of the process.
            var klucze = Klucze.Value;

            nint n = CFArrayGetCount(lista);
            for (nint i = 0; i < n; i++)
            {
                nint slownik = CFArrayGetValueAtIndex(lista, i);

                nint geo = CFDictionaryGetValue(slownik, klucze["kCGWindowBounds"]);
                // Only a missing or unreadable bounds entry drops a window. Other missing fields
                // fall back to the defaults of Liczba, Tekst and Krycie.
                if (geo == nint.Zero || !CGRectMakeWithDictionaryRepresentation(geo, out var r)) continue;

                wynik.Add(new OknoSystemu(
                    Pid: (int)Liczba(slownik, klucze["kCGWindowOwnerPID"]),
                    Wlasciciel: Tekst(CFDictionaryGetValue(slownik, klucze["kCGWindowOwnerName"])),
                    Warstwa: (int)Liczba(slownik, klucze["kCGWindowLayer"]),
                    Granice: new Prostokat(r.X, r.Y, r.W, r.H),
                    Tytul: Tekst(CFDictionaryGetValue(slownik, klucze["kCGWindowName"])),
                    Alpha: Krycie(slownik, klucze["kCGWindowAlpha"])));
            }
        }
        finally
        {
            CFRelease(lista);
        }
        return wynik;
    }

    /// <summary>
    /// Returns 0 when the key is absent or the number cannot be read, so a window without a PID or
    /// layer gets 0 for it.
    /// </summary>
    private static long Liczba(nint slownik, nint klucz)
    {
        nint n = CFDictionaryGetValue(slownik, klucz);
        return n != nint.Zero && CFNumberGetValue(n, CFNumberSInt64Type, out long v) ? v : 0;
    }

    /// <summary>
    /// A missing alpha defaults to 1.0, which treats the window as opaque. Wybierz therefore keeps
    /// it, because Alpha &gt; 0.
    /// </summary>
    private static double Krycie(nint slownik, nint klucz)
    {
        nint n = CFDictionaryGetValue(slownik, klucz);
        return n != nint.Zero && CFNumberGetDouble(n, CFNumberDoubleType, out double v) ? v : 1.0;
    }

    /// <summary>
    /// CFStringGetLength counts UTF-16 units, and each unit needs at most 4 UTF-8 bytes, so 4 bytes
    /// per unit plus one for the terminator is enough. A 10-unit title gets a 41-byte buffer.
    /// </summary>
    private static string Tekst(nint s)
    {
        if (s == nint.Zero) return string.Empty;
        // UTF-8 ma do 4 bajtów na znak
        var bufor = new byte[CFStringGetLength(s) * 4 + 1];
        // Decoding stops at the first zero byte, the C terminator. If no zero byte is found, the
        // whole buffer is decoded.
        return CFStringGetCString(s, bufor, bufor.Length, Utf8)
            ? Encoding.UTF8.GetString(bufor, 0, Array.IndexOf(bufor, (byte)0) is var z && z >= 0 ? z : bufor.Length)
            : string.Empty;
    }

    /// <summary>
    /// Four sequential doubles match the CoreGraphics CGRect layout on 64-bit macOS, where CGFloat
    /// is a double.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CGRect
    {
        public double X, Y, W, H;
    }
}
