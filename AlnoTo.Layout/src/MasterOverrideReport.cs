using System.Collections.Generic;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// Query result: a page's master and its per-page overridden and hidden master items —
/// "which master does this page belong to and what does it override".
/// </summary>
public sealed record MasterOverrideReport
{
    /// <summary>Display name of a page that carries no master.</summary>
    public const string NoMasterPageName = "[Keine]";

    /// <summary>Name of the page's master, or <c>null</c> when the page carries none.</summary>
    public string? MasterPage { get; init; }

    /// <summary>Master items the page overrides.</summary>
    public IReadOnlyList<string> OverriddenItems { get; init; } = [];

    /// <summary>Master items the page hides.</summary>
    public IReadOnlyList<string> HiddenItems { get; init; } = [];

    /// <summary>Whether the page carries any override or hidden item.</summary>
    public bool HasOverrides => OverriddenItems.Count > 0 || HiddenItems.Count > 0;

    /// <summary>Marker appended to the display name when the page carries overrides; empty otherwise.</summary>
    public string Marker => HasOverrides ? " ★" : string.Empty;

    /// <summary>Compact header label: the master name (or <see cref="NoMasterPageName"/>) plus the <see cref="Marker"/>.</summary>
    public string DisplayName => (this.MasterPage ?? NoMasterPageName) + Marker;

    /// <inheritdoc/>
    public override string ToString()
    {
        // A page with no overrides has no marker, so the bare name is returned without
        // parentheses.
        if (!HasOverrides)
        {
            return DisplayName;
        }

        // There are at most two parts, and HasOverrides guarantees at least one, so the
        // parentheses are never empty.
        List<string> parts = new(2);
        if (OverriddenItems.Count > 0)
        {
            parts.Add("Overrides: " + string.Join(", ", OverriddenItems));
        }

        if (HiddenItems.Count > 0)
        {
            parts.Add("Hidden: " + string.Join(", ", HiddenItems));
        }

        // For example "A ★ (Overrides: Logo, Footer; Hidden: Rule)", or "[Keine] ★ (Hidden: Rule)"
        // when the page has no master.
        return DisplayName + " (" + string.Join("; ", parts) + ")";
    }
}
