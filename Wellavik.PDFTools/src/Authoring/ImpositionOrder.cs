namespace Wellavik.PDFTools.Authoring;

/// <summary>
/// The order in which N-up slots are placed on a sheet.
/// </summary>
public enum ImpositionOrder
{
    /// <summary>Slots are placed left-to-right, top-to-bottom, in source-page order.</summary>
    Sequential,

    /// <summary>
    /// Booklet order: pages are paired onto folded sheets so that the printed sheets read in
    /// order once folded and bound.
    /// </summary>
    Booklet,
}
