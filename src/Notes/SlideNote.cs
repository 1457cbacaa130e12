namespace Welnerex.PPTBridge.Notes;

/// Notatki prelegenta slajdu <paramref name="Slide"/> (numeracja od 1). <paramref name="PlainOnly"/>: tekst bez formatowania; akapity DrawingML (<c>a:p</c>) i podzialy wiersza (<c>a:br</c>) daja <c>\n</c>.
internal readonly record struct SlideNote(int Slide, string Text, bool PlainOnly);
