namespace Welnerex.PPTBridge.Ppt;

using Welnerex.PPTBridge.Interop;

/// <summary>Co zrobić z ramką aplikacji PowerPointa (zob. <see cref="FrameDecision"/>).</summary>
internal enum FrameAction
{
    NieRuszaj,
    ZepchnijIMinimalizuj
}

/// <summary>
/// Spycha widoczne ramki aplikacji PowerPointa (klasa <c>PPTFrameClass</c>) danego procesu na dół
/// Z-order i minimalizuje je bez aktywowania.
/// </summary>
internal sealed class AppFrameTamer
{
    /// <summary>Klasa okna ramki aplikacji PowerPointa.</summary>
    public const string FrameWindowClass = "PPTFrameClass";

    private readonly IWindowEnumerator _enumerator;

    public AppFrameTamer(IWindowEnumerator enumerator) => _enumerator = enumerator;

    /// <summary>Zwraca liczbę ujarzmionych ramek.</summary>
    public int Tame(int processId)
    {
        var ile = 0;
        foreach (var w in _enumerator.TopLevel())
        {
            if (!w.Visible || (int)w.ProcessId != processId) continue;
            if (!string.Equals(w.ClassName, FrameWindowClass, StringComparison.Ordinal)) continue;
            Win32.SetWindowPos(w.Hwnd, Win32.HWND_BOTTOM, 0, 0, 0, 0, Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
            Win32.ShowWindow(w.Hwnd, Win32.SW_SHOWMINNOACTIVE);
            ile++;
        }

        return ile;
    }
}
