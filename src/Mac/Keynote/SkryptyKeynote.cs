/*
 * Builds AppleScript source text for Keynote, and each script is wrapped by Powiedz in a timeout
 * and a tell block. Documents are found by their quoted names, never by index. Results are plain
 * text that the callers parse: Stan gives "slide|playing", Otworz gives "count|width|height" and
 * Pominiete one flag per slide. Notatki joins the slides' notes with Separator, the ASCII record
 * separator character.
 */
using Welnerex.PPTBridge.Mac.Jxa;

namespace Welnerex.PPTBridge.Mac.Keynote;

/// <summary>
/// Skrypty Keynote. Dokumenty szuka się w nich po nazwach — indeksy zmieniają się w locie.
/// </summary>
internal static class SkryptyKeynote
{
    public const string Aplikacja = "Keynote";
    public const string Separator = "\u001E";

    private static string Cudz(string s) => SkryptyPpt.Cudz(s);

    /// <summary>
    /// Sets the AppleScript timeout for the Apple events inside, 30 s unless stated otherwise.
    /// </summary>
    private static string Powiedz(string tresc, int sekundy = 30)
        => $"with timeout of {sekundy} seconds\ntell application \"{Aplikacja}\"\n{tresc}\nend tell\nend timeout";

    public static string Wersja() => Powiedz("return version", 30);

    /// <summary>
    /// The 90 s script timeout is longer than the 60 s poll loop inside. A success returns
    /// "count|width|height" with width and height as integers.
    /// </summary>
    public static string Otworz(string sciezka, string nazwa) => Powiedz(
        $"open POSIX file {Cudz(sciezka)}\n" +
        // Keynote nie potwierdza, że dokument się otworzył — czekanie na niego do 60 s (240 × 0,25 s)
        $"repeat 240 times\n" +
        $"  if exists document {Cudz(nazwa)} then\n" +
        $"    set d to document {Cudz(nazwa)}\n" +
        $"    return \"\" & (count of slides of d) & \"|\" & ((width of d) as integer) & \"|\" & ((height of d) as integer)\n" +
        $"  end if\n" +
        $"  delay 0.25\n" +
        $"end repeat\n" +
        $"error \"Keynote nie otworzył dokumentu w 60 s\" number 10030",
        90);

    /// <summary>
    /// Each slide adds "1," if skipped or "0," if not, so three slides with only the second skipped
    /// give "0,1,0,", with a trailing comma.
    /// </summary>
    public static string Pominiete(string nazwa) => Powiedz(
        $"set r to \"\"\n" +
        $"set d to document {Cudz(nazwa)}\n" +
        $"repeat with i from 1 to count of slides of d\n" +
        $"  if skipped of slide i of d then\n" +
        $"    set r to r & \"1,\"\n" +
        $"  else\n" +
        $"    set r to r & \"0,\"\n" +
        $"  end if\n" +
        $"end repeat\n" +
        $"return r");

    /// <summary>
    /// Returns "ok" even when the document is not open, and unsaved changes are discarded.
    /// </summary>
    public static string Zamknij(string nazwa) => Powiedz(
        $"if exists document {Cudz(nazwa)} then close document {Cudz(nazwa)} saving no\nreturn \"ok\"", 60);

    /// <summary>
    /// A slide number below 1 is raised to 1.
    /// </summary>
    public static string Start(string nazwa, int odSlajdu) =>
        Powiedz($"start document {Cudz(nazwa)} from slide {Math.Max(1, odSlajdu)} of document {Cudz(nazwa)}\nreturn \"ok\"", 60);

    /// <summary>
    /// Stops only while playing, and the try block swallows errors from stop, so the script returns
    /// "ok" either way.
    /// </summary>
    public static string Stop(string nazwa) => Powiedz(
        $"if playing then\n  try\n    stop document {Cudz(nazwa)}\n  end try\nend if\nreturn \"ok\"");

    /// <summary>
    /// Returns "true" or "false" as text.
    /// </summary>
    public static string Gra() => Powiedz("return playing as text");

    public static string UstawSlajd(string nazwa, int slajd) => Powiedz(
        $"set current slide of document {Cudz(nazwa)} to slide {slajd} of document {Cudz(nazwa)}\nreturn \"ok\"", 30);

    public static string Stan(string nazwa) => Powiedz(
        $"return \"\" & (slide number of current slide of document {Cudz(nazwa)}) & \"|\" & playing", 30);

    public static string ZapiszPdf(string nazwa, string sciezkaPdf) => Powiedz(
        // duży dokument eksportuje się długo — stąd limit 300 s
        $"export document {Cudz(nazwa)} to POSIX file {Cudz(sciezkaPdf)} as PDF\nreturn \"ok\"", 300);

    public static string Notatki(string nazwa) => Powiedz(
        $"set r to {{}}\n" +
        $"set d to document {Cudz(nazwa)}\n" +
        $"repeat with i from 1 to count of slides of d\n" +
        $"  set end of r to presenter notes of slide i of d\n" +
        $"end repeat\n" +
        $"set AppleScript's text item delimiters to \"{Separator}\"\n" +
        $"return r as text", 120);
}
