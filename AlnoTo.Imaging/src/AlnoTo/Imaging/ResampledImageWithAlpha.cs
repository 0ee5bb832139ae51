namespace AlnoTo.Imaging;

/// <summary>
/// Ein in den Zielraum gelegtes Bild samt seinem Deckkraftkanal.
/// </summary>
/// <param name="Color">Die Farbe am Ziel.</param>
/// <param name="Alpha">
/// Die Deckkraft am Ziel und im selben Raster wie <paramref name="Color" />,
/// oder <c>null</c> wenn das Bild keinen Deckkanal hat.
/// </param>
public sealed record ResampledImageWithAlpha(DecodedImage Color, byte[]? Alpha);
