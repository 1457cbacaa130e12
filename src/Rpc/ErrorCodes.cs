/*
 * Lists the errors the bridge can return to a client. Each ErrorCode pairs a string with a numeric
 * JSON-RPC code: JsonRpc.Error writes the string into error.message and data.code, and the number
 * into error.code. Callers pass Name and Value to the RpcException constructor as two separate
 * arguments, as OpenXmlNotesReader and the RpcException factories do, so taking them from two
 * different entries would give a mismatched pair. Standard JSON-RPC 2.0 codes come first, then
 * server-defined codes grouped by area.
 */
namespace Welnerex.PPTBridge.Rpc;

/// Kod bledu: <c>Name</c> trafia do „data.code”, <c>Value</c> to liczbowy kod bledu JSON-RPC.
public readonly record struct ErrorCode(string Name, int Value);

/// Katalog kodow bledow zwracanych klientowi.
public static class ErrorCodes {
    // Kody standardowe JSON-RPC 2.0
    public static readonly ErrorCode ParseError        = new("PARSE_ERROR", -32700);
    /// <summary>
    /// -32700 and -32600 to -32603 are the values JSON-RPC 2.0 reserves for these errors, so
    /// generic clients recognise them without this catalog.
    /// </summary>
    public static readonly ErrorCode InvalidRequest    = new("INVALID_REQUEST", -32600);
    public static readonly ErrorCode MethodNotFound    = new("METHOD_NOT_FOUND", -32601);
    public static readonly ErrorCode InvalidParams     = new("INVALID_PARAMS", -32602);
    public static readonly ErrorCode InternalError     = new("INTERNAL_ERROR", -32603);

    // Kody serwera (zakres -32000…-32099)
    public static readonly ErrorCode NotReady          = new("NOT_READY", -32000);
    public static readonly ErrorCode ProtocolMismatch  = new("PROTOCOL_MISMATCH", -32001);
    public static readonly ErrorCode CapabilityMissing = new("CAPABILITY_MISSING", -32002);
    public static readonly ErrorCode ShuttingDown      = new("SHUTTING_DOWN", -32003);

    /// <summary>
    /// File-access codes. OpenXmlNotesReader throws FILE_NOT_FOUND when File.Exists is false for
    /// the path, before it tries to open anything.
    /// </summary>
    public static readonly ErrorCode FileNotFound      = new("FILE_NOT_FOUND", -32010);
    public static readonly ErrorCode FileNotReadable   = new("FILE_NOT_READABLE", -32011);
    public static readonly ErrorCode UnsupportedFormat = new("UNSUPPORTED_FORMAT", -32012);
    public static readonly ErrorCode FileCorrupt       = new("FILE_CORRUPT", -32013);
    public static readonly ErrorCode PasswordProtected = new("PASSWORD_PROTECTED", -32014);

    /// <summary>
    /// Deck, slide show, slide and media codes share the -32020s.
    /// </summary>
    public static readonly ErrorCode DeckNotFound      = new("DECK_NOT_FOUND", -32020);
    public static readonly ErrorCode DeckNotLoaded     = new("DECK_NOT_LOADED", -32021);
    public static readonly ErrorCode DeckLimitReached  = new("DECK_LIMIT_REACHED", -32022);
    public static readonly ErrorCode ShowAlreadyRunning = new("SHOW_ALREADY_RUNNING", -32023);
    public static readonly ErrorCode ShowNotRunning    = new("SHOW_NOT_RUNNING", -32024);
    public static readonly ErrorCode SlideOutOfRange   = new("SLIDE_OUT_OF_RANGE", -32025);
    public static readonly ErrorCode NoMediaOnSlide    = new("NO_MEDIA_ON_SLIDE", -32027);
    public static readonly ErrorCode MediaNotControllable = new("MEDIA_NOT_CONTROLLABLE", -32028);

    /// <summary>
    /// Codes about the state of the PowerPoint process share the -32040s.
    /// </summary>
    public static readonly ErrorCode PowerPointUnavailable       = new("POWERPOINT_UNAVAILABLE", -32040);
    public static readonly ErrorCode PowerPointBusy              = new("POWERPOINT_BUSY", -32041);
    public static readonly ErrorCode PowerPointUnresponsive      = new("POWERPOINT_UNRESPONSIVE", -32042);
    public static readonly ErrorCode PowerPointCrashed           = new("POWERPOINT_CRASHED", -32043);
    public static readonly ErrorCode PowerPointDialogBlocking    = new("POWERPOINT_DIALOG_BLOCKING", -32044);
    public static readonly ErrorCode RequestExpired              = new("REQUEST_EXPIRED", -32045);

    public static readonly ErrorCode MonitorNotFound   = new("MONITOR_NOT_FOUND", -32050);

    /// <summary>
    /// OpenXmlNotesReader wraps every other exception from opening or parsing the package in this
    /// code and keeps the original as the inner exception.
    /// </summary>
    public static readonly ErrorCode OpenXmlReadFailed = new("OPENXML_READ_FAILED", -32081);
}
