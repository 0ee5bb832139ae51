namespace AlnoTo.Layout;

/// <summary>
/// Rueckmeldung an die Seitenliste: zu welcher Master-Seite eine Seite gehoert und ob diese
/// <b>ueberschrieben</b> ist.
/// </summary>
public sealed record MasterOverrideReport
{
    /// <summary>Angezeigter Name, wenn keine Master-Seite zugewiesen ist.</summary>
    public const string NoMasterPageName = "[Keine]";

    /// <summary>Der Bezug der Seite; <c>null</c>, wenn keine Master-Seite zugewiesen ist.</summary>
    public string? MasterPage { get; init; }

    /// <summary>Die <b>ueberschriebenen</b> Master-Seiten-Elemente.</summary>
    public IReadOnlyList<string> OverriddenItems { get; init; } = Array.Empty<string>();

    /// <summary>Die <b>ausgeblendeten</b> Master-Seiten-Elemente.</summary>
    public IReadOnlyList<string> HiddenItems { get; init; } = Array.Empty<string>();

    /// <summary><c>true</c>, wenn ueberschrieben <b>oder</b> ausgeblendet ist.</summary>
    public bool HasOverrides => OverriddenItems.Count > 0 || HiddenItems.Count > 0;

    /// <summary>
    /// Das angehaengte Zeichen <c>+</c>, wenn Elemente ueberschrieben oder ausgeblendet sind.
    /// </summary>
    public string Marker => HasOverrides ? "+" : string.Empty;

    /// <summary>Der Text, der in der Seitenliste gezeigt wird.</summary>
    public string DisplayName => (MasterPage ?? NoMasterPageName) + Marker;

    /// <inheritdoc/>
    public override string ToString()
    {
        // Without overrides the marker is empty, so only the name is returned, "[Keine]" when no
        // master page is set.
        if (!HasOverrides)
        {
            return DisplayName;
        }

        var details = new List<string>(2);
        if (OverriddenItems.Count > 0)
        {
            details.Add("ersetzt: " + string.Join(", ", OverriddenItems));
        }

        if (HiddenItems.Count > 0)
        {
            details.Add("ausgeblendet: " + string.Join(", ", HiddenItems));
        }

        // With master "A", overridden item "x" and hidden item "y", this yields "A+ (ersetzt: x;
        // ausgeblendet: y)".
        return DisplayName + " (" + string.Join("; ", details) + ")";
    }
}
