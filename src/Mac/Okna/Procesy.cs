using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Welnerex.PPTBridge.Mac.Okna;

/// <summary>Procesy systemu — odnajdywanie po ścieżce pliku wykonywalnego.</summary>
internal static class Procesy
{
    // Końcówki ścieżek aplikacji, z którymi rozmawiamy.
    public const string PowerPoint = "/Microsoft PowerPoint.app/Contents/MacOS/Microsoft PowerPoint";
    public const string Keynote = "/Keynote.app/Contents/MacOS/Keynote";

    [DllImport("libproc", EntryPoint = "proc_pidpath")] private static extern int ProcPidPath(int pid, byte[] bufor, uint rozmiar);

    /// <summary>Ścieżka pliku wykonywalnego procesu <paramref name="pid"/> — albo <c>null</c>, gdy go nie ma.</summary>
    public static string? Sciezka(int pid)
    {
        var bufor = new byte[4096]; // PROC_PIDPATHINFO_MAXSIZE w libproc
        int n = ProcPidPath(pid, bufor, (uint)bufor.Length);
        // n is the number of bytes written. Zero or less means there is no such process or the
        // path could not be read.
        return n <= 0 ? null : Encoding.UTF8.GetString(bufor, 0, n);
    }

    /// <summary>Żywy proces, którego wykonywalny plik kończy się daną ścieżką (albo <c>null</c>).</summary>
    public static int? Znajdz(string koncowka)
    {
        // nazwa procesu bywa ucięta do 15 znaków
        string nazwa = Path.GetFileName(koncowka);
        // GetProcessesByName is given the possibly shortened name. "Microsoft PowerPoint" becomes
        // "Microsoft Power". The full path check below then rejects any other program sharing that
        // prefix.
        if (nazwa.Length > 15) nazwa = nazwa[..15];

        // Every Process is disposed, including the one whose id is returned. The first path match
        // wins.
        foreach (var p in Process.GetProcessesByName(nazwa))
            using (p)
            {
                string? sciezka = Sciezka(p.Id);
                if (sciezka is not null && sciezka.EndsWith(koncowka, StringComparison.Ordinal)) return p.Id;
            }
        return null;
    }

    /// <summary>Czy proces jeszcze działa.</summary>
    public static bool Zyje(int pid)
    {
        // GetProcessById throws ArgumentException for an unknown pid. HasExited can throw
        // InvalidOperationException. Both cases count as not alive.
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
}
