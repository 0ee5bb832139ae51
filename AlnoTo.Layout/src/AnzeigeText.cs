using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// Eine Textzeile.
/// </summary>
public sealed record AnzeigeText(int Folge, AnzeigeStil Stil, string Text, double X, double Grundlinie, double Groesse, AnzeigeFarbe Farbe, TextRenderMode Darstellung, PhysicalFont Schrift, StandardFont Standard, double Breite) : AnzeigeElement(Folge, Stil);
