using System;
using System.Collections.Generic;
using System.Globalization;
using AlnoTo.Fonts;

namespace AlnoTo.Layout;

/// <summary>
/// Text frame that resolves <c>{page}</c> and <c>{total}</c> placeholders to the current page
/// label and total page count. Lay it down once with placeholders and call
/// <see cref="SetPageContext"/> to rewrite the displayed text per page.
/// </summary>
public sealed class PageNumberFrame : LayoutObject
{
    /// <summary>Format placeholder for the page label, "{page}".</summary>
    public const string PagePlaceholder = "{page}";

    /// <summary>Format placeholder that resolves to the total page count.</summary>
    public const string TotalPlaceholder = "{total}";

    private TextFrame _innerFrame;
    private readonly string _format;
    private readonly TextStyle _style;

    /// <summary>Builds a page number frame. <paramref name="format"/> is the template whose
    /// placeholders are replaced with the current page label and total page count.
    /// <paramref name="style"/> styles the underlying <see cref="TextFrame"/>.</summary>
    public PageNumberFrame(string format = PagePlaceholder, TextStyle? style = null)
    {
        ArgumentNullException.ThrowIfNull(format);
        _format = format;
        _style = style ?? new TextStyle(StandardFont.Helvetica, 12);
        // Until the first SetPageContext call, the inner frame shows the raw format with its
        // placeholders.
        _innerFrame = new TextFrame(format, Style);
    }

    /// <summary>The text template containing optional placeholders. The default is
    /// <see cref="PagePlaceholder"/>.</summary>
    public string Format => _format;

    /// <summary>The style used to render the resolved text. Fixed at construction.</summary>
    public TextStyle Style => _style;

    /// <summary>The currently resolved text. Updated by <see cref="SetPageContext"/>; reading
    /// before the first page context is set returns the unresolved format.</summary>
    public string ResolvedText => _innerFrame.Text;

    /// <summary>True when the format string references the total page count placeholder.</summary>
    public bool NeedsTotal => Format.Contains(TotalPlaceholder, StringComparison.Ordinal);

    /// <inheritdoc />
    public override IEnumerable<LayoutObject> Children => new[] { _innerFrame };

    /// <summary>Replaces the placeholders in the format with the supplied page label and total
    /// page count, rebuilding the inner <see cref="TextFrame"/> when the resolved text changes.</summary>
    public void SetPageContext(string pageLabel, int totalPages)
    {
        // The page label is substituted first, so a "{total}" inside the label is replaced as
        // well. For "Page {page} of {total}" with label "iv" and 12 pages, the result is "Page iv
        // of 12". The invariant culture keeps the digits the same under any current culture.
        string resolved = _format
            .Replace(PagePlaceholder, pageLabel, StringComparison.Ordinal)
            .Replace(TotalPlaceholder, totalPages.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
        // When the text is unchanged, the existing inner frame and its layout state are kept.
        if (string.Equals(resolved, _innerFrame.Text, StringComparison.Ordinal)) return;

        // These are read from the outgoing frame so the rebuilt one keeps the fonts and tab stops
        // assigned to it.
        FontLibrary? preservedFonts = _innerFrame.Fonts;
        TabStopSettings preservedTabs = _innerFrame.DocumentTabStops;
        // Position, size and sizing are copied so the new frame matches this one even before the
        // next Layout call.
        _innerFrame = new TextFrame(resolved, Style)
        {
            Fonts = preservedFonts,
            DocumentTabStops = preservedTabs,
            X = X,
            Y = Y,
            FrameSize = FrameSize,
            Sizing = Sizing,
        };
    }

    /// <inheritdoc />
    public override LayoutObject Clone()
    {
        // The clone starts from the unresolved format and shows placeholders until its own
        // SetPageContext call.
        PageNumberFrame clone = new(Format, Style);
        CopyBaseTo(clone);
        return clone;
    }

    /// <inheritdoc />
    public override LayoutResult Layout(Size available)
    {
        // Mirror our position/size onto the inner frame so subsequent Draw calls reflect any
        // changes that happened since the last layout pass.
        _innerFrame.X = X;
        _innerFrame.Y = Y;
        _innerFrame.FrameSize = FrameSize;
        _innerFrame.Sizing = Sizing;
        return _innerFrame.Layout(available);
    }

    /// <inheritdoc />
    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        // Position and size are synced again so moves made after Layout still draw at the current
        // place.
        _innerFrame.X = X;
        _innerFrame.Y = Y;
        _innerFrame.FrameSize = FrameSize;
        _innerFrame.Draw(canvas, originX, originY);
    }
}
