namespace Welnerex.PPTBridge.Mac.Ppt;

/// <summary>
/// Jeden slajd odczytany z samego OpenXML, bez PowerPointa.
/// </summary>
internal sealed record SlajdOpenXml(int Id, bool Ukryty, string? Film);
