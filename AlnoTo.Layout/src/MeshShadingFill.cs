using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>Eine Mesh-Schattierung (Patch-Netz), deren Kopfdaten als Formmodell
/// gehalten werden; der rohe Datenkörper liegt unverändert in <see cref="Data"/>. Immutable.</summary>
/// <param name="ShadingType">Schattierungstyp des Patch-Netzes.</param>
/// <param name="ColorSpaceKind">Farbraum der Eckenfarben.</param>
/// <param name="BitsPerCoordinate">Bits je Koordinate im Datenkörper.</param>
/// <param name="BitsPerComponent">Bits je Farbkomponente im Datenkörper.</param>
/// <param name="BitsPerFlag">Bits je Kantenflag im Datenkörper.</param>
/// <param name="Decode">Optionales Dekodierungsarray; <see langword="null"/> für den Standardbereich.</param>
/// <param name="VerticesPerRow">Optionale Scheitelpunktanzahl je Zeile.</param>
/// <param name="Data">Roher Datenkörper der Schattierung.</param>
public sealed record MeshShadingFill(
    int ShadingType,
    MeshColorSpaceKind ColorSpaceKind,
    int BitsPerCoordinate,
    int BitsPerComponent,
    int BitsPerFlag,
    IReadOnlyList<double>? Decode,
    int? VerticesPerRow,
    ReadOnlyMemory<byte> Data)
{
    /// <summary>Der Grafik-Farbraum zu <see cref="ColorSpaceKind"/>: Grau und CMYK
    /// werden übernommen, alles andere wird RGB.</summary>
    public Farbraum ColorSpace => ColorSpaceKind switch
    {
        MeshColorSpaceKind.Gray => Farbraum.Grau,
        MeshColorSpaceKind.Cmyk => Farbraum.Cmyk,
        _ => Farbraum.Rgb,
    };

    /// <summary>Baue den <see cref="Verlauf"/> aus dem Formmodell.</summary>
    public Verlauf BuildShading() =>
        Verlauf.Gitter(
            ShadingType, ColorSpace,
            BitsPerCoordinate, BitsPerComponent, BitsPerFlag,
            Decode, VerticesPerRow, Data);
}
