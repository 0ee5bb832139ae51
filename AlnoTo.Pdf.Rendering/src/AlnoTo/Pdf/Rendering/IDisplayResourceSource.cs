using AlnoTo.Pdf.Content;

namespace AlnoTo.Pdf.Rendering;

/// <summary>Die Ressourcenquelle der Anzeigeliste: Formulare, Farbräume, Grafikzustände und weiche Masken.</summary>
internal interface IDisplayResourceSource
{
    DisplayRenderForm? Enter(string resourceName);

    void Leave();

    bool IsSeparationSpace(string resourceName);

    DisplayExtGState? ResolveExtGState(string resourceName);

    /// <summary>
    /// Read mask only when the call returns true.
    /// </summary>
    bool TryResolveSoftMask(string resourceName, TextMatrix ctm, out DisplaySoftMask mask);
}
