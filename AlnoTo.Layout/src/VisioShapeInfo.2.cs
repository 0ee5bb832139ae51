namespace AlnoTo.Layout;

/// <summary>
/// Plattformübergreifende Formeinfo für eine Visio-Form.
/// </summary>
public sealed class VisioShapeInfo
{
    /// <summary>Gibt die Shape-ID zurück.</summary>
    public string? ShapeId { get; set; }

    /// <summary>Gibt den Geometrie-Index zurück.</summary>
    public int GeometryIndex { get; set; }

    /// <summary>Gibt die ID des Masters zurück.</summary>
    public string? MasterId { get; set; }

    /// <summary>Gibt den Namen des Masters zurück.</summary>
    public string? MasterName { get; set; }

    /// <summary>Gibt den Connector zurück.</summary>
    public VisioConnectorLink? Connector { get; set; }

    /// <summary>Gibt die ShapeData-Einträge zurück.</summary>
    public IList<VisioShapeDatum> ShapeData { get; } = new List<VisioShapeDatum>();

    /// <summary>Gibt die Hyperlinks zurück.</summary>
    public IList<VisioHyperlink> Hyperlinks { get; } = new List<VisioHyperlink>();

    /// <summary>Gibt die Verbindungspunkte zurück.</summary>
    public IList<VisioConnectionPoint> ConnectionPoints { get; } = new List<VisioConnectionPoint>();

    /// <summary>Gibt die Textfelder zurück.</summary>
    public IList<VisioTextField> Fields { get; } = new List<VisioTextField>();

    /// <summary>Gibt die Theme-Referenz zurück.</summary>
    public VisioThemeReference? Theme { get; set; }

    /// <summary>Gibt die Reflexion zurück.</summary>
    public VisioReflection? Reflection { get; set; }

    /// <summary>Gibt die Extrusionseffektwerte zurück.</summary>
    public VisioExtrusion? Extrusion { get; set; }

    /// <summary>Gibt <see langword="true"/> zurück, wenn alle Properties leer sind.</summary>
    public bool IsEmpty => ShapeId == null && MasterId == null && MasterName == null
        && GeometryIndex == 0 && ShapeData.Count == 0 && Hyperlinks.Count == 0
        && ConnectionPoints.Count == 0 && Fields.Count == 0 && Connector == null
        && Theme == null && Reflection == null && Extrusion == null;
}
