namespace AlnoTo.Layout;

/// <summary>
/// Kopf- und Fußzeilen-Inhalt einer Seite, in den sechs Feldern aus
/// <see cref="FlowSectionZone"/>.
/// </summary>
public sealed record FlowSectionRunningText
{
    /// <summary>
    /// Null and empty text count alike here: Zone returns an empty string for null, and IsEmpty is
    /// true only when all six fields are null or empty.
    /// </summary>
    public string? HeaderLeft { get; init; }
    public string? HeaderCenter { get; init; }
    public string? HeaderRight { get; init; }
    public string? FooterLeft { get; init; }
    public string? FooterCenter { get; init; }
    /// <summary>
    /// Zone maps every zone value not matched above to this field, including values outside the
    /// defined zones.
    /// </summary>
    public string? FooterRight { get; init; }

    /// <summary>Liest das Feld zu einer Zone; ein fehlendes Feld ergibt einen leeren Text.</summary>
    public string Zone(FlowSectionZone zone) => (zone switch
    {
        FlowSectionZone.HeaderLeft => HeaderLeft,
        FlowSectionZone.HeaderCenter => HeaderCenter,
        FlowSectionZone.HeaderRight => HeaderRight,
        FlowSectionZone.FooterLeft => FooterLeft,
        FlowSectionZone.FooterCenter => FooterCenter,
        _ => FooterRight,
    }) ?? string.Empty;

    /// <summary><see langword="true"/> wenn in keinem der sechs Felder etwas steht.</summary>
    public bool IsEmpty =>
        string.IsNullOrEmpty(HeaderLeft) && string.IsNullOrEmpty(HeaderCenter)
        && string.IsNullOrEmpty(HeaderRight) && string.IsNullOrEmpty(FooterLeft)
        && string.IsNullOrEmpty(FooterCenter) && string.IsNullOrEmpty(FooterRight);
}
