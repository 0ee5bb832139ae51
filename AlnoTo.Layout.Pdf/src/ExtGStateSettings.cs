namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Grafikzustand-Parameter fuer einen ExtGState-Eintrag.
/// Unset-Felder lassen den jeweiligen Zustand unveraendert.
/// </summary>
/// <param name="Alpha">Deckkraft.</param>
/// <param name="FillOverprint">Ueberdrucken fuer Flaechen.</param>
/// <param name="StrokeOverprint">Ueberdrucken fuer Linien.</param>
/// <param name="OverprintMode">Ueberdruckmodus (/OPM).</param>
/// <param name="BlendMode">Mischmodus (/BM), z.B. "/Multiply".</param>
/// <param name="SoftMask">Softmaske (/SMask), z.B. "/None" fuer Maske loeschen.</param>
/// <param name="BlackPointComp">Schwarzpunktkompensierung.</param>
public readonly record struct ExtGStateSettings(
    double? Alpha,
    bool? FillOverprint,
    bool? StrokeOverprint,
    int? OverprintMode,
    string? BlendMode = null,
    string? SoftMask = null,
    string? BlackPointComp = null)
{
    /// <summary>Standardmaessig geloeschte Einstellungen — alle Felder ohne Wert.</summary>
    public static ExtGStateSettings None => default;

    /// <summary>
    /// true, wenn kein Feld gesetzt ist (nichts zu schreiben).
    /// </summary>
    public bool IsEmpty => Alpha == null && FillOverprint == null && StrokeOverprint == null &&
                           OverprintMode == null && BlendMode == null && SoftMask == null && BlackPointComp == null;
}
