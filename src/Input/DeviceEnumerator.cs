/*
 * Lists the keyboards that Raw Input reports and describes each one. Each keyboard's device name
 * path is used in two ways: it is passed to DeviceRegistry.Identify, and it is opened with zero
 * access rights to read the HID product, manufacturer and serial strings. The key count is added
 * from the Raw Input device info. Any query that fails turns into null, 0 or a skipped device, so
 * enumeration never throws on a misbehaving driver.
 */
using System.Runtime.InteropServices;
using Welnerex.PPTBridge.Interop;

namespace Welnerex.PPTBridge.Input;

/// Informacja zebrana o urządzeniu wejściowym.
public sealed record InputDeviceInfo
{
    public required DeviceIdentity Identity { get; init; }
    public string? ProductName { get; init; }
    public string? Manufacturer { get; init; }
    public bool IsConnected { get; init; } = true;
    public int KeysTotal { get; init; }
    public long LastSeenMs { get; set; }
}

/// Wyliczanie klawiatur Raw Input.
internal static class DeviceEnumerator
{
    /// <summary>
    /// Follows the Win32 two-call pattern: the first call with a null array only reports the device
    /// count, and the second call fills an array of that size.
    /// </summary>
    public static List<InputDeviceInfo> List()
    {
        var list = new List<InputDeviceInfo>();
        uint count = 0;
        // The API receives the element size so it can check the structure layout.
        uint size = (uint)Marshal.SizeOf<Win32.RAWINPUTDEVICELIST>();
        // uint.MaxValue is the (UINT)-1 error return. If it appears, or if no devices exist, an
        // empty list comes back.
        if (Win32.GetRawInputDeviceList(null, ref count, size) == uint.MaxValue || count == 0) return list;

        var devices = new Win32.RAWINPUTDEVICELIST[count];
        // This call also fails with (UINT)-1 if the device set grew between the two calls, and
        // then an empty list is returned.
        if (Win32.GetRawInputDeviceList(devices, ref count, size) == uint.MaxValue) return list;

        foreach (var device in devices)
        {
            // Only keyboard-type entries are kept. Mice and generic HID entries are skipped.
            if (device.dwType != Win32.RIM_TYPEKEYBOARD) continue;
            var path = DevicePath(device.hDevice);
            if (path is null) continue;
            var (product, manufacturer, serial) = HidStrings(path);
            list.Add(new InputDeviceInfo
            {
                Identity = DeviceRegistry.Identify(path, serial),
                ProductName = product,
                Manufacturer = manufacturer,
                KeysTotal = KeyboardInfo(device.hDevice),
                IsConnected = true,
            });
        }
        return list;
    }

    /// <summary>
    /// Also called per handle by InputThread. It returns null if either size query or read fails,
    /// so callers can fall back to a pseudo device.
    /// </summary>
    public static string? DevicePath(IntPtr hDevice)
    {
        uint charCount = 0;
        if (Win32.GetRawInputDeviceInfoW(hDevice, Win32.RIDI_DEVICENAME, IntPtr.Zero, ref charCount) != 0)
            return null;

        // Guard against pathological/garbage lengths reported by the driver.
        if (charCount == 0 || charCount > 4096) return null;

        // For RIDI_DEVICENAME the count is in UTF-16 characters, so the byte size doubles it. For
        // example, 4096 characters need 8192 bytes.
        var buffer = Marshal.AllocHGlobal((int)charCount * 2);
        try
        {
            if (Win32.GetRawInputDeviceInfoW(hDevice, Win32.RIDI_DEVICENAME, buffer, ref charCount) == uint.MaxValue)
                return null;
            // Reads up to the terminating null character.
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static int KeyboardInfo(IntPtr hDevice)
    {
        // RID_DEVICE_INFO requires cbSize to be filled in before the call. The struct is therefore
        // marshalled into the unmanaged buffer rather than the buffer being left blank.
        var info = new Win32.RID_DEVICE_INFO { cbSize = (uint)Marshal.SizeOf<Win32.RID_DEVICE_INFO>() };
        uint size = info.cbSize;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            Marshal.StructureToPtr(info, buffer, false);
            if (Win32.GetRawInputDeviceInfoW(hDevice, Win32.RIDI_DEVICEINFO, buffer, ref size) == uint.MaxValue)
                return 0;
            // Reads the keyboard member of the info union. A failed call or any exception yields 0
            // keys.
            return (int)Marshal.PtrToStructure<Win32.RID_DEVICE_INFO>(buffer).keyboard.dwNumberOfKeysTotal;
        }
        catch { return 0; }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// (ProductName, Manufacturer, Serial) przez HID — klasyczny interfejs
    /// przycisku BLE i klikera USB tego samego sprzętu wychodzi w tych samych
    /// trzech polach.
    private static (string? product, string? manufacturer, string? serial) HidStrings(string devicePath)
    {
        // Dostęp 0 wystarcza do odczytu parametrów urządzenia — bez dzielenia
        // handla wejścia.
        var handle = Win32.CreateFileW(devicePath, 0,
            Win32.FILE_SHARE_READ | Win32.FILE_SHARE_WRITE, IntPtr.Zero,
            Win32.OPEN_EXISTING, 0, IntPtr.Zero);
        if (handle == Win32.INVALID_HANDLE_VALUE || handle == IntPtr.Zero)
            return (null, null, null);

        try
        {
            string? Read(Func<IntPtr, System.Text.StringBuilder, int, bool> f)
            {
                // 256 characters are passed as 512 bytes, because the HidD string functions take a
                // buffer length in bytes.
                var sb = new System.Text.StringBuilder(256);
                try { if (!f(handle, sb, sb.Capacity * 2)) return null; }
                catch { return null; }
                var text = sb.ToString().Trim();
                // Whitespace-only or empty strings become null, as do failed calls.
                return text.Length == 0 ? null : text;
            }
            return (Read(Win32.HidD_GetProductString),
                    Read(Win32.HidD_GetManufacturerString),
                    Read(Win32.HidD_GetSerialNumberString));
        }
        finally { Win32.CloseHandle(handle); }
    }
}
