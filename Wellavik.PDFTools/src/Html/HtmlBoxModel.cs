using System.Collections.Generic;
using AlnoTo.Layout;

namespace Wellavik.PDFTools.Html
{
    /// <summary>
    /// Box-Eigenschaften einer HTML-Box.
    /// </summary>
    internal sealed record HtmlBoxModel
    {
        /// <summary>
        /// Shared default with every property unset. A `with` expression returns a new record, so
        /// deriving from None leaves this instance unchanged.
        /// </summary>
        public static HtmlBoxModel None { get; } = new();

        /// <summary>
        /// Margin/Padding/Border/Background der Box.
        /// </summary>
        public BoxInsets Margin { get; init; } = BoxInsets.Zero;
        public bool MarginLeftAuto { get; init; }
        public bool MarginRightAuto { get; init; }
        /// <summary>
        /// Padding makes the box visible only when its Vertical or Horizontal total is above zero.
        /// </summary>
        public BoxInsets Padding { get; init; } = BoxInsets.Zero;
        public HtmlBorderEdge BorderTop { get; init; }
        public HtmlBorderEdge BorderRight { get; init; }
        public HtmlBorderEdge BorderBottom { get; init; }
        public HtmlBorderEdge BorderLeft { get; init; }
        /// <summary>
        /// Null means no background color. Any non-null list makes HasVisibleBox true, even an
        /// empty one.
        /// </summary>
        public IReadOnlyList<double>? BackgroundColor { get; init; }
        /// <summary>
        /// A gradient makes HasVisibleBox true even without a color.
        /// </summary>
        public FrameGradient? BackgroundGradient { get; init; }
        /// <summary>
        /// Any non-null URL makes HasVisibleBox true, whatever its content.
        /// </summary>
        public string? BackgroundImageUrl { get; init; }
        public ImageFit BackgroundImageFit { get; init; } = ImageFit.Cover;
        public ImageAnchor BackgroundImageAnchor { get; init; } = ImageAnchor.Center;
        public BackgroundRepeat BackgroundImageRepeat { get; init; }
        /// <summary>
        /// A conic gradient also counts as a visible background.
        /// </summary>
        public ConicGradient? BackgroundConic { get; init; }

        /// <summary>
        /// Explizite Breite der Box: 0 = nicht gesetzt.
        /// </summary>
        public double Width { get; init; }

        /// <summary>
        /// Anteil am Seiten-Inhaltsbereich (z.B. 0.5 = 50%); 0 = nicht gesetzt.
        /// </summary>
        public double WidthPercent { get; init; }

        /// <summary>
        /// true wenn margin-top und/oder margin-bottom explizit gesetzt sind
        /// (auch = 0).
        /// </summary>
        public bool VerticalMarginSet { get; init; }

        /// <summary>
        /// min-width / max-width / min-height in Punkt; 0 = nicht gesetzt.
        /// </summary>
        public double MinWidth { get; init; }
        /// <summary>
        /// As with MinWidth, 0 means unset. Any value above 0 makes HasVisibleBox true, and
        /// negative values never do.
        /// </summary>
        public double MaxWidth { get; init; }
        public double MinHeight { get; init; }

        /// <summary>
        /// Hoehe / max-height der Box in Punkt; 0 = nicht gesetzt.
        /// </summary>
        public double Height { get; init; }
        /// <summary>
        /// A MaxHeight above 0 alone is enough to make the box visible.
        /// </summary>
        public double MaxHeight { get; init; }

        /// <summary>
        /// Schatten der Box aus box-shadow.
        /// </summary>
        public TableShadow? Shadow { get; init; }

        /// <summary>
        /// Eckenradius in Punkt; 0 = nicht gesetzt.
        /// </summary>
        public double CornerRadius { get; init; }
        /// <summary>
        /// HasVisibleBox ignores corner radii, OutlineOffset, Margin, Projective, TransformList and
        /// the CSS transform properties. A box that sets only these counts as not visible.
        /// </summary>
        public double[]? CornerRadiiPoints { get; init; }
        public double[]? CornerRadiiPercent { get; init; }
        /// <summary>
        /// Outline counts toward HasVisibleBox through IsVisible, just like the four border edges.
        /// </summary>
        public HtmlBorderEdge Outline { get; init; }
        public double OutlineOffset { get; init; }

        /// <summary>
        /// Visuelles Transform des Box-Inhalts.
        /// </summary>
        public BoxTransform? Transform { get; init; }

        /// <summary>
        /// Projektive Transformation des Container-Inhalts.
        /// </summary>
        public BoxProjection? Projective { get; init; }

        /// <summary>CSS <c>transform-origin</c> als Anteil der Box (0.5/0.5 = Box-Mitte).</summary>
        public double TransformOriginX { get; init; } = 0.5;
        /// <summary>
        /// Together with TransformOriginX this gives the box center. For example, 0.5 on a 200pt
        /// high box places the origin 100pt into the box.
        /// </summary>
        public double TransformOriginY { get; init; } = 0.5;

        /// <summary><c>transform:</c>-Funktionen in Quellreihenfolge.
        /// Leer = transform: none.</summary>
        public IReadOnlyList<CssTransformFunction>? TransformList { get; init; }

        /// <summary>CSS Transform Module 2 <c>translate</c> style property.</summary>
        public CssTransformFunction? TranslateProperty { get; init; }

        /// <summary>CSS Transform Module 2 <c>rotate</c> style property.</summary>
        public CssTransformFunction? RotateProperty { get; init; }

        /// <summary>CSS Transform Module 2 <c>scale</c> style property.</summary>
        public CssTransformFunction? ScaleProperty { get; init; }

        /// <summary>CSS <c>transform-origin</c>.</summary>
        public CssTransformOrigin TransformOrigin { get; init; } = CssTransformOrigin.Center;

        /// <summary>CSS <c>perspective()</c> function length oder <c>perspective</c> property length.</summary>
        public double? Perspective { get; init; }

        /// <summary>CSS <c>perspective-origin</c>, fraction of the box size.</summary>
        public double PerspectiveOriginX { get; init; } = 0.5;
        /// <summary>
        /// Works like TransformOriginY. For example, 0.5 on a 300pt high box places the perspective
        /// origin 150pt into the box.
        /// </summary>
        public double PerspectiveOriginY { get; init; } = 0.5;

        /// <summary>CSS <c>transform-style: preserve-3d</c>.</summary>
        public bool Preserve3d { get; init; }

        /// <summary>Container-Transform im 3D-Raum.</summary>
        internal CssMatrix4? SceneMatrix { get; init; }

        /// <summary><c>backface-visibility: hidden</c> der Container-Box.</summary>
        public bool BackfaceHidden { get; init; }

        /// <summary>true sobald der Container <c>transform:</c>, <c>translate</c>, <c>rotate</c> oder <c>scale</c> traegt.</summary>
        public bool HasTransformInput =>
            (TransformList is { Count: > 0 } || TranslateProperty != null || RotateProperty != null || ScaleProperty != null);

        /// <summary>
        /// <c>true</c> = der Overflow wird auf die Boxflaeche beschnitten;
        /// false = sichtbarer Overflow.
        /// </summary>
        public bool ClipOverflow { get; init; }

        /// <summary>
        /// <c>box-sizing: border-box</c>.
        /// </summary>
        public bool BorderBox { get; init; }

        /// <summary>
        /// <c>clip-path</c> der Box (z.B. polygon()/circle()/inset()).
        /// </summary>
        public ClipShape? ClipPath { get; init; }

        /// <summary>
        /// true wenn die Box etwas Sichtbares traegt: Hintergrund, Rahmen, Outline, Padding,
        /// Schatten, Transform, Clipping oder Abmessungen.
        /// </summary>
        public bool HasVisibleBox =>
            BackgroundColor != null || BackgroundGradient != null || BackgroundConic != null ||
            BackgroundImageUrl != null ||
            BorderTop.IsVisible || BorderRight.IsVisible || BorderBottom.IsVisible || BorderLeft.IsVisible || Outline.IsVisible
            || Padding.Vertical > 0 || Padding.Horizontal > 0 || Shadow != null
            || Transform != null || ClipPath != null || ClipOverflow
            || Width > 0 || MinWidth > 0 || MaxWidth > 0 || MinHeight > 0 || Height > 0
            || MaxHeight > 0;
    }
}
