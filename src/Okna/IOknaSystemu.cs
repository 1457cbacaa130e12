namespace Welnerex.PPTBridge.Okna;

/// <summary>
/// Okna najwyższego poziomu systemu.
/// </summary>
internal interface IOknaSystemu
{
    /// <summary>Widoczne okna w kolejności nakładania, od wierzchu.</summary>
    IReadOnlyList<OpisOkna> Wszystkie();
}
