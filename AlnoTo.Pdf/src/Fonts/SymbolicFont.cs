/*
 * Names the two symbolic standard fonts, Symbol and ZapfDingbats.
 */
using AlnoTo.Pdf.Content;

namespace AlnoTo.Pdf.Fonts
{
    public enum SymbolicFont
    {
        Symbol,
        ZapfDingbats
    }
}
