namespace Wellavik.PDFTools.Archives.Iso;

/// <summary>
/// Optionen für die Erstellung eines UDF-Volumens.
/// </summary>
public sealed record UdfWriteOptions(
    string Label = "WELLAVIK",
    DateTimeOffset? Zeitpunkt = null);
