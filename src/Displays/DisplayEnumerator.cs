/*
 * Lists the system's monitors and turns them into JSON. List runs EnumDisplayMonitors, whose
 * callback adds one Monitor per monitor handle; each monitor's index is the list's count at that
 * moment, so indices run 0, 1, 2 in enumeration order. ToJson calls List again on every call and
 * writes each RECT as x, y, width and height.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Interop;

namespace Welnerex.PPTBridge.Displays;

/// <summary>
/// Monitory systemu w kolejności <c>EnumDisplayMonitors</c>; indeks na liście to <see cref="Monitor.EnumIndex"/>.
/// </summary>
internal static class DisplayEnumerator
{
    /// <summary>Jeden monitor: granice i obszar roboczy w pikselach pulpitu wirtualnego.</summary>
    internal sealed record Monitor(int EnumIndex, string DeviceName, Win32.RECT Bounds, Win32.RECT WorkArea, bool IsPrimary);

    public static List<Monitor> List()
    {
        var monitory = new List<Monitor>();
        // EnumDisplayMonitors calls the lambda synchronously before it returns, so the list is
        // complete when it is returned. A null hdc and a null clip rectangle cover every monitor
        // of the virtual desktop.
        Win32.EnumDisplayMonitors(nint.Zero, nint.Zero, (nint hMonitor, nint hdc, ref Win32.RECT rect, nint data) =>
        {
            // cbSize must hold the size of the extended struct so that GetMonitorInfoW also fills
            // szDevice.
            var info = new Win32.MONITORINFOEX { cbSize = Marshal.SizeOf<Win32.MONITORINFOEX>() };
            Win32.GetMonitorInfoW(hMonitor, ref info);
            monitory.Add(new Monitor(monitory.Count, info.szDevice, info.rcMonitor, info.rcWork,
                (info.dwFlags & Win32.MONITORINFOF_PRIMARY) != 0));
            // Returning true keeps the enumeration going; false would stop it after this monitor.
            return true;
        }, nint.Zero);
        return monitory;
    }

    public static JsonArray ToJson()
    {
        var tablica = new JsonArray();
        foreach (var m in List())
        {
            tablica.Add(new JsonObject
            {
                ["index"] = m.EnumIndex,
                ["deviceName"] = m.DeviceName,
                ["isPrimary"] = m.IsPrimary,
                ["bounds"] = Json(m.Bounds),
                ["workArea"] = Json(m.WorkArea),
            });
        }
        return tablica;
    }

    /// <summary>
    /// Example: a second monitor with left 1920 and top 0 gives x 1920 and y 0.
    /// </summary>
    private static JsonObject Json(Win32.RECT r) =>
        new() { ["x"] = r.left, ["y"] = r.top, ["width"] = r.Width, ["height"] = r.Height };
}
