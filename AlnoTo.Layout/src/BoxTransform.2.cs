namespace AlnoTo.Layout;
/// <summary>
/// Eine affine 2D-Transformation in PDF-Konvention <c>(A, B, C, D, E, F)</c>:
/// x = A*u + C*v + E, y = B*u + D*v + F.
///
/// Zusätzlich zur festen Verschiebung E und F können Anteile der Behälterbreite
/// und -höhe angegeben werden, die mit <see cref="ResolveE"/> und <see cref="ResolveF"/> aufgelöst werden.
/// </summary>
public readonly record struct BoxTransform(double A, double B, double C, double D, double E, double F)
{
    /// <summary>Die Ausgangslage: ohne Drehung, Skalierung oder Verschiebung.</summary>
    public static BoxTransform Identity => new(1, 0, 0, 1, 0, 0);

    /// <summary>
    /// Anteil der Behälterbreite an der Verschiebung E.
    /// </summary>
    public double PercentE { get; init; }

    /// <summary>Anteil der Behälterhöhe an der Verschiebung F.</summary>
    public double PercentF { get; init; }

    /// <summary>Anteil der Behälterhöhe an der Verschiebung E.</summary>
    public double PercentHeightE { get; init; }

    /// <summary>Anteil der Behälterbreite an der Verschiebung F.</summary>
    public double PercentWidthF { get; init; }

    /// <summary>
    /// Faltet <paramref name="inner"/> in diese Transformation: das Ergebnis, angewendet auf einen Punkt,
    /// ist dasselbe wie das nacheinander Anwenden von <paramref name="inner"/> (innerer) und dann <c>this</c> (äußerer).
    /// </summary>
    public BoxTransform Then(BoxTransform inner)
        => new(
            A * inner.A + C * inner.B,
            B * inner.A + D * inner.B,
            A * inner.C + C * inner.D,
            B * inner.C + D * inner.D,
            A * inner.E + C * inner.F + E,
            B * inner.E + D * inner.F + F)
        {
            PercentE = A * inner.PercentE + C * inner.PercentWidthF + PercentE,
            PercentWidthF = B * inner.PercentE + D * inner.PercentWidthF + PercentWidthF,
            PercentHeightE = A * inner.PercentHeightE + C * inner.PercentF + PercentHeightE,
            PercentF = B * inner.PercentHeightE + D * inner.PercentF + PercentF,
        };

    /// <summary>
    /// Löst E in einen rein numerischen Translationsteil auf, indem die Behälterbreite
    /// und -höhe eingerechnet werden.
    /// </summary>
    public double ResolveE(double width, double height) => E + PercentE * width + PercentHeightE * height;

    /// <summary>
    /// Löst F in einen rein numerischen Translationsteil auf, indem die Behälterbreite
    /// und -höhe eingerechnet werden.
    /// </summary>
    public double ResolveF(double width, double height) => F + PercentWidthF * width + PercentF * height;

    /// <summary>
    /// Ob jede Matrix-, Translations- und Anteilskomponente endlich ist.
    /// </summary>
    public bool IsFinite
        => double.IsFinite(A) && double.IsFinite(B) && double.IsFinite(C) && double.IsFinite(D)
        && double.IsFinite(E) && double.IsFinite(F)
        && double.IsFinite(PercentE) && double.IsFinite(PercentF)
        && double.IsFinite(PercentHeightE) &&  double.IsFinite(PercentWidthF);
}
