namespace Welnerex.PPTBridge.Ppt;

using Welnerex.PPTBridge.Rpc;

/// <summary>
/// Kod błędu dla nieudanego Presentations.Open, rozpoznany po treści komunikatu PowerPointa.
/// </summary>
internal static class OpenErrorCode
{
    /// <summary>
    /// PASSWORD_PROTECTED for a password message, FILE_NOT_READABLE for a locked, in-use or denied
    /// file, FILE_CORRUPT for anything else.
    /// </summary>
    public static string FromMessage(string message)
    {
        var m = message;
        if (m.Contains("password", StringComparison.OrdinalIgnoreCase))
        {
            return ErrorCodes.PasswordProtected.Name;
        }

        return m.Contains("locked", StringComparison.OrdinalIgnoreCase)
               || m.Contains("in use", StringComparison.OrdinalIgnoreCase)
               || m.Contains("denied", StringComparison.OrdinalIgnoreCase)
            ? ErrorCodes.FileNotReadable.Name
            : ErrorCodes.FileCorrupt.Name;
    }
}
