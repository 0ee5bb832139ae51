/*
 * Names ten partition shapes, numbered 0 to 9 in declaration order.
 */
namespace AlnoTo.Imaging;

public enum Av1PartitionType
{
    None,
    Horizontal,
    Vertical,
    Split,
    HorizontalA,
    HorizontalB,
    VerticalA,
    VerticalB,
    Horizontal4,
    Vertical4,
}
