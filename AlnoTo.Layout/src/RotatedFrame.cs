using System;
using System.Collections.Generic;

using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>A single line of text turned a quarter turn, clockwise or counter-clockwise. Its
/// frame takes the line's height as width and the line's length as height.</summary>
public sealed class RotatedFrame : LayoutObject
{
    private readonly TextFrame textFrame;
    private readonly TextStyle style;
    private readonly string printedText;
    private readonly double angle;
    /// <summary>
    /// Set only by Layout. Before that, FrameSize has no positive extent and Draw returns early.
    /// </summary>
    private Size rotatedMeasure;

    /// <summary>Creates the frame for <paramref name="text"/>; line breaks are replaced by spaces.
    /// <paramref name="clockwise"/> selects the direction of the turn.</summary>
    public RotatedFrame(string text, TextStyle style, bool clockwise)
    {
        ArgumentNullException.ThrowIfNull(text, nameof(text));
        ArgumentNullException.ThrowIfNull(style, nameof(style));
        this.style = style;
        // Replaces each character separately, so CRLF becomes two spaces.
        this.printedText = text.Replace('\n', ' ').Replace('\r', ' ');
        this.angle = clockwise ? -90.0 : 90.0;
        this.textFrame = new TextFrame(this.printedText, style) { Sizing = SizingMode.AutoSize };
    }

    /// <summary>The inner text frame that holds the line.</summary>
    public override System.Collections.Generic.IEnumerable<LayoutObject> Children => new[] { (LayoutObject)this.textFrame };

    /// <summary>The line as printed, without line breaks.</summary>
    public string Text => this.printedText;

    /// <summary>The style of the line.</summary>
    public TextStyle Style => this.style;

    /// <summary><c>true</c> when the line is turned clockwise, as given to the constructor.</summary>
    public bool Clockwise => this.angle < 0.0;

    /// <summary>
    /// Copies text, style reference and direction; layout state is rebuilt on the next Layout.
    /// </summary>
    public override LayoutObject Clone() => new RotatedFrame(this.printedText, this.style, this.angle < 0.0);

    public override LayoutResult Layout(Size available)
    {
        var measure = StyleFontResolver.MeasureFor(this.style, this.textFrame.Fonts);
        // At least 1 plus 4 of slack keeps the measured line from wrapping: a measure of 80 gives
        // 84.
        double length = Math.Max(1.0, measure(this.printedText)) + 4.0;
        this.textFrame.X = 0.0;
        this.textFrame.Y = 0.0;
        // Unbounded height, since the line's height is whatever the text frame needs.
        var inner = this.textFrame.Layout(new Size(length, double.PositiveInfinity));
        this.rotatedMeasure = inner.NeededSize;

        // Turned a quarter turn, the line's height becomes the frame width and its length the frame height.
        var size = new Size(this.rotatedMeasure.Height, this.rotatedMeasure.Width);
        // A line measuring 84 by 14 gives a frame 14 wide and 84 high.
        this.FrameSize = size;
        return new LayoutResult(size, size, null);
    }

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas, nameof(canvas));
        double absoluteX = originX + this.X, absoluteY = originY + this.Y;
        double w = this.FrameSize.Width, h = this.FrameSize.Height;
        if (!double.IsFinite(absoluteX) || !double.IsFinite(absoluteY)
            || w <= 0 || h <= 0 || !double.IsFinite(this.rotatedMeasure.Width) || !double.IsFinite(this.rotatedMeasure.Height)) return;

        // Rotate about the frame centre and draw the upright text centred on it.
        double cx = absoluteX + w / 2.0, cy = absoluteY + h / 2.0;
        // Centres the upright text on the frame centre. A 14 by 84 frame at the origin has centre
        // (7, 42), which gives dx = -35 and dy = 35.
        double dx = cx - this.rotatedMeasure.Width / 2.0, dy = cy - this.rotatedMeasure.Height / 2.0;
        canvas.Save();
        // Save and Restore limit the rotation to this frame's text.
        canvas.RotateAround(this.angle, cx, cy);
        this.textFrame.Draw(canvas, dx, dy);
        canvas.Restore();
    }
}
