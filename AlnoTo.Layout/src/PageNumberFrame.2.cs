/*
 * Wraps an inner TextFrame whose text is the format with its placeholders replaced; until
 * SetPageContext runs, that text is the raw format. Layout and Draw first push this frame's
 * position and size onto the inner frame and then delegate to it, so the inner frame always
 * follows the wrapper's geometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>Rahmen für Seitennummern, dessen Text über <see cref="SetPageContext"/> aus dem Format mit <c>{page}</c> und <c>{total}</c> gebildet wird.</summary>
public sealed class PageNumberFrame : LayoutObject
{
    public const string PagePlaceholder = "{page}";
    public const string TotalPlaceholder = "{total}";
    private TextFrame _inner;
    public PageNumberFrame(string format = PagePlaceholder, TextStyle? style = null)
    {
        ArgumentNullException.ThrowIfNull(format);
        Format = format;
        Style = style ?? new TextStyle();
        _inner = new TextFrame(format, Style);
    }
    public string Format { get; }
    public TextStyle Style { get; }
    public string ResolvedText => _inner.Text;
    public bool NeedsTotal => Format.Contains(TotalPlaceholder, StringComparison.Ordinal);
    public void SetPageContext(string pageLabel, int totalPages)
    {
        // For example, format "Seite {page} von {total}" with label "3" and 12 pages gives "Seite
        // 3 von 12"; the total uses invariant culture.
        var text = Format.Replace(PagePlaceholder, pageLabel, StringComparison.Ordinal).Replace(TotalPlaceholder, totalPages.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
        // Unchanged text keeps the current inner frame and its layout state.
        if (string.Equals(text, _inner.Text, StringComparison.Ordinal)) return;
        var fonts = _inner.Fonts; var tabStops = _inner.DocumentTabStops;
        // The inner frame is rebuilt rather than edited, so fonts, tab stops, position, size and
        // sizing are carried over from the old one.
        _inner = new TextFrame(text, Style) { Fonts = fonts, DocumentTabStops = tabStops, X = X, Y = Y, FrameSize = FrameSize, Sizing = Sizing };
    }
    public override IEnumerable<LayoutObject> Children => new[] { _inner };
    /// <summary>
    /// The copy's inner frame starts again from the raw format, so the resolved page text is not
    /// copied.
    /// </summary>
    public override LayoutObject Clone() { var c = new PageNumberFrame(Format, Style); CopyBaseTo(c); return c; }
    public override LayoutResult Layout(Size available) { _inner.X = X; _inner.Y = Y; _inner.FrameSize = FrameSize; _inner.Sizing = Sizing; return _inner.Layout(available); }
    public override void Draw(IZeichenflaeche canvas, double originX, double originY) { _inner.X = X; _inner.Y = Y; _inner.FrameSize = FrameSize; _inner.Draw(canvas, originX, originY); }
}
