using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout
{
    /*
     * Text einer bestimmten Breite.
     */

    /// <summary>
    /// Dieses Element stellt einen Text mit gegebenen Eigenschaften dar.
    /// </summary>
    /// <param name="Text">Die Zeichenkette, die ausgegeben werden soll.</param>
    /// <param name="X">Waagrechter Abstand zwischen der linken Seite der Darstellung und der linken Seite der Grundlinie der Zeichen.</param>
    /// <param name="Grundlinie">Senkrechter Abstand zwischen der unteren Seite der Darstellung und der Grundlinie der Zeichen.</param>
    /// <param name="Groesse">Zeichenhöhe.</param>
    /// <param name="Darstellung">Option für Umriss/Fläche.</param>
    /// <param name="Breite">Berechnete Breite des Textes.</param>
    public sealed record AnzeigeText
        (int Folge, AnzeigeStil Stil, string Text, double X, double Grundlinie, double Groesse, AnzeigeFarbe Farbe,
        TextRenderMode Darstellung, PhysicalFont Schrift, StandardFont Standard, double Breite) : AnzeigeElement(Folge, Stil)
    {

    }
}
