using System.Collections.Generic;

using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Fonts;

/// <summary>
/// Die Objekte eines eingebetteten Type-0-Fonts, wie <see cref="Type0FontBuilder.Build"/> sie liefert.
/// </summary>
/// <param name="Type0Reference">Verweis auf das Type-0-Font-Dictionary.</param>
/// <param name="Objects">Die Objekte mit ihren Nummern, das Type-0-Dictionary zuerst.</param>
/// <param name="NextObjectNumber">Die nächste freie Objektnummer.</param>
public sealed record EmbeddedFont(
    PdfReference Type0Reference,
    IReadOnlyList<(PdfObjectId Id, PdfObject Object)> Objects,
    int NextObjectNumber);
