#nullable enable

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Harte Umfangsgrenzen des XML-Aufbaus im Ressourcenschutz (IMPLEMENTATION §24.5).
/// </summary>
public sealed class SvgLimits
{
    /// <summary>Grenze der Elementschachtelungstiefe.</summary>
    public int MaxDepth { get; init; } = 100;

    /// <summary>Grenze der erzeugten Elementknoten.</summary>
    public int MaxElements { get; init; } = 100000;

    /// <summary>Grenze der Zeichenzahl des Dokuments.</summary>
    public long MaxCharacters { get; init; } = 64L * 1024 * 1024;

    /// <summary>Grenze der Segmente einer Pfadkette.</summary>
    public int MaxPathSegments { get; init; } = 200000;

    /// <summary>Grenze der Verwendungstiefe.</summary>
    public int MaxUseDepth { get; init; } = 10;

    /// <summary>Grenze der gezeichneten Elemente.</summary>
    public int MaxDrawnElements { get; init; } = 200000;
}

/// <summary>Ein Marker-Sockel: Ecke samt eintretender und austretender Richtung (§24.7).</summary>
public readonly record struct SvgMarkerEcke(
    double X, double Y, double In, double Out, bool HasIn, bool HasOut);
