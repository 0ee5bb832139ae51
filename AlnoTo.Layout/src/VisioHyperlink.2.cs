namespace AlnoTo.Layout;

/// <summary>
/// Ein Hyperlink am Visio-Shape.
/// </summary>
public sealed record VisioHyperlink(string Name, string Address)
{
    /// <summary>Beschreibungstext des Links.</summary>
    public string? Description { get; init; }

    /// <summary>Unteradresse (Bookmark, Zeilennummer).</summary>
    public string? SubAddress { get; init; }

    /// <summary>Zielrahmen oder Unterdokument.</summary>
    public string? Frame { get; init; }

    /// <summary>In neuem Fenster oeffnen (Visios NewWindow-Schalter).</summary>
    public bool NewWindow { get; init; }

    /// <summary>Standard-Link (Visios IsDefault).</summary>
    public bool IsDefault { get; init; }
}
