using AlnoTo.Layout;

using System;
using System.Collections.Generic;

namespace Wellavik.PDFTools.PhotoRendering
{
    /// <summary>Ein Eintrag des Fotobuchs: das Bild und ein optionaler Text darunter.</summary>
    public sealed record PhotoBookEntry(ReadOnlyMemory<byte> Image, string? Caption);

    /// <summary>Ein nicht verwendbar gebliebenes Bild, mit der Angabe, warum.</summary>
    public sealed record PhotoBookSkipped(int Index, String Reason);

    /// <summary>Die Optionen eines Fotobuchs: der Titel und Untertitel der ersten Seite,
    /// die Seitengröße, wie viele Bilder eine Seite trägt, und die Beschriftung.</summary>
    /// <param name="Title">Der Titel auf der Titelseite.</param>
    /// <param name="Subtitle">Ein Untertitel darunter; null bleibt weg.</param>
    /// <param name="Page">Die Seitengröße.</param>
    /// <param name="PerPage">Wie viele Bilder eine Seite trägt.</param>
    /// <param name="MarginMm">Der innere Rand der Bildflächen.</param>
    /// <param name="GapMm">Der Abstand zwischen Bild und Beschriftung.</param>
    /// <param name="CaptionSizePt">Die Schrift der Beschriftung.</param>
    public sealed record PhotoBookOptions(
        String? Title = null,
        String? Subtitle = null,
        PageSize? Page = null,
        Int32 PerPage = 1,
        Double MarginMm = 15,
        Double GapMm = 6,
        Double CaptionSizePt = 9);

    /// <summary>Das Ergebnis: die Bytes des Buchs, die Seitenzahl, wie viele Bilder es zeigt,
    /// und die, die es nicht zeigen konnte.</summary>
    public sealed record PhotoBookResult(byte[] Bytes, int PageCount, int Placed, IReadOnlyList<PhotoBookSkipped> Skipped);
}
