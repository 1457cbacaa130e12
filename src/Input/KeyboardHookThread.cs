using System.Runtime.InteropServices;
using Welnerex.PPTBridge.Interop;

namespace Welnerex.PPTBridge.Input;

/// Własny wątek WH_KEYBOARD_LL (hook w
/// istniejącym procesie). Wywłaszczony, trafiłby na zawieszający się klik
/// komutera (405 ms — ~98 % zdarzeń klawiaturowych).
///
/// Decyzja połknięcia: wstrzyknięte (LLKHF_INJECTED) oraz, dzięki
/// portowi KeySwallowDecider (jednoznaczny dopasowanie Raw Input w oknie czasowym),
/// realny fizyczny keystroke klikera —
/// bez fałszy innych wejść. Callback inline, reszta asynchronicznie.
///
/// Hook staje wyłącznie, gdy przechwyt jest włączony i wykryto profil (SetWanted).
internal sealed class KeyboardHookThread : IDisposable
{
    private readonly Func<int, bool, bool> _decide;
    private readonly Action _onCallback;
    private Thread? _thread;
    private uint _threadId;
    private IntPtr _hook = IntPtr.Zero;
    /// <summary>
    /// The delegate is kept in a field so the GC cannot collect it while native code still calls
    /// it.
    /// </summary>
    private Win32.HookProc? _proc;

    /// <summary>
    /// WM_APP-range messages are private to this thread and cannot collide with system messages.
    /// </summary>
    private const uint WM_INSTALL = 0x8000 + 10;   // WM_APP + 10
    private const uint WM_REMOVE = 0x8000 + 11;    // WM_APP + 11
    private const uint WM_STOP = 0x8000 + 12;      // WM_APP + 12

    /// <param name="decide">Czy połknąć keydown tego klawisza (wstrzyknięty / dopasowany fizyczny).</param>
    public KeyboardHookThread(Func<int, bool, bool> decide, Action onCallback)
    {
        _decide = decide;
        _onCallback = onCallback;
    }

    public bool Installed => _hook != IntPtr.Zero;

    public void Start()
    {
        if (_thread is not null) return;
        var gotowe = new ManualResetEventSlim(false);
        _thread = new Thread(() => Loop(gotowe)) { IsBackground = true, Name = "welnerex-hook", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
        gotowe.Wait(TimeSpan.FromSeconds(5));
    }

    /// Zakłada/zdejmuje hook ze swojego wątku (żądanie przez wiadomość).
    public void SetWanted(bool wanted)
    {
        // Requests made before the thread has started are dropped; SyncHook runs again on later
        // profile or capture changes.
        if (_threadId == 0) return;
        Win32.PostThreadMessageW(_threadId, wanted ? WM_INSTALL : WM_REMOVE, IntPtr.Zero, IntPtr.Zero);
        // Waits (at most 500 ms) for the hook thread to act, so Installed read right after reports this request.
        SpinWait.SpinUntil(() => Installed == wanted, 500);
    }

    private void Loop(ManualResetEventSlim gotowe)
    {
        _threadId = Win32.GetCurrentThreadId();
        // PeekMessageW forces creation of the thread's queue; otherwise PostThreadMessageW could
        // fail before the first GetMessageW.
        Win32.PeekMessageW(out _, IntPtr.Zero, 0, 0, 0);   // utwórz kolejkę przed SetEvent gotowości

        gotowe.Set();

        while (Win32.GetMessageW(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            switch (msg.message)
            {
                case WM_INSTALL: Install(); break;
                case WM_REMOVE: Remove(); break;
                // Remove runs before quitting, so the hook is never left installed by a thread
                // that has stopped pumping.
                case WM_STOP: Remove(); Win32.PostQuitMessage(0); break;
                default:
                    Win32.TranslateMessage(ref msg);
                    Win32.DispatchMessageW(ref msg);
                    break;
            }
        }

        Remove();
    }

    private void Install()
    {
        if (_hook != IntPtr.Zero) return;
        _proc = Callback;
        // A low-level hook must be installed by a thread that pumps messages, which this loop
        // does.
        _hook = Win32.SetWindowsHookExW(Win32.WH_KEYBOARD_LL, _proc, IntPtr.Zero, 0);
        if (_hook == IntPtr.Zero)
            Console.Error.WriteLine($"[input] nie zalozono hooka klawiatury (blad {Marshal.GetLastWin32Error()}); "
                + "mapowanie dziala w trybie obserwacji");
    }

    private void Remove()
    {
        if (_hook == IntPtr.Zero) return;
        Win32.UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _proc = null;
    }

    private IntPtr Callback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        _onCallback();
        // For any nonzero nCode the event is passed on unchanged, without a decision.
        if (nCode != 0)
            return Win32.CallNextHookEx(_hook, nCode, wParam, lParam);

        int message = wParam.ToInt32();
        // Only keydowns can be swallowed; key-ups always pass through.
        if (message is Win32.WM_KEYDOWN or Win32.WM_SYSKEYDOWN)
        {
            try
            {
                var data = Marshal.PtrToStructure<Win32.KBDLLHOOKSTRUCT>(lParam);
                bool injected = (data.flags & Win32.LLKHF_INJECTED) != 0;
                if (_decide((int)data.vkCode, injected))
                    return (IntPtr)1;                 // połknij — routing przerwany
            }
            catch { /* nie zjeść zdarzenia przez wyjątek */ }
        }

        return Win32.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        if (_threadId != 0)
        {
            Win32.PostThreadMessageW(_threadId, WM_STOP, IntPtr.Zero, IntPtr.Zero);
            // Waits at most 2 s; Remove below is a no-op when the thread has already unhooked.
            _thread?.Join(TimeSpan.FromSeconds(2));
        }
        Remove();
        _thread = null;
        _threadId = 0;
    }
}
