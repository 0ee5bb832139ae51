namespace AlnoTo.Grafik;

/// <summary>
/// Ein Dreieck aus <see cref="GitterZerlegung"/>; die Farbe wird zwischen den Ecken gemischt.
/// </summary>
public readonly record struct GitterDreieck(GitterPunkt A, GitterPunkt B, GitterPunkt C);
