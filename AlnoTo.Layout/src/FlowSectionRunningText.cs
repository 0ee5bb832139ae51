using System;

namespace AlnoTo.Layout;

/// <summary>
/// The text of a page's header and footer zones.
/// </summary>
public sealed record FlowSectionRunningText : IEquatable<FlowSectionRunningText>
{
    /// <summary>
    /// Gets the header's left zone text.
    /// </summary>
    public string HeaderLeft
    {
        // Zone properties have no initializer, so any zone left unset is null despite the
        // non-nullable type. IsEmpty and Zone both treat null as empty.
        get;
        init;
    }

    /// <summary>
    /// Gets the header's center zone text.
    /// </summary>
    public string HeaderCenter
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the header's right zone text.
    /// </summary>
    public string HeaderRight
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the footer's left zone text.
    /// </summary>
    public string FooterLeft
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the footer's center zone text.
    /// </summary>
    public string FooterCenter
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the footer's right zone text.
    /// </summary>
    public string FooterRight
    {
        // Zone's discard arm maps every value not listed, including an undefined value cast to
        // FlowSectionZone, to this zone.
        get;
        init;
    }

    /// <summary>
    /// Gets a value indicating whether every zone is empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(this.HeaderLeft)
        && string.IsNullOrEmpty(this.HeaderCenter)
        && string.IsNullOrEmpty(this.HeaderRight)
        && string.IsNullOrEmpty(this.FooterLeft)
        && string.IsNullOrEmpty(this.FooterCenter)
        && string.IsNullOrEmpty(this.FooterRight);

    /// <summary>
    /// Gets the text of the zone identified by <paramref name="zone"/>,
    /// treating <see langword="null"/> as empty.
    /// </summary>
    /// <param name="zone">The zone to look up.</param>
    /// <returns>The zone's text, or <see cref="string.Empty"/> if unset.</returns>
    public string Zone(FlowSectionZone zone) => zone switch
    {
        FlowSectionZone.HeaderLeft => this.HeaderLeft,
        FlowSectionZone.HeaderCenter => this.HeaderCenter,
        FlowSectionZone.HeaderRight => this.HeaderRight,
        FlowSectionZone.FooterLeft => this.FooterLeft,
        FlowSectionZone.FooterCenter => this.FooterCenter,
        _ => this.FooterRight,
    } ?? string.Empty;
}
