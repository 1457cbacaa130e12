namespace Welnerex.PPTBridge.Input;

/// <summary>
/// Wirtualne kody klawiszy Windows: modyfikatory i czytelne nazwy przycisków.
/// </summary>
internal static class VirtualKeys
{
    /// <summary>Shift, Ctrl, Alt (także lewe/prawe) oraz oba klawisze Win.</summary>
    public static bool IsModifier(int vk) => vk is
        0x10 or 0x11 or 0x12 or             // VK_SHIFT, VK_CONTROL, VK_MENU
        0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5 or   // VK_LSHIFT … VK_RMENU
        0x5B or 0x5C;                       // VK_LWIN, VK_RWIN

    /// <summary>Czytelna nazwa klawisza; nieznany kod jako <c>0x..</c>.</summary>
    public static string Label(int vk) => vk switch
    {
        >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        0x25 => "Left",
        0x26 => "Up",
        0x27 => "Right",
        0x28 => "Down",
        0x21 => "PageUp",
        0x22 => "PageDown",
        0x1B => "Escape",
        0x0D => "Enter",
        0x20 => "Space",
        0x09 => "Tab",
        0xBE => "Period",
        _ => $"0x{vk:X2}",
    };
}
