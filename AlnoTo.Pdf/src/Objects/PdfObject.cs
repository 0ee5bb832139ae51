/*
 * Abstract base shared by all PDF object kinds; it holds no state.
 */
namespace AlnoTo.Pdf.Objects;


public abstract class PdfObject
{
   protected PdfObject() { }
}
