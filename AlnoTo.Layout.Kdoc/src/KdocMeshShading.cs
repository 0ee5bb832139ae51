namespace AlnoTo.Layout.Kdoc;

/// <summary>A PDF mesh shading dictionary used as a fill area.</summary>
public sealed class KdocMeshShading
{
  /// <summary>
  /// PDF mesh shadings are types 4 to 7; VerticesPerRow only matters for the lattice form, so it is
  /// nullable.
  /// </summary>
  public int ShadingType { get; set; }
  public MeshColorSpaceKind ColorSpaceKind { get; set; }
  public int BitsPerCoordinate { get; set; }
  public int BitsPerComponent { get; set; }
  public int BitsPerFlag { get; set; }
  public int? VerticesPerRow { get; set; }
  public IReadOnlyList<double> Decode { get; set; } = Array.Empty<double>();

  /// <summary>Raw shading data stream.</summary>
  public byte[] Data { get; set; } = Array.Empty<byte>();
}
