namespace AlnoTo.Layout;

/// <summary>
/// Ein benutzerdefiniertes Datenfeld am Visio-Shape mit Name, Beschriftung
/// und Wert sowie optionalem Prompt, Typ, Format und Sortierschluessel.
/// </summary>
public sealed record VisioShapeDatum(string Name, string Label, string Value)
{
    public string? Prompt { get; init; }

    /// <summary>
    /// Defaults to 0 when not set. Unset string fields stay null.
    /// </summary>
    public int Type { get; init; }

    public string? Format { get; init; }

    public string? SortKey { get; init; }
}
