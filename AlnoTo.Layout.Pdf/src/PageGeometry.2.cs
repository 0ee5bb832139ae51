namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Wiedergabeflaeche einer Seite: <c>MediaBox</c>-Koordinaten, geerbte Seitendrehung
/// (<c>/Rotate</c>), daraus die <c>CropBox</c>-(sichtbare) Breite/Hoehe.
/// </summary>
public readonly record struct PageGeometry(
    double BoxX0,
    double BoxY0,
    double BoxX1,
    double BoxY1,
    int Rotation,
    double VisibleWidth,
    double VisibleHeight);
