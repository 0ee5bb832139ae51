using System.Collections.Immutable;
using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Ausgabe der Seitenzahl an einer festen Stelle der Vorlage.
/// </summary>
public sealed record SeitenzahlSchritt(string Text, double X, double Y,
    double Breite, double Hoehe) : AblaufSchritt
{
    /// <summary>
    /// Stil, mit dem der Text der Seitenzahl gesetzt wird.
    /// </summary>
    public TextStyle Stil { get; init; }
}
