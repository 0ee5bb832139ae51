namespace Wellavik.PDFTools.Fundgrube;

/// <summary>Richtung eines Fundgruben-Transfers.</summary>
public enum FundgrubeRichtung
{
    /// <summary>
    /// Import is value zero and therefore the default direction.
    /// </summary>
    Import,
    Export,
}
