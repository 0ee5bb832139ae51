/*
 * Declares three line-join styles; the values 0–2 coincide with PDF's line-join operand codes.
 */
namespace AlnoTo.Pdf.Rendering;

public enum DisplayLineJoin
{
    Miter = 0,
    Round = 1,
    Bevel = 2,
}
