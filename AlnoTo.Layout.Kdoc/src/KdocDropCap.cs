/*
 * Drop cap settings: its text, a line count of 3 and a character count of 1 by default, an
 * optional initial color, and a style built from Helvetica and 12.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Kdoc;

public sealed class KdocDropCap
{
  public string Text { get; set; } = string.Empty;
  public int LineCount { get; set; } = 3;
  public int CharacterCount { get; set; } = 1;
  public IReadOnlyList<double>? InitialColor { get; set; }
  public TextStyle Style { get; set; } = new(StandardFont.Helvetica, 12);
}
