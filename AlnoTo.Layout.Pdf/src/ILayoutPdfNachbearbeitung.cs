/*
 * Declares one hook that takes PDF bytes and the LayoutDocument and returns new bytes.
 */
namespace AlnoTo.Layout.Pdf;

public interface ILayoutPdfNachbearbeitung
{
    byte[] Bearbeite(byte[] pdf, LayoutDocument dokument);
}
