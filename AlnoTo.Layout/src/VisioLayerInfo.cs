namespace AlnoTo.Layout;

/// <summary>
/// Plattformübergreifende Layer-Info.
/// </summary>
public sealed record VisioLayerInfo(string Name)
{
    /// <summary>Gibt die Farbkomponenten zurück.</summary>
    public IReadOnlyList<double>? Color { get; init; }

    /// <summary>Gibt die Transparenz zurück.</summary>
    public double ColorTransparency { get; init; }

    /// <summary>Gibt <see langword="true"/> zurück, wenn der Layer aktiv ist.</summary>
    public bool Active { get; init; }

    /// <summary>Gibt <see langword="true"/> zurück, wenn Fang aktiviert ist.</summary>
    public bool Snap { get; init; } = true;

    /// <summary>Gibt <see langword="true"/> zurück, wenn Verbindungsklebebilder aktiv sind.</summary>
    public bool Glue { get; init; } = true;
}

/// <summary>
/// Plattformübergreifende Seiteninfo.
/// </summary>
public sealed class VisioPageInfo
{
    /// <summary>Gibt die Layer zurück.</summary>
    public IList<VisioLayerInfo> Layers { get; } = new List<VisioLayerInfo>();

    /// <summary>Gibt <see langword="true"/> zurück, wenn keine Layer vorhanden sind.</summary>
    public bool IsEmpty => Layers.Count == 0;
}
