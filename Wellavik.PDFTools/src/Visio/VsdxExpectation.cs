namespace Wellavik.PDFTools.Visio;

/// <summary>Beschreibung einer an einer VSDX-Datei geforderten Eigenschaft.</summary>
/// <param name="ShapeName">Der genaue Bezeichner der Form.</param>
/// <param name="TextStartsWith">Der erwartete Textanfang der Form.</param>
/// <param name="ExpectedTextLines">Die an der Form erwarteten Textzeilen.</param>
/// <param name="ExpectedXIn">Erwartete horizontale Lage in Zoll.</param>
/// <param name="ExpectedYIn">Erwartete vertikale Lage in Zoll.</param>
/// <param name="ExpectedWidthIn">Erwartete Breite in Zoll.</param>
/// <param name="ExpectedHeightIn">Erwartete Höhe in Zoll.</param>
/// <param name="ToleranceIn">Zulässige Abweichung für die Maßangaben in Zoll; Vorgabe 0,05 Zoll.</param>
public sealed record VsdxExpectation(
    string? ShapeName = null,
    string? TextStartsWith = null,
    IReadOnlyList<string>? ExpectedTextLines = null,
    double? ExpectedXIn = null,
    double? ExpectedYIn = null,
    double? ExpectedWidthIn = null,
    double? ExpectedHeightIn = null,
    double ToleranceIn = 0.05);
