namespace AlnoTo.Layout;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#pragma warning disable CA1708 // Der Bezeichner unterscheidet sich nur hinsichtlich der Groß- /Kleinschreibung von einem anderen.
#pragma warning disable CA1720 // Der Bezeichnername enthält einen Typnamen.
#pragma warning disable CA2225 // Der Operator ist für den CLS-Vertrag möglicherweise nicht erforderlich.
#pragma warning disable CA2225 // Der Operator ist für den CLS-Vertrag möglicherweise nicht erforderlich.
#pragma warning disable CA2225 // Der Operator ist für den CLS-Vertrag möglicherweise nicht erforderlich.

/// <summary>
/// Farbe in Anzeige-Bezugsrahmen.
/// </summary>
/// <param name="R">Rot (0..255).</param>
/// <param name="G">Grün (0..255).</param>
/// <param name="B">Blau (0..255).</param>
public readonly record struct AnzeigeFarbe(byte R, byte G, byte B)
{
    /// <summary>
    /// Schwarz-Farbe in sRGB.
    /// </summary>
    public static AnzeigeFarbe Schwarz => default;

    /// <summary>
    /// Aus einer Farbe erzeugen, entsprechend zur Umrechnung bei <see cref="Grafik.Rastergrafik.Darstellen"/>.
    /// </summary>
    /// <param name="farbe">Farbe, muss ggf. normalisiert worden sein.</param>
    /// <returns>Anzeige-Farbe.</returns>
    public static AnzeigeFarbe Aus(IReadOnlyList<double>? farbe) => (farbe) switch
    {
        { Count: 1 } definiert => new AnzeigeFarbe(
            R: AlsFarbteil(definiert[0]),
            G: AlsFarbteil(definiert[0]),
            B: AlsFarbteil(definiert[0])),
        { Count: 3 } definiert => new AnzeigeFarbe(
            R: AlsFarbteil(definiert[0]),
            G: AlsFarbteil(definiert[1]),
            B: AlsFarbteil(definiert[2])),
        { Count: 4 } definiert => (definiert[0], definiert[1], definiert[2], definiert[3]) switch
            {
                (double c, double m, double y, double k) => new AnzeigeFarbe(
                    R: AlsFarbteil((1.0 - c) * (1.0 - k)),
                    G: AlsFarbteil((1.0 - m) * (1.0 - k)),
                    B: AlsFarbteil((1.0 - y) * (1.0 - k))),
            },
        _ => AnzeigeFarbe.Schwarz,
    };

    /// <summary>
    /// Farbteil (0..1) in Anzeige-Farbteil (0..255) umrechnen; nicht endliche Werte gelten als 0.
    /// </summary>
    /// <param name="wert">Farbteil (0..1).</param>
    /// <returns>Anzeige-Farbteil.</returns>
    internal static byte AlsFarbteil(double wert) => (byte)Math.Round(Math.Clamp(double.IsFinite(wert) ? wert : 0.0, 0.0, 1.0) * 255.0, MidpointRounding.AwayFromZero);
}
