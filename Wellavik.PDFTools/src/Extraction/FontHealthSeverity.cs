namespace Wellavik.PDFTools.Extraction;

/// <summary>
/// Severity of a font-health finding.
/// <list type="bullet">
///   <item><description><see cref="Info"/> — observation worth logging; no action required.</description></item>
///   <item><description><see cref="Warnung"/> — degraded copy/extract output (mojibake, missing ToUnicode).</description></item>
///   <item><description><see cref="Fehler"/> — corruption or a structural problem (e.g. missing FontDescriptor).</description></item>
/// </list>
/// </summary>
public enum FontHealthSeverity
{
    /// <summary>
    /// Members ascend in severity, so an ordinal comparison such as &gt;= Warnung ranks findings.
    /// </summary>
    Info,
    Warnung,
    Fehler,
}
