using System;
using System.Collections.Generic;

namespace AlnoTo.Layout
{
    /// <summary>
    /// Bedingter Rahmen: umschließt einen Inhalt, der nur gemalt wird, wenn
    /// <see cref="Visible"/> gesetzt ist. Mit gesetztem <see cref="Layer"/> wird der Inhalt
    /// in dieses Layer gemalt — der Content bleibt immer im Layout (Platz bleibt reserviert).
    /// </summary>
    public sealed class ConditionalFrame : LayoutObject
    {
        public ConditionalFrame(LayoutObject content)
        {
            ArgumentNullException.ThrowIfNull(content);
            // Only a direct self-reference is rejected.
            if (ReferenceEquals(content, this))
                throw new ArgumentException("Ein bedingter Rahmen kann sich nicht selbst enthalten.", nameof(content));
            Content = content;
        }

        public LayoutObject Content { get; }

        /// <summary>Schaltet den gesamten bedingten Rahmen an/aus.</summary>
        public bool Visible { get; set; } = true;

        /// <summary>
        /// Layer, in das der Inhalt gemalt wird. Ohne Layer wird der Inhalt direkt gemalt.
        /// </summary>
        public PdfLayer? Layer { get; set; }

        /// <summary>
        /// Content is listed even while the frame is hidden.
        /// </summary>
        public override IEnumerable<LayoutObject> Children => new[] { Content };

        public override LayoutResult Layout(Size available)
        {
            // Unsichtbare Rahmen mitlayouten: Platz bleibt reserviert.
            var result = Content.Layout(available);
            FrameSize = Content.FrameSize;
            return result;
        }

        public override LayoutObject Clone()
        {
            var n = new ConditionalFrame(Content.Clone()) { Visible = Visible, Layer = Layer };
            CopyBaseTo(n);
            return n;
        }

        public override void Draw(IZeichenflaeche canvas, double originX, double originY)
        {
            ArgumentNullException.ThrowIfNull(canvas);
            // A hidden frame draws nothing but keeps its reserved space.
            if (!Visible) return;
            double absX = originX + X, absY = originY + Y;
            if (!double.IsFinite(absX) || !double.IsFinite(absY)) return;
            if (Layer is { } layer)
            {
                // Content is drawn between BeginLayer and EndLayer, so everything it paints lands
                // in that layer.
                canvas.BeginLayer(layer);
                Content.Draw(canvas, absX, absY);
                canvas.EndLayer();
            }
            else
                Content.Draw(canvas, absX, absY);
        }

        public override void EmitLinks(IZeichenflaeche canvas, ISprungziele ziele,
            int pageIndex, double originX, double originY, DrawCollectors? collectors = null)
        {
            // The base links go out before the visibility check, so they are emitted even when the
            // frame is hidden. The content's links are emitted only when it is visible.
            base.EmitLinks(canvas, ziele, pageIndex, originX, originY, collectors);
            if (!Visible) return;
            double absX = originX + X, absY = originY + Y;
            if (!double.IsFinite(absX) || !double.IsFinite(absY)) return;
            Content.EmitLinks(canvas, ziele, pageIndex, absX, absY, collectors);
        }
    }
}
