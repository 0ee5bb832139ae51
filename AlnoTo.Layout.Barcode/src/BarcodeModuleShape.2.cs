/*
 * Selects whether dark modules are filled as rectangles or circles.
 */
namespace AlnoTo.Layout.Barcode
{
    public enum BarcodeModuleShape
    {
        Square = 0,
        Round = 1,
    }
}
