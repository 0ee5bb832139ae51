using System;
using AlnoTo.Imaging;

namespace AlnoTo.Layout;

/// <summary>Ein Rastergrafik-Element.</summary>
public sealed record AnzeigeBild(int Folge, AnzeigeStil Stil, ReadOnlyMemory<byte> Bytes, ImagePlacement Platzierung) : AnzeigeElement(Folge, Stil);
