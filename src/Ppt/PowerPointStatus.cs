namespace Welnerex.PPTBridge.Ppt;

/// <summary>Stan instancji PowerPointa, jak go raportuje health.</summary>
internal enum PowerPointStatus
{
    Absent,
    Starting,
    Ready,
    Busy,
    Unresponsive,
    Crashed
}
