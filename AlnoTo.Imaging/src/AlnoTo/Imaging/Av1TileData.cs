namespace AlnoTo.Imaging;

/// <summary>Stelle einer Kachel im Kachelgitter und ihr Bereich im Bildbitstrom.</summary>
/// <param name="Index">Kachelnummer in Zeilenlage.</param>
/// <param name="Row">Kachelzeile.</param>
/// <param name="Column">Kachelspalte.</param>
/// <param name="Offset">Erstes Byte der Entropiedaten der Kachel in der Nutzlast.</param>
/// <param name="Length">Länge der Entropiedaten in Bytes.</param>
public readonly record struct Av1TileData(
  Int32 Index,
  Int32 Row,
  Int32 Column,
  Int32 Offset,
  Int32 Length);
