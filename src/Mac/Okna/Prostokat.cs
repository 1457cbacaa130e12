namespace Welnerex.PPTBridge.Mac.Okna;

/// <summary>Prostokąt w punktach ekranu.</summary>
internal readonly record struct Prostokat(double X, double Y, double W, double H)
{
    /// <summary>Czy położenie i wymiary zgadzają się z dokładnością do <paramref name="tolerancja"/>.</summary>
    public bool Podobny(double x, double y, double w, double h, double tolerancja = 2) =>
        Math.Abs(X - x) <= tolerancja && Math.Abs(Y - y) <= tolerancja &&
        Math.Abs(W - w) <= tolerancja && Math.Abs(H - h) <= tolerancja;
}
