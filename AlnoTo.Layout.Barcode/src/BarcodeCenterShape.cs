/*
 * Lists the barcode's center shape choices; None, value zero, is the default.
 */
namespace AlnoTo.Layout.Barcode
{
    public enum BarcodeCenterShape
    {
        None,
        Square,
        Circle
    }
}
