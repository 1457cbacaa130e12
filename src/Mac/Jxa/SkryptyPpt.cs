namespace Welnerex.PPTBridge.Mac.Jxa;

/// <summary>
/// Źródła AppleScripta wysyłane do PowerPointa.
///
/// Każdy skrypt opakowany jest w <c>with timeout of N seconds … end timeout</c>: bez tego AE
/// czeka na odpowiedź domyślnie 2 min i po cichu pauzuje skrypt na czas modalnego dialogu.
/// To dodatkowa obrona – główną jest limit czasu oczekiwania po stronie demona.
/// </summary>
internal static class SkryptyPpt
{
    /// <summary>Aplikacja adresowana po nazwie – jak w AppleScripcie <c>tell application "Microsoft PowerPoint"</c>.</summary>
    public const string Aplikacja = "Microsoft PowerPoint";

    /// <summary>
    /// Backslashes are escaped before quotes; the other order would double the backslashes added
    /// for quotes. Example: a"b\c becomes "a\"b\\c".
    /// </summary>
    public static string Cudz(string s) => '"' + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + '"';

    /// <summary>
    /// The default of 30 s applies unless a script passes its own limit.
    /// </summary>
    private static string Powiedz(string tresc, int sekundy = 30) =>
        $"with timeout of {sekundy} seconds\ntell application \"{Aplikacja}\"\n{tresc}\nend tell\nend timeout";

    /// <summary>
    /// Without a show window this raises error 10024 instead of failing later on a missing value.
    /// </summary>
    private static string OknoPokazu(string nazwa) =>
        $"set w to slide show window of presentation {Cudz(nazwa)}\n" +
        "if w is missing value then error \"brak pokazu\" number 10024\n" +
        "set v to slide show view of w\n";

    public static string Wersja() => Powiedz("return version");

    /// <summary>Otwiera plik bez okna dokumentu; nazwa po otwarciu = nazwa pliku.</summary>
    public static string Otworz(string sciezka) => Powiedz(
        $"open POSIX file {Cudz(sciezka)}\n" +
        "set p to active presentation\n" +
        "return (name of p) & \"|\" & (count of slides of p)", 120);

    public static string LiczbaPrezentacji() => Powiedz("return count of presentations", 10);

    public static string ZamknijProgram() => Powiedz("quit", 15);

    /// <summary>
    /// Closes only the first presentation with that name, without saving. Returns "brak" when none
    /// matches.
    /// </summary>
    public static string Zamknij(string nazwa) => Powiedz(
        "repeat with i from 1 to count of presentations\n" +
        $"  if name of presentation i is {Cudz(nazwa)} then\n" +
        "    close presentation i saving no\n" +
        "    return \"ok\"\n" +
        "  end if\n" +
        "end repeat\n" +
        "return \"brak\"", 60);

    /// <summary>Start prezentera od slajdu (show with presenter = true).</summary>
    public static string Start(string nazwa, int odSlajdu, bool prezenter = true) => Powiedz(
        $"set p to presentation {Cudz(nazwa)}\n" +
        "set s to slide show settings of p\n" +
        "set show type of s to slide show type speaker\n" +
        $"set show with presenter of s to {(prezenter ? "true" : "false")}\n" +
        (odSlajdu > 1
            ? "set range type of s to slide show range\n" +
              $"set starting slide of s to {odSlajdu}\n" +
              "set ending slide of s to (count of slides of p)\n"
            : "set range type of s to slide show range show all\n") +
        "run slide show s\n" +
        "return \"ok\"", 60);

    /// <summary>
    /// The reply is "left|top|width|height" as integers.
    /// </summary>
    public static string ProstokatPokazu(string nazwa) => Powiedz(
        OknoPokazu(nazwa) +
        "return \"\" & ((left position of w) as integer) & \"|\" & ((top of w) as integer) & \"|\" & " +
        "((width of w) as integer) & \"|\" & ((height of w) as integer)");

    public static string Nastepny(string nazwa) => Powiedz(OknoPokazu(nazwa) + "go to next slide v\nreturn \"ok\"");

    public static string Poprzedni(string nazwa) => Powiedz(OknoPokazu(nazwa) + "go to previous slide v\nreturn \"ok\"");

    /// <summary>Numer slajdu + stan pokazu.</summary>
    public static string Stan(string nazwa) => Powiedz(
        OknoPokazu(nazwa) +
        "return \"\" & (slide index of slide of v) & \"|\" & (slide state of v as text)");

    /// <summary>Czerń: stan <c>slide show state black screen</c>; cofnięcie przez running.</summary>
    public static string Czern(string nazwa, bool wlacz) => Powiedz(
        OknoPokazu(nazwa) +
        $"set slide state of v to {(wlacz ? "slide show state black screen" : "slide show state running")}\nreturn \"ok\"");

    public static string Zakoncz(string nazwa) => Powiedz(OknoPokazu(nazwa) + "exit slide show v\nreturn \"ok\"");

    /// <summary>Eksport PDF wskazanej prezentacji.</summary>
    public static string ZapiszPdf(string nazwa, string sciezkaPdf) => Powiedz(
        $"save presentation {Cudz(nazwa)} in POSIX file {Cudz(sciezkaPdf)} as save as PDF\nreturn \"ok\"",
        sekundy: 300);

    /// <summary>Sterowanie filmem ze slajdu: odczyt stanu + opcjonalna komenda.</summary>
    public static string Film(string nazwa, string ksztalt, string? polecenie) => Powiedz(
        OknoPokazu(nazwa) +
        $"set g to get player from v for shape {Cudz(ksztalt)} of slide of v\n" +
        (polecenie is null ? "" : polecenie + " player g") + "\n" +
        "return (player state of g as text) & \"|\" & (current position of g)",
        sekundy: 30);

    /// <summary>Nazwy prezentacji z otwartym oknem pokazu, po jednej w linii.</summary>
    public static string ZywePokazy() => Powiedz(
        "set r to \"\"\n" +
        "repeat with i from 1 to count of slide show windows\n" +
        "  set r to r & (name of presentation of slide show window i) & linefeed\n" +
        "end repeat\n" +
        "return r");
}
