namespace AlnoTo.Html;

/// <summary>Represents the computed CSS position property without browser scrolling or isolated-layer behavior.</summary>
public enum HtmlPosition
{
    /// <summary>Indicates the element participates in its parent formatting context without offsets.</summary>
    Static,
    /// <summary>Indicates normal flow with offsets applied relative to the element's own position.</summary>
    Relative,
    /// <summary>Indicates removal from normal flow and placement against a containing or ancestor box.</summary>
    Absolute,
    /// <summary>Indicates placement against the current page area.</summary>
    Fixed,
    /// <summary>Indicates current-page geometry from static until host scroll events arrive.</summary>
    Sticky,
}
