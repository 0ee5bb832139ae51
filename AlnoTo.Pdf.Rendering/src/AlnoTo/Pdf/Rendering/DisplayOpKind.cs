/*
 * Declares five kinds of display operation, explicitly numbered zero through four.
 */
namespace AlnoTo.Pdf.Rendering;

public enum DisplayOpKind
{
    Path = 0,
    Text = 1,
    Image = 2,
    Clip = 3,
    Shading = 4,
}
