using System.Runtime.InteropServices;
using Welnerex.PPTBridge.Mac.Wejscia;

namespace Welnerex.PPTBridge.Interop;

/// <summary>Odpowiednik <c>GetAsyncKeyState</c>: na Macu sprawdza stan klawiszy
/// modyfikujących przez <see cref="NatywneWejscia.CGEventSourceFlagsState"/>, mapując wirtualny
/// kod klawisza (0x11/0x12/0x5B/0x5C) na flagi CGEvent.</summary>
internal static class Win32
{
    private const int StanSprzetowy = 1;
    private const ulong FlagaControl = 0x00040000;
    private const ulong FlagaOption = 0x00080000;
    private const ulong FlagaCommand = 0x00100000;

    public static short GetAsyncKeyState(int vk)
    {
        var flaga = vk switch
        {
            0x11 => FlagaControl,
            0x12 => FlagaOption,
            0x5b or 0x5c => FlagaCommand,
            _ => 0UL,
        };
        // The high bit marks the key as down. Unmapped codes give flag 0, so the result is always
        // 0.
        return (NatywneWejscia.CGEventSourceFlagsState(StanSprzetowy) & flaga) != 0 ? unchecked((short)0x8000) : (short)0;
    }
}
