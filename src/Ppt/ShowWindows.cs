/*
 * Finds slide show windows by their window class and moves them, either onto a chosen monitor with
 * checks or off every monitor. Win32WindowEnumerator lists visible top-level windows from the top
 * of the Z-order down. ShowWindowFinder keeps those of class "screenClass", optionally for one
 * process, and spots handles missing from a given set. ShowWindowPlacer sets the geometry with
 * retries and reports where the window actually landed. ShowWindowSentinel polls the finder, hands
 * the first new window to a supplied action and records how long detection and moving took. The
 * before sets used by FindNew, WaitForNew and the sentinel hold handles of the kind Current
 * returns.
 */
using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Displays;
using Welnerex.PPTBridge.Interop;

namespace Welnerex.PPTBridge.Ppt;

/// <summary>
/// Okno najwyższego poziomu.
/// </summary>
internal readonly record struct TopLevelWindow(nint Hwnd, string ClassName, uint ProcessId, bool Visible);

/// <summary>
/// Wyliczanie okien najwyższego poziomu.
/// </summary>
internal interface IWindowEnumerator
{
    /// <summary>Okna najwyższego poziomu w kolejności Z-order.</summary>
    IReadOnlyList<TopLevelWindow> TopLevel();
}

/// <summary>
/// The enumerator behind ShowWindowFinder and AppFrameTamer when they run against real windows.
/// </summary>
internal sealed class Win32WindowEnumerator : IWindowEnumerator
{
    public IReadOnlyList<TopLevelWindow> TopLevel()
    {
        var wyniki = new List<TopLevelWindow>(256);
        // GetTopWindow with a zero handle starts at the topmost desktop window, and GW_HWNDNEXT
        // walks down the Z-order. The 2000 cap counts only collected visible windows, so skipped
        // hidden windows do not use it up.
        for (nint h = Win32.GetTopWindow(IntPtr.Zero); h != IntPtr.Zero && wyniki.Count < 2000; h = Win32.GetWindow(h, Win32.GW_HWNDNEXT))
        {
            if (!Win32.IsWindowVisible(h)) continue;
            _ = Win32.GetWindowThreadProcessId(h, out uint pid);
            // Visible is always true here because hidden windows were skipped above.
            wyniki.Add(new TopLevelWindow(h, Win32.GetWindowClass(h), pid, true));
        }
        return wyniki;
    }
}

/// <summary>
/// Szukanie okna pokazu slajdów po klasie okna, nie po tytule.
/// </summary>
internal sealed class ShowWindowFinder
{
    /// <summary>
    /// Klasa okna pokazu slajdów.
    /// </summary>
    public const string SlideShowWindowClass = "screenClass";

    private readonly IWindowEnumerator _enumerator;

    public ShowWindowFinder(IWindowEnumerator enumerator) => _enumerator = enumerator;

    /// <summary>Widzialne okna pokazu danego procesu (0 = dowolnego).</summary>
    public IReadOnlyList<nint> Current(int processId)
    {
        var wyniki = new List<nint>();
        foreach (var w in _enumerator.TopLevel())
        {
            if (!w.Visible) continue;
            if (!string.Equals(w.ClassName, SlideShowWindowClass, StringComparison.Ordinal)) continue;
            // A processId of 0 skips this filter, so a show window from any process matches.
            if (processId != 0 && (int)w.ProcessId != processId) continue;
            wyniki.Add(w.Hwnd);
        }
        return wyniki;
    }

    /// <summary>Pierwsze okno pokazu nieobecne w <c>before</c>.</summary>
    public nint FindNew(IReadOnlySet<nint> before, int processId)
    {
        // Returns the first match in Z-order, which is the topmost new show window, or IntPtr.Zero
        // when there is none.
        foreach (var h in Current(processId))
            if (!before.Contains(h)) return h;
        return IntPtr.Zero;
    }

    /// <summary>
    /// Polls about every 10 ms on the wall clock. Timeout and cancellation both return IntPtr.Zero,
    /// so the caller cannot tell them apart from the result.
    /// </summary>
    public nint WaitForNew(IReadOnlySet<nint> before, int processId, TimeSpan timeout, Func<bool>? cancelled = null)
    {
        var koniec = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < koniec)
        {
            if (cancelled is not null && cancelled()) return IntPtr.Zero;
            var nowe = FindNew(before, processId);
            if (nowe != IntPtr.Zero) return nowe;
            Thread.Sleep(10);
        }
        return IntPtr.Zero;
    }
}

/// <summary>
/// Ustawianie geometrii okna pokazu i sprawdzanie, gdzie okno faktycznie stoi.
/// </summary>
internal static class ShowWindowPlacer
{
    /// <summary>DPI bez skalowania (100%).</summary>
    internal const uint DpiBezSkalowania = 96;
    /// <summary>Liczba prób ustawienia okna.</summary>
    internal const int MaksProb = 3;
    /// <summary>Przerwa między próbami i po zmianie rozmiaru.</summary>
    internal const int PrzerwaMs = 60;
    /// <summary>Tolerancja błędu pozycji i rozmiaru, w pikselach fizycznych.</summary>
    internal const int TolerancjaPx = 2;

    /// <summary>
    /// Ustawia okno na monitorze <c>enumIndex</c> i raportuje, gdzie okno faktycznie stoi.
    /// </summary>
    public static JsonObject PlaceOnMonitor(nint hwnd, int enumIndex)
    {
        // The monitor list is read fresh on each call, and enumIndex is used as a position in that
        // list.
        var monitory = DisplayEnumerator.List();
        if (enumIndex < 0 || enumIndex >= monitory.Count)
            throw new Rpc.RpcException(Rpc.ErrorCodes.MonitorNotFound.Name, Rpc.ErrorCodes.MonitorNotFound.Value,
                $"Monitor {enumIndex} nie istnieje (dostępnych: {monitory.Count}).", false,
                new JsonObject { ["requested"] = enumIndex, ["available"] = monitory.Count }, null);

        var cel = monitory[enumIndex].Bounds;
        uint dpiPrzed = Win32.GetDpiForWindow(hwnd);
        Win32.RECT rect = default;
        int proby = 0;
        // Makes up to 3 attempts with 60 ms between them and stops at the first rect within 2 px
        // of the target. For example, a target of 1920x1080 at (1920,0) accepts a window reporting
        // 1921x1080 at (1920,0).
        while (proby < MaksProb)
        {
            proby++;
            // A failed SetWindowPos is only logged; the loop still reads the rect and may retry.
            if (!Win32.SetWindowPos(hwnd, IntPtr.Zero, cel.left, cel.top, cel.Width, cel.Height, Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE))
                EventLog.Warn("SHOW_WINDOW_MOVE_FAILED", $"hwnd=0x{hwnd.ToInt64():X} monitor={enumIndex} proba={proby}");
            _ = Win32.GetWindowRect(hwnd, out rect);
            if (RectZgodny(rect, cel)) break;
            if (proby < MaksProb) Thread.Sleep(PrzerwaMs);
        }

        // Gdy DPI okna się zmieniło albo nie jest bazowe, wymuszamy przeliczenie układu
        // na docelowym monitorze.
        uint dpiPo = Win32.GetDpiForWindow(hwnd);
        // A change from 96 to 144 triggers a relayout, and so does 120 before and after, because
        // it is not 96; only 96 to 96 skips it.
        if (TrzebaPrzeliczyc(dpiPrzed, dpiPo))
        {
            PrzeliczUklad(hwnd, cel);
            _ = Win32.GetWindowRect(hwnd, out rect);
            EventLog.Info("SHOW_WINDOW_RELAYOUT", $"monitor={enumIndex} dpi {dpiPrzed}→{dpiPo} " +
                $"— przeliczono układ, rect={rect.Width}x{rect.Height}");
        }

        // The window's centre decides which monitor it is on; a rect with left 1920 and width 1920
        // gives x = 2880.
        int trafione = MonitorContaining(monitory, rect.left + rect.Width / 2, rect.top + rect.Height / 2);
        // Checked after any relayout, so it reflects the final geometry rather than the result of
        // the loop.
        bool sizeOk = RectZgodny(rect, cel);
        if (trafione != enumIndex)
            EventLog.Warn("SHOW_WINDOW_WRONG_MONITOR", $"chciano {enumIndex}, wylądowało na {trafione} " +
                $"({rect.Width}x{rect.Height} @{rect.left},{rect.top})");
        if (!sizeOk)
            EventLog.Warn("SHOW_WINDOW_SIZE_MISMATCH", $"monitor={enumIndex} chciano {cel.Width}x{cel.Height} @{cel.left},{cel.top}, " +
                $"jest {rect.Width}x{rect.Height} @{rect.left},{rect.top} po {proby} probach");

        // Wrong monitor or wrong size is reported in the result and the log, never thrown.
        return new JsonObject
        {
            ["requestedMonitor"] = enumIndex,
            ["landedOnMonitor"] = trafione,
            ["attempts"] = proby,
            ["sizeOk"] = sizeOk,
            ["rect"] = new JsonObject { ["x"] = rect.left, ["y"] = rect.top, ["width"] = rect.Width, ["height"] = rect.Height },
        };
    }

    /// <summary>Prostokąt poza wszystkimi monitorami.</summary>
    internal static Win32.RECT ProstokatPozaEkranami() =>
        PozaEkranami.Prostokat(DisplayEnumerator.List().Select(m => (m.Bounds, m.IsPrimary)).ToList());

    /// <summary>
    /// Przesuwa okno poza wszystkie monitory, na dół Z-order, i sprawdza po prostokącie okna,
    /// że nie przecina żadnego monitora.
    /// </summary>
    public static JsonObject PlaceOffscreen(nint hwnd)
    {
        var monitory = DisplayEnumerator.List();
        // The target rectangle is derived by PozaEkranami from every monitor's bounds and primary
        // flag.
        var cel = PozaEkranami.Prostokat(monitory.Select(m => (m.Bounds, m.IsPrimary)).ToList());

        Win32.RECT rect = default;
        int proby = 0;
        bool poza = false;
        while (proby < MaksProb)
        {
            proby++;
            // The return value is ignored; success is judged only by whether the resulting rect
            // overlaps any monitor.
            _ = Win32.SetWindowPos(hwnd, Win32.HWND_BOTTOM, cel.left, cel.top, cel.Width, cel.Height, Win32.SWP_NOACTIVATE);
            _ = Win32.GetWindowRect(hwnd, out rect);
            poza = !PozaEkranami.PrzecinaMonitor(rect, monitory.Select(m => m.Bounds));
            if (poza) break;
            if (proby < MaksProb) Thread.Sleep(PrzerwaMs);
        }

        if (poza)
            EventLog.Info("SHOW_OFFSCREEN", $"hwnd=0x{hwnd.ToInt64():X} {rect.Width}x{rect.Height} @{rect.left},{rect.top} proby={proby}");
        else
            EventLog.Warn("SHOW_OFFSCREEN_FAILED", $"hwnd=0x{hwnd.ToInt64():X} jest {rect.Width}x{rect.Height} @{rect.left},{rect.top} po {proby} probach");

        // A requestedMonitor of -1 marks an off-screen placement, in the same result shape as
        // PlaceOnMonitor.
        return new JsonObject
        {
            ["requestedMonitor"] = -1,
            ["offscreen"] = poza,
            ["attempts"] = proby,
            ["rect"] = new JsonObject { ["x"] = rect.left, ["y"] = rect.top, ["width"] = rect.Width, ["height"] = rect.Height },
        };
    }

    /// <summary>Przeliczamy układ, gdy DPI okna się zmieniło albo nie jest bazowe.</summary>
    internal static bool TrzebaPrzeliczyc(uint dpiPrzed, uint dpiPo) => dpiPrzed != dpiPo || dpiPo != DpiBezSkalowania;

    /// <summary>
    /// Drgnięcie rozmiaru o 1px i powrót, żeby wymusić przeliczenie układu.
    /// </summary>
    internal static void PrzeliczUklad(nint hwnd, Win32.RECT docelowy)
    {
        // Shrinks the window by 1 px and then restores it, sleeping 60 ms after each step, so one
        // call takes at least 120 ms.
        Win32.SetWindowPos(hwnd, IntPtr.Zero, docelowy.left, docelowy.top, docelowy.Width - 1, docelowy.Height - 1, Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
        Thread.Sleep(PrzerwaMs);
        Win32.SetWindowPos(hwnd, IntPtr.Zero, docelowy.left, docelowy.top, docelowy.Width, docelowy.Height, Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
        Thread.Sleep(PrzerwaMs);
    }

    /// <summary>
    /// All four differences must be within 2 px inclusive; a single 3 px difference in any of them
    /// fails the match.
    /// </summary>
    internal static bool RectZgodny(Win32.RECT jest, Win32.RECT chciano) =>
        Math.Abs(jest.left - chciano.left) <= TolerancjaPx &&
        Math.Abs(jest.top - chciano.top) <= TolerancjaPx &&
        Math.Abs(jest.Width - chciano.Width) <= TolerancjaPx &&
        Math.Abs(jest.Height - chciano.Height) <= TolerancjaPx;

    /// <summary>EnumIndex monitora zawierającego punkt; -1, gdy żaden go nie zawiera.</summary>
    public static int MonitorContaining(IReadOnlyList<DisplayEnumerator.Monitor> monitors, int x, int y)
    {
        // Bounds are half-open, so a point on an edge shared by two monitors belongs to the one to
        // its right or below. The first monitor in list order that contains the point wins.
        for (int i = 0; i < monitors.Count; i++)
        {
            var b = monitors[i].Bounds;
            if (x >= b.left && x < b.right && y >= b.top && y < b.bottom)
                return monitors[i].EnumIndex;
        }
        return -1;
    }
}

/// <summary>
/// Czujka: wypatruje nowego okna pokazu i od razu je przesuwa, mierząc czasy wykrycia i ekspozycji.
/// </summary>
internal sealed class ShowWindowSentinel
{
    /// <summary>
    /// Time and waiting come from injected delegates, so Watch uses only the supplied clock and
    /// sleep action.
    /// </summary>
    private readonly ShowWindowFinder _finder;
    private readonly Action<nint> _push;
    private readonly Func<double> _nowMs;
    private readonly Action _sleep;
    /// <summary>
    /// Added to ExposureMs as the time the window could have been visible before the poll noticed
    /// it.
    /// </summary>
    private readonly double _pollMs;

    /// <summary>Czas od wykrycia do końca przesunięcia, powiększony o okres odpytywania.</summary>
    public double? ExposureMs { get; private set; }
    /// <summary>Czas od uzbrojenia do wykrycia okna.</summary>
    public double? ArmToDetectMs { get; private set; }
    public int PushCount { get; private set; }
    public nint Found { get; private set; } = IntPtr.Zero;

    public ShowWindowSentinel(ShowWindowFinder finder, Action<nint> push, Func<double> nowMs, Action sleep, double pollMs = 1d)
    {
        _finder = finder;
        _push = push;
        _nowMs = nowMs;
        _sleep = sleep;
        _pollMs = pollMs;
    }

    /// <summary>
    /// Pushes only the first new window found and then returns. On timeout it leaves all result
    /// properties unchanged. For example, with start at 0, detection at 12, the push finishing at
    /// 15 and _pollMs of 1, ArmToDetectMs is 12 and ExposureMs is 4.
    /// </summary>
    public void Watch(IReadOnlySet<nint> before, int processId, double timeoutMs)
    {
        double start = _nowMs();
        while (_nowMs() - start < timeoutMs)
        {
            nint h = _finder.FindNew(before, processId);
            if (h != IntPtr.Zero)
            {
                double wykryto = _nowMs();
                // Runs before any property is set, so if _push throws, Found and the timings keep
                // their previous values.
                _push(h);
                PushCount++;
                Found = h;
                ArmToDetectMs = wykryto - start;
                ExposureMs = _nowMs() - wykryto + _pollMs;
                return;
            }
            _sleep();
        }
    }

    /// <summary>
    /// Runs on a background thread, which does not keep the process alive. Exceptions are logged
    /// instead of thrown. The returned thread lets the caller join it before reading the results.
    /// </summary>
    public Thread StartBackground(IReadOnlySet<nint> before, int processId, double timeoutMs)
    {
        var watek = new Thread(() =>
        {
            try { Watch(before, processId, timeoutMs); }
            catch (Exception ex) { EventLog.Warn("SENTINEL_FAILED", ex.Message); }
        })
        { IsBackground = true, Name = "welnerex-show-sentinel" };
        watek.Start();
        return watek;
    }

    /// <summary>Przypina okno na dół Z-order bez ruszania i aktywowania.</summary>
    public static void PushToBottom(nint hwnd)
    {
        // The window may already have closed, so an invalid handle is skipped silently.
        if (!Win32.IsWindow(hwnd)) return;
        Win32.SetWindowPos(hwnd, Win32.HWND_BOTTOM, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE);
    }

    /// <summary>Przesuwa okno poza wszystkie monitory, na dół Z-order.</summary>
    public static void MoveOffscreen(nint hwnd)
    {
        if (!Win32.IsWindow(hwnd)) return;
        // The off-screen rectangle is recomputed from the current monitors on each call.
        var cel = ShowWindowPlacer.ProstokatPozaEkranami();
        Win32.SetWindowPos(hwnd, Win32.HWND_BOTTOM, cel.left, cel.top, cel.Width, cel.Height, Win32.SWP_NOACTIVATE);
    }
}
