/*
 * Declares three line-cap styles; the values 0–2 coincide with PDF's line-cap operand codes.
 */
namespace AlnoTo.Pdf.Rendering;

public enum DisplayLineCap
{
    Butt = 0,
    Round = 1,
    Square = 2,
}
