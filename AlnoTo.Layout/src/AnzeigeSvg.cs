using System;

namespace AlnoTo.Layout;

/// <summary>Ein SVG-Element.</summary>
public sealed record AnzeigeSvg(int Folge, AnzeigeStil Stil, ReadOnlyMemory<byte> Bytes, double X, double Y, double Breite, double Hoehe, bool Einpassen) : AnzeigeElement(Folge, Stil);
