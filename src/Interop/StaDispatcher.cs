/*
 * Runs work on one STA thread that owns a message-only window. The thread that constructs the
 * dispatcher owns the window and must then call RunMessageLoop, because the window's messages
 * reach only that thread. Post queues an action and posts a wake-up message, WndProc drains the
 * queue when that message arrives, and Invoke builds on Post to wait for a result. Stop, or
 * destroying the window, ends the loop.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using Welnerex.PPTBridge.Diagnostics;

namespace Welnerex.PPTBridge.Interop;

/// <summary>
/// Wątek STA z pompą komunikatów i oknem message-only. Akcje z innych wątków trafiają do kolejki
/// i są wykonywane na tym wątku.
/// </summary>
public sealed class StaDispatcher : IDisposable
{
    private const string ClassName = "WelnerexSwitchBridgeDispatcher";
    /// <summary>
    /// Both private messages lie in the WM_APP range, so they cannot clash with system messages.
    /// </summary>
    private const uint WmBridgeRun = 0x8001;
    private const uint WmBridgeQuit = 0x8002;
    private const uint WmDestroy = 0x0002;

    private readonly Win32.WndProc _wndProc; // pole trzyma delegata przy życiu, bo jego wskaźnik trafia do systemu przez Marshal
    private readonly int _staThreadId;
    private nint _hwnd;
    public nint Hwnd => _hwnd;

    private readonly ConcurrentQueue<Action> _queue = new();

    public StaDispatcher()
    {
        _staThreadId = Environment.CurrentManagedThreadId;
        _wndProc = WndProc;

        var instance = Win32.GetModuleHandleW(null);
        var cls = new Win32.WNDCLASS
        {
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
            hInstance = instance,
            lpszClassName = ClassName,
        };
        Win32.RegisterClassW(ref cls);

        _hwnd = Win32.CreateWindowExW(0, ClassName, "welnerex-bridge", 0, 0, 0, 0, 0,
            Win32.HWND_MESSAGE, nint.Zero, instance, nint.Zero);
        if (_hwnd == nint.Zero)
            throw new InvalidOperationException("Nie udało się utworzyć okna message-only (błąd "
                + Marshal.GetLastWin32Error() + ").");
    }

    public bool IsOnStaThread => Environment.CurrentManagedThreadId == _staThreadId;

    /// <summary>
    /// Umieszcza akcję w kolejce wątku STA i budzi go komunikatem; nie czeka na jej wykonanie.
    /// </summary>
    public void Post(Action action)
    {
        _queue.Enqueue(action);
        Win32.PostMessageW(_hwnd, WmBridgeRun, nint.Zero, nint.Zero);
    }

    public T Invoke<T>(Func<T> func)
    {
        // Running inline on the STA thread avoids waiting for a message that only this same thread
        // could process.
        if (IsOnStaThread) return func();

        using var done = new ManualResetEventSlim(false);
        T result = default!;
        Exception? error = null;
        Post(() =>
        {
            try { result = func(); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        });
        // Blocks until the STA thread runs the action; if the message loop is not running, this
        // never returns.
        done.Wait();
        // Rethrows the action's exception on the caller's thread with its original stack trace.
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
        return result;
    }

    public void RunMessageLoop()
    {
        // GetMessageW returns 0 for WM_QUIT and -1 on error, and both end the loop.
        while (Win32.GetMessageW(out var msg, nint.Zero, 0, 0) > 0)
        {
            // The quit message is caught before dispatch, so any actions still queued at that
            // point are left unrun.
            if (msg.message == WmBridgeQuit) break;
            Win32.TranslateMessage(ref msg);
            Win32.DispatchMessageW(ref msg);
        }
    }

    public void Stop() => Win32.PostMessageW(_hwnd, WmBridgeQuit, nint.Zero, nint.Zero);

    private nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WmBridgeRun)
        {
            // One wake-up message drains everything queued, so later messages from several Posts
            // may find an empty queue.
            while (_queue.TryDequeue(out var action))
            {
                try { action(); }
                catch (Exception ex) { EventLog.Error("DISPATCH_FAILED", ex.ToString()); }
            }
            return nint.Zero;
        }
        if (msg == WmDestroy)
        {
            Win32.PostQuitMessage(0);
            return nint.Zero;
        }
        return Win32.DefWindowProcW(hWnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        // Zeroing the handle makes a second Dispose do nothing.
        if (_hwnd == nint.Zero) return;
        Win32.DestroyWindow(_hwnd);
        _hwnd = nint.Zero;
    }
}
