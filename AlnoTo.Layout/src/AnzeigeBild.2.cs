using AlnoTo.Imaging;

using System;

namespace AlnoTo.Layout
{
    /// <summary>
    /// Bild.
    /// </summary>
    public sealed record AnzeigeBild(int Folge, AnzeigeStil Stil, ReadOnlyMemory<byte> Bytes, ImagePlacement Platzierung) : AnzeigeElement(Folge, Stil)
    {

    }
}
