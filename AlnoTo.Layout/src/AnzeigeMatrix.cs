namespace AlnoTo.Layout;

using System;
using System.Runtime.CompilerServices;

#pragma warning disable CA1708 // Der Bezeichner unterscheidet sich nur hinsichtlich der Groß- /Kleinschreibung von einem anderen.
#pragma warning disable CA1720 // Der Bezeichnername enthält einen Typnamen.
#pragma warning disable CA2225 // Der Operator ist für den CLS-Vertrag möglicherweise nicht erforderlich.
#pragma warning disable CA2225 // Der Operator ist für den CLS-Vertrag möglicherweise nicht erforderlich.
#pragma warning disable CA2225 // Der Operator ist für den CLS-Vertrag möglicherweise nicht erforderlich.

/// <summary>
/// Affine Transformationsmatrix 3×2 in Anzeige-Bezugsrahmen.
/// </summary>
/// <param name="A">Matrix-Element.</param>
/// <param name="B">Matrix-Element.</param>
/// <param name="C">Matrix-Element.</param>
/// <param name="D">Matrix-Element.</param>
/// <param name="E">Matrix-Element.</param>
/// <param name="F">Matrix-Element.</param>
public readonly record struct AnzeigeMatrix(double A, double B, double C, double D, double E, double F)
{
    /// <summary>
    /// Einheitsmatrix.
    /// </summary>
    public static AnzeigeMatrix Einheit => new(1, 0, 0, 1, 0, 0);

    /// <summary>
    /// Einheitsmatrix true, falls an gleicher Stelle bildet.
    /// </summary>
    public bool IstEinheit => this.A == 1 && this.B == 0 && this.C == 0 && this.D == 1 && this.E == 0 && this.F == 0;

    /// <summary>
    /// Drehung um Zentrum.
    /// </summary>
    /// <param name="grad">Grad (im Uhrzeigersinn).</param>
    /// <param name="cx">Zentrum X.</param>
    /// <param name="cy">Zentrum Y.</param>
    /// <returns><see cref="AnzeigeMatrix"/> für Drehung im Uhrzeigersinn.</returns>
    public static AnzeigeMatrix Drehung(double grad, double cx, double cy)
    {
        (double sin, double cos) = Math.SinCos(grad * Math.PI / 180.0);
        // E and F are chosen so that the centre maps onto itself: Bilde(cx, cy) gives back (cx,
        // cy). With y growing downward, a positive angle turns clockwise. Example: grad 90 and
        // centre (10, 0) give E = 10 and F = -10, so the point (20, 0) maps to about (10, 10). The
        // radian conversion is not exact, so 360 degrees leaves a tiny nonzero sine, and
        // IstEinheit is false for a full turn.
        return new AnzeigeMatrix(A: +cos,
            B: +sin,
            C: -sin,
            D: +cos,
            E: cx - (cx * cos) + (cy * sin),
            F: cy - (cx * sin) - (cy * cos));
    }

    /// <summary>
    /// Nachfolgende Matrix.
    /// </summary>
    /// <param name="danach">Darauf anzuwendende Transformation.</param>
    /// <returns>Verkettete Transformation (dieser dann die übergebene).</returns>
    public AnzeigeMatrix Dann(AnzeigeMatrix danach) => new(A: (this.A * danach.A) + (this.B * danach.C),
            B: (this.A * danach.B) + (this.B * danach.D),
            C: (this.C * danach.A) + (this.D * danach.C),
            D: (this.C * danach.B) + (this.D * danach.D),
            E: (this.E * danach.A) + (this.F * danach.C) + danach.E,
            F: (this.E * danach.B) + (this.F * danach.D) + danach.F);

    /// <summary>
    /// Punkt bilden.
    /// </summary>
    /// <param name="x">Urbildpunkt x.</param>
    /// <param name="y">Urbildpunkt y.</param>
    /// <returns>Bildpunkt.</returns>
    public (double X, double Y) Bilde(double x, double y) => (X: (this.A * x) + (this.C * y) + this.E, Y: (this.B * x) + (this.D * y) + this.F);
}
