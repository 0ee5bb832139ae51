/*
 * Declares four ink channels in C, M, Y, K order, numbered zero through three.
 */
namespace AlnoTo.Pdf.Rendering;

public enum InkChannel
{
    Cyan = 0,
    Magenta = 1,
    Yellow = 2,
    Black = 3,
}
