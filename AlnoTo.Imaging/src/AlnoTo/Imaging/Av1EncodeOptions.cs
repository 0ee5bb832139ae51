namespace AlnoTo.Imaging;

/// <summary>Einstellungen des AV1-Kodierers.</summary>
/// <param name="QIndex">Quantisierungsindex 1..255 (bei verlustfreier Kodierung ohne Bedeutung).</param>
/// <param name="ChromaFormat">Farbunterabtastung des Stroms.</param>
/// <param name="Lossless">Verlustfrei kodieren (Index 0).</param>
/// <param name="LoopFilters">Deblocking, CDEF und Restaurierung waehlen.</param>
/// <param name="BitDepth">Farbtiefe 8, 10 oder 12; ohne Angabe 8.</param>
public sealed record Av1EncodeOptions(int QIndex, Av1ChromaFormat ChromaFormat, bool Lossless, bool LoopFilters, int BitDepth = 8);
