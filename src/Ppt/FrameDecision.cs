namespace Welnerex.PPTBridge.Ppt;

/// <summary>
/// Co zrobić z ramką aplikacji PowerPointa zależnie od liczby okien dokumentu:
/// brak okien (0) → zepchnąć i zminimalizować, w przeciwnym razie nie ruszać.
/// </summary>
internal static class FrameDecision
{
    /// <summary>
    /// Any nonzero count, negative values included, leaves the frame alone.
    /// </summary>
    public static FrameAction Decide(int okienDokumentu)
    {
        return okienDokumentu switch
        {
            0 => FrameAction.ZepchnijIMinimalizuj,
            _ => FrameAction.NieRuszaj
        };
    }
}
