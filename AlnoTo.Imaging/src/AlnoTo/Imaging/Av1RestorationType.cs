/*
 * Lists four restoration choices, numbered 0 to 3 in declaration order.
 */
namespace AlnoTo.Imaging;

public enum Av1RestorationType
{
    None,
    Wiener,
    SgrProj,
    Switchable,
}
