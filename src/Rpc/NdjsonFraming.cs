using System.Text;

namespace Welnerex.PPTBridge.Rpc;

/// <summary>
/// NDJSON nad strumieniem — po jednym obiekcie JSON na linię (<c>\n</c>, <c>\r\n</c> też).
/// <para>
/// Składacz zwraca wyłącznie <b>gotowe linie</b>; niedokończony ogon czeka w buforze na kolejny odczyt.
/// </para>
/// <para>
/// Akumulowany stan ma twardy szczyt: po jego przekroczeniu bufor jest czyszczony, a wywołujący
/// dostaje <see cref="RpcException"/>.
/// </para>
/// </summary>
public sealed class NdjsonFraming
{
    /// <summary>4 MiB.</summary>
    public const int MaxFrameBytes = 4 * 1024 * 1024;

    private readonly StringBuilder _buffer = new();

    public int BufferedChars => _buffer.Length;

    /// <summary>
    /// Dokłada zrzut, zwraca gotowe linie.
    /// </summary>
    public IReadOnlyList<string> Push(string chunk)
    {
        _buffer.Append(chunk);

        // Nadmiar: czyścimy bufor i rzucamy, nic nie trafia do parsowania.
        if (_buffer.Length > MaxFrameBytes)
        {
            _buffer.Clear();
            throw new RpcException(
                ErrorCodes.InvalidRequest.Name, ErrorCodes.InvalidRequest.Value,
                $"Ramka przekroczyła {MaxFrameBytes} bajtów bez znaku końca linii.");
        }

        var frames = new List<string>();
        var text = _buffer.ToString();
        var start = 0;

        for (var i = 0; i < text.Length; i++)
        {
            // Only \n ends a frame. A stray \r elsewhere stays in the text until Sanitize trims it
            // at the edges.
            if (text[i] != '\n') continue;
            var end = i;
            // \r\n: końcowe \r odcinamy.
            if (end > start && text[end - 1] == '\r') end--;

            var frame = Sanitize(text.AsSpan(start, end - start));
            // Blank lines, or lines that are only whitespace, BOM or zero-width space, produce no
            // frame.
            if (frame.Length > 0) frames.Add(frame);

            start = i + 1;
        }

        // Resztę (ogon) zostawiamy w buforze do następnego odczytu.
        _buffer.Clear();
        // Example: buffer "a\nb" returns ["a"] and keeps "b" for the next Push.
        if (start < text.Length) _buffer.Append(text, start, text.Length - start);

        return frames;
    }

    /// <summary>
    /// The json must not contain a raw newline, or the peer splits it into two frames.
    /// </summary>
    public static string Frame(string json) => json + "\n";

    /// <summary>Obcina białe znaki, BOM i znak zerowej szerokości — zdarzają się, gdy hosty używają
    /// TextWriter z <c>Encoding.UTF8</c> zamiast <c>UTF8(false)</c>.</summary>
    private static string Sanitize(ReadOnlySpan<char> span) => span.Trim().Trim('\uFEFF').Trim('\u200B').Trim().ToString();
}
