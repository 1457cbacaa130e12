/*
 * Three outcomes of watching a slide: skip, remember, or notify.
 */
namespace Welnerex.PPTBridge.Ppt;

public enum SlideWatchOutcome
{
    Skip,
    Remember,
    Notify
}
