/*
 * Picks the windows shown on a given screen area and turns them into a JSON answer; process names
 * come from a caching lookup made by NazwyProcesow and passed into Odpowiedz.
 */
using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Interop;

namespace Welnerex.PPTBridge.Okna;

internal static class OknaNaMonitorze
{
    public static IReadOnlyList<OpisOkna> Wybierz(IEnumerable<OpisOkna> wszystkie, Win32.RECT bounds)
    {
        var wynik = new List<OpisOkna>();
        foreach (var okno in wszystkie)
        {
            // Minimized and hidden windows are skipped; the rest keep their input order if they
            // overlap the bounds at all.
            if (!okno.Visible || okno.Iconic) continue;
            if (okno.Left < bounds.right && okno.Right > bounds.left
             && okno.Top < bounds.bottom && okno.Bottom > bounds.top)
                wynik.Add(okno);
        }
        return wynik;
    }

    public static JsonObject Odpowiedz(IReadOnlyList<OpisOkna> okna, Func<uint, string> nazwaProcesu)
    {
        var tablica = new JsonArray();
        for (var poz = 0; poz < okna.Count; poz++)
        {
            var o = okna[poz];
            // zOrder is the position in the list passed in, not in the full window stack; width is
            // Right minus Left, so 10 and 110 give 100.
            tablica.Add(new JsonObject
            {
                ["zOrder"] = poz,
                ["pid"] = o.Pid,
                ["processName"] = nazwaProcesu(o.Pid),
                ["className"] = o.ClassName,
                ["title"] = o.Title,
                ["bounds"] = new JsonObject
                {
                    ["x"] = o.Left,
                    ["y"] = o.Top,
                    ["width"] = o.Right - o.Left,
                    ["height"] = o.Bottom - o.Top,
                },
                ["topmost"] = o.Topmost,
            });
        }
        return new JsonObject { ["windows"] = tablica };
    }

    public static Func<uint, string> NazwyProcesow()
    {
        var pamiec = new Dictionary<uint, string>();
        return pid =>
        {
            // Each returned delegate keeps its own cache, so a pid is looked up at most once per
            // delegate.
            if (pamiec.TryGetValue(pid, out var nazwa)) return nazwa;
            try
            {
                using var proces = System.Diagnostics.Process.GetProcessById((int)pid);
                nazwa = proces.ProcessName;
            }
            catch
            {
                // Failed lookups are cached as an empty name too, so they are not retried.
                nazwa = string.Empty;
            }
            pamiec[pid] = nazwa;
            return nazwa;
        };
    }
}
