/*
 * Flex layout settings: direction, justification, item alignment and gap.
 */
namespace AlnoTo.Layout.Kdoc;

public sealed class KdocFlex
{
  public FlexDirection Direction { get; set; }
  public FlexJustify Justify { get; set; }
  public FlexAlign AlignItems { get; set; }
  public double Gap { get; set; }
}
