namespace AlnoTo.Layout;

/// <summary>
/// Visio-typische Extrusionseffekt-Werte (Depth-Shades).
/// </summary>
public sealed record VisioExtrusion(
    /// <summary>Depth in Punkt.</summary>
    double DepthPt,

    /// <summary>Kontur-Breite in Punkt.</summary>
    double ContourPt,

    /// <summary>Depth-Farbe als HEX-String.</summary>
    string DepthColorHex,

    /// <summary>Kontur-Farbe als HEX-String.</summary>
    string ContourColorHex);
