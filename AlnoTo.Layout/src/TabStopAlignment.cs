using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>Alignment of text at or after a TAB stop, relative to the stop position.</summary>
public enum TabStopAlignment
{
    /// <summary>Text reads rightwards from the stop.</summary>
    Left,
    /// <summary>Text ends at the stop.</summary>
    Right,
    /// <summary>Text is centered on the stop.</summary>
    Center,
    /// <summary>
    /// Text aligns at a configurable <see cref="TabStop.DecimalChar"/>
    /// (commonly <c>'.'</c> or <c>','</c>).
    /// </summary>
    Decimal,
}
