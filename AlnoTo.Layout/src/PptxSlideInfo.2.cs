namespace AlnoTo.Layout;

/// <summary>Ein Kommentar einer Folie — Autor und Text.</summary>
public sealed record PptxSlideComment(string Author, string Text);

/// <summary>
/// Nicht-grafische Metadaten einer Folie (PptxSlideInfo): Redner-Notizen, ausgeblendete Folien,
/// Übergangseffekt (p:transition), Animationen (p:timing), Kommentare, Hintergrund und Layout.
/// </summary>
public sealed class PptxSlideInfo
{
    public string? Notes { get; set; }

    public bool Hidden { get; set; }

    /// <summary>Das p:transition-Element als XML — null bei fehlendem Übergang.</summary>
    public string? TransitionXml { get; set; }

    /// <summary>Das p:timing-Element als XML — null ohne Animationen.</summary>
    public string? TimingXml { get; set; }

    /// <summary>
    /// The list is get-only and created with the object, so it is never null; callers add to it.
    /// </summary>
    public IList<PptxSlideComment> Comments { get; } = new List<PptxSlideComment>();

    /// <summary>Hintergrund der Folie, CSS-Hex ('#RRGGBB') — p:cSld/p:bg.</summary>
    public string? BackgroundFillHex { get; set; }

    /// <summary>Index des benutzten Folienlayouts, 0-basiert.</summary>
    public int LayoutIndex { get; set; }

    /// <summary>
    /// LayoutIndex 0 counts as the default, so a slide on the first layout with nothing else set
    /// reports empty.
    /// </summary>
    public bool IsEmpty =>
        Notes is null && !Hidden && TransitionXml is null && TimingXml is null && BackgroundFillHex is null && Comments.Count == 0 && LayoutIndex == 0;
}
