/*
 * Color space with a kind, a name, colorant names and solid color component lists, all lists
 * starting empty.
 */
namespace AlnoTo.Layout.Kdoc;

public sealed class KdocColorSpace
{
  public KdocColorSpaceKind Kind { get; set; }
  public string Name { get; set; } = string.Empty;
  public List<string> Colorants { get; } = new();

  public List<IReadOnlyList<double>> Solids { get; } = new();
}
