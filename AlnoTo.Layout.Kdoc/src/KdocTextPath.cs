using AlnoTo.Fonts;

namespace AlnoTo.Layout.Kdoc;

/// <summary>A text laid along a path (WordArt).</summary>
public sealed class KdocTextPath
{
  public StandardFont Font { get; set; }
  public double FontSize { get; set; } = 12;
  public string Text { get; set; } = string.Empty;
  /// <summary>
  /// Path and Color are get-only lists created empty; fill them in place.
  /// </summary>
  public List<double> Path { get; } = new();
  public List<double> Color { get; } = new();
}
