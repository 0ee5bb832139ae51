namespace AlnoTo.Layout;

/// <summary>
/// Der Bericht zu einem aufgelösten Stil: Absatzformat und Zeichenformat, dazu die
/// lokal überschriebenen Eigenschaften.
/// </summary>
public sealed record StyleOverrideReport
{
    /// <summary>Das Absatzformat; ohne Angabe gilt das Standardabsatzformat.</summary>
    public string? ParagraphStyle { get; init; }

    /// <summary>Das Zeichenformat, falls eines angewendet wurde.</summary>
    public string? CharacterStyle { get; init; }

    /// <summary>Die lokal überschriebenen Eigenschaften in der Reihenfolge ihrer Anwendung.</summary>
    public IReadOnlyList<string> OverriddenProperties { get; init; } = Array.Empty<string>();

    /// <summary>Ob Eigenschaften lokal überschrieben wurden.</summary>
    public bool HasOverrides => OverriddenProperties.Count > 0;

    /// <summary>„+", wenn Eigenschaften lokal überschrieben wurden, sonst leer.</summary>
    public string Marker => HasOverrides ? "+" : string.Empty;

    /// <summary>Anzeigename: Absatzformat, gegebenenfalls „ / " und Zeichenformat, dazu die Markierung.</summary>
    public string DisplayName =>
        (ParagraphStyle ?? Layout.StyleCatalog.DefaultParagraphStyleName)
        + (CharacterStyle is null ? string.Empty : " / " + CharacterStyle)
        + Marker;

    /// <summary>Der Anzeigename, bei Abweichungen mit der Liste der überschriebenen Eigenschaften.</summary>
    public override string ToString() => HasOverrides
        ? $"{DisplayName} ({string.Join(", ", OverriddenProperties)})"
        : DisplayName;
}

/// <summary>
/// Ein aufgelöster Stil mit seinem Bericht.
/// </summary>
public sealed record ResolvedStyle(TextStyle Style, StyleOverrideReport Report);
