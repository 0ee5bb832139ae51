/*
 * Wraps a single layout object so it can be hidden or drawn inside a PDF layer. Layout always
 * passes through to the content and copies its FrameSize, so a hidden frame still takes up space.
 * Visible only affects drawing and link emission. The content is drawn and linked at this frame's
 * X and Y added to the origin.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public sealed class ConditionalFrame : LayoutObject
{
    private readonly LayoutObject _content;
    private bool _visible = true;
    private PdfLayer? _layer;

    public ConditionalFrame(LayoutObject content)
    {
        _content = content ?? throw new ArgumentNullException(nameof(content));
        if (ReferenceEquals(content, this))
            throw new ArgumentException("A conditional frame cannot wrap itself.", nameof(content));
    }

    /// <summary>The wrapped content.</summary>
    public LayoutObject Content => _content;

    public bool Visible { get => _visible; set => _visible = value; }

    /// <summary>Optional PDF layer that each Draw routes through.</summary>
    public PdfLayer? Layer { get => _layer; set => _layer = value; }

    public override IEnumerable<LayoutObject> Children => [_content];

    public override LayoutResult Layout(Size available)
    {
        var result = _content.Layout(available);
        FrameSize = _content.FrameSize;
        return result;
    }

    public override LayoutObject Clone()
    {
        // The content is cloned deeply, while Visible and Layer are assigned as they are.
        var clone = new ConditionalFrame(_content.Clone()) { Visible = Visible, Layer = Layer };
        CopyBaseTo(clone);
        return clone;
    }

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        // A hidden frame, or one with a non-finite position, draws nothing.
        if (!Visible) return;
        double x = originX + X;
        double y = originY + Y;
        // Skip content with invalid coordinates
        if (!double.IsFinite(x) || !double.IsFinite(y)) return;
        // With a layer set, BeginLayer and EndLayer are paired around the content's drawing.
        if (_layer is not null)
        {
            canvas.BeginLayer(_layer);
            _content.Draw(canvas, x, y);
            canvas.EndLayer();
        }
        else
        {
            _content.Draw(canvas, x, y);
        }
    }

    /// <summary>
    /// Forward hyperlink emission to the wrapped content (but only
    /// when visible — hidden content's links are inert).
    /// </summary>
    public override void EmitLinks(IZeichenflaeche canvas, ISprungziele ziele, int pageIndex,
        double originX, double originY, DrawCollectors collectors = null)
    {
        // The base emission runs even when the frame is hidden; only the content's links are
        // suppressed.
        base.EmitLinks(canvas, ziele, pageIndex, originX, originY, collectors);
        if (!Visible) return;
        double x = originX + X;
        double y = originY + Y;
        if (!double.IsFinite(x) || !double.IsFinite(y)) return;
        Content.EmitLinks(canvas, ziele, pageIndex, x, y, collectors);
    }
}
