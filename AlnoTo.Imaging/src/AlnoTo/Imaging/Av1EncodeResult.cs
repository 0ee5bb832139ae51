namespace AlnoTo.Imaging;

/// <summary>Ergebnis des AV1-Kodierers.</summary>
/// <param name="Bitstream">Sequenzkopf-OBU und Rahmen-OBU.</param>
/// <param name="Configuration">Inhalt der av1C-Box.</param>
/// <param name="Width">Breite in Pixeln.</param>
/// <param name="Height">Hoehe in Pixeln.</param>
/// <param name="BitDepth">Farbtiefe.</param>
/// <param name="ChromaFormat">Farbunterabtastung.</param>
/// <param name="MatrixCoefficients">Matrixkoeffizienten des Sequenzkopfs.</param>
public sealed record Av1EncodeResult(byte[] Bitstream, byte[] Configuration, int Width, int Height, int BitDepth,
    Av1ChromaFormat ChromaFormat, int MatrixCoefficients);
