using System.Buffers.Binary;

namespace AlnoTo.Imaging;

/// <summary>
/// Ein vom Blockbaum erreichtes AV1-Blatt.
/// </summary>
/// <param name="MiRow">Obere Blockzeile in vier-Pixel-Mosaikeinheiten.</param>
/// <param name="MiCol">Linke Blockspalte in vier-Pixel-Mosaikeinheiten.</param>
/// <param name="Size">Blockgröße nach AV1-Index.</param>
public readonly record struct Av1Block(int MiRow, int MiCol, Av1BlockSize Size);
