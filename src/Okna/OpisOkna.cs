/*
 * Snapshot of one window: handle, owning process, class, title, rectangle edges and state flags.
 */
namespace Welnerex.PPTBridge.Okna;

internal readonly record struct OpisOkna(
    nint Hwnd,
    uint Pid,
    string ClassName,
    string Title,
    int Left,
    int Top,
    int Right,
    int Bottom,
    bool Visible,
    bool Iconic,
    bool Topmost);
