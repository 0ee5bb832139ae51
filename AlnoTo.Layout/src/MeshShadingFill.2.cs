using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// Eine mit einem Gitter-Verlauf (Shading-Typ 4–7) gefuellte Flaeche.
/// </summary>
public sealed record MeshShadingFill(
    int ShadingType,
    MeshColorSpaceKind ColorSpaceKind,
    int BitsPerCoordinate,
    int BitsPerComponent,
    int BitsPerFlag,
    IReadOnlyList<double> Decode,
    int? VerticesPerRow,
    ReadOnlyMemory<byte> Data)
{
    /// <summary>
    /// Der Farbraum des <see cref="Verlauf"/>; unbekannte Arten gelten als RGB.
    /// </summary>
    public Farbraum ColorSpace => ColorSpaceKind switch
    {
        MeshColorSpaceKind.Gray => Farbraum.Grau,
        MeshColorSpaceKind.Cmyk => Farbraum.Cmyk,
        _ => Farbraum.Rgb,
    };

    /// <summary>
    /// Baut den <see cref="Verlauf"/> aus den Gitterdaten.
    /// </summary>
    public Verlauf BuildShading() => Verlauf.Gitter(
        ShadingType, ColorSpace, BitsPerCoordinate, BitsPerComponent, BitsPerFlag,
        Decode, VerticesPerRow, Data);
}
