/*
 * Three transform-size modes, numbered 0 to 2 in declaration order.
 */
namespace AlnoTo.Imaging;

public enum Av1TxMode
{
    Only4x4,
    Largest,
    Select,
}
