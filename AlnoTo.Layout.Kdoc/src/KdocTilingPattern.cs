namespace AlnoTo.Layout.Kdoc;

/// <summary>A PDF tiling pattern fill.</summary>
public sealed class KdocTilingPattern
{
  /// <summary>
  /// Tile spacing is given apart from tile size, as with XStep and YStep in PDF.
  /// </summary>
  public double Width { get; set; }
  public double Height { get; set; }
  public double XStep { get; set; }
  public double YStep { get; set; }

  /// <summary>Content stream inside pattern space.</summary>
  public byte[] Content { get; set; } = Array.Empty<byte>();
}
