/*
 * Selects the mark drawn over the symbol's centre, or none.
 */
namespace AlnoTo.Layout.Barcode
{
    public enum BarcodeCenterShape
    {
        None = 0,
        Square = 1,
        Circle = 2,
    }
}
