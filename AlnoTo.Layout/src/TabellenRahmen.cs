/*
 * Describes how table areas and cells are filled and styled. TableAreaFill can only be built
 * through its static factories, and each factory sets exactly one of Color, Gradient, Image, Svg
 * or Conic while leaving the other four null. Fit, Anchor and Repeat keep their defaults (Cover,
 * Center, None) unless the image or SVG factory passes values. TableCell holds a list of layout
 * objects plus mutable styling settings such as backgrounds, borders, padding, shadow and
 * hyphenation. Clone copies the layout objects one by one but carries the styling values over as
 * they are.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Grafik;
using AlnoTo.Text.Hyphenation;

namespace AlnoTo.Layout
{
    public sealed record TableAreaFill
    {
        /// <summary>
        /// Private, so instances come only from the factories below, and no caller can mix several
        /// fill kinds in one object.
        /// </summary>
        private TableAreaFill(
            IReadOnlyList<double>? color,
            FrameGradient? gradient,
            ReadOnlyMemory<byte>? image,
            ImageFit fit = ImageFit.Cover,
            ImageAnchor anchor = ImageAnchor.Center,
            BackgroundRepeat repeat = BackgroundRepeat.None,
            ReadOnlyMemory<byte>? svg = null,
            ConicGradient? conic = null)
        {
            Color = color;
            Gradient = gradient;
            Image = image;
            Fit = fit;
            Anchor = anchor;
            Repeat = repeat;
            Svg = svg;
            Conic = conic;
        }

        public IReadOnlyList<double>? Color { get; }

        public FrameGradient? Gradient { get; }

        public ReadOnlyMemory<byte>? Image { get; }

        public ImageFit Fit { get; }

        public ImageAnchor Anchor { get; }

        public BackgroundRepeat Repeat { get; }

        public ReadOnlyMemory<byte>? Svg { get; }

        public ConicGradient? Conic { get; }

        public static TableAreaFill Konisch(ConicGradient conic)
        {
            ArgumentNullException.ThrowIfNull(conic);
            return new TableAreaFill(null, null, null, conic: conic);
        }

        /// <summary>
        /// Anchor and Repeat stay at Center and None here, because only Fit is forwarded to the
        /// constructor.
        /// </summary>
        public static TableAreaFill SvgBild(ReadOnlyMemory<byte> svgBytes, ImageFit fit = ImageFit.Cover)
            => new(null, null, null, fit, svg: svgBytes);

        /// <summary>
        /// The list is stored as given, so later changes to the caller's list show up in this fill.
        /// </summary>
        public static TableAreaFill Solid(IReadOnlyList<double> color)
        {
            ArgumentNullException.ThrowIfNull(color);
            return new TableAreaFill(color, null, null);
        }

        /// <summary>
        /// This is the only factory that forwards Anchor and Repeat.
        /// </summary>
        public static TableAreaFill Bild(
            ReadOnlyMemory<byte> imageBytes,
            ImageFit fit = ImageFit.Cover,
            ImageAnchor anchor = ImageAnchor.Center,
            BackgroundRepeat repeat = BackgroundRepeat.None)
            => new(null, null, imageBytes, fit, anchor, repeat);

        public static TableAreaFill Verlauf(FrameGradient gradient)
        {
            ArgumentNullException.ThrowIfNull(gradient);
            return new TableAreaFill(null, gradient, null);
        }
    }

    public sealed class TableCell
    {
        /// <summary>
        /// The array is stored without copying, so a caller that keeps the array can still change
        /// the cell's contents.
        /// </summary>
        public TableCell(params LayoutObject[] objects)
        {
            ArgumentNullException.ThrowIfNull(objects);
            Objects = objects;
        }

        public IReadOnlyList<LayoutObject> Objects { get; }

        public IReadOnlyList<double>? Background { get; set; }

        public FrameGradient? BackgroundGradient { get; set; }

        public ReadOnlyMemory<byte>? BackgroundImage { get; set; }

        public ImageFit BackgroundImageFit { get; set; } = ImageFit.Cover;

        public string? BackgroundImageSource { get; set; }

        /// <summary>Vertikale Ausrichtung des Zelleninhalts.</summary>
        public VerticalAlignment VerticalAlignment { get; set; }

        public TableShadow? Shadow { get; set; }

        public HyphenationSetting? Hyphenation { get; set; }

        /// <summary>Innenabstand des Zelleninhalts.</summary>
        public double Padding { get; set; } = 4d;

        public double Spacing { get; set; } = 0d;

        public TableLineStyle? BorderTop { get; set; }
        public TableLineStyle? BorderRight { get; set; }
        public TableLineStyle? BorderBottom { get; set; }
        public TableLineStyle? BorderLeft { get; set; }

        /// <summary>
        /// True as soon as any one of the four sides has a style, even if the other three are null.
        /// </summary>
        public bool HasLineStyle => BorderTop != null || BorderRight != null || BorderBottom != null || BorderLeft != null;

        /// <summary>
        /// Each layout object is cloned separately, so editing the copy's objects leaves this cell
        /// untouched. The style properties are assigned directly, so reference-type settings such
        /// as the Background list are shared between both cells. An empty cell clones to a new
        /// zero-length array.
        /// </summary>
        public TableCell Clone()
        {
            var objects = new LayoutObject[Objects.Count];
            for (var i = 0; i < Objects.Count; i++)
            {
                objects[i] = Objects[i].Clone();
            }

            return new TableCell(objects)
            {
                Background = Background,
                BackgroundGradient = BackgroundGradient,
                BackgroundImage = BackgroundImage,
                BackgroundImageFit = BackgroundImageFit,
                BackgroundImageSource = BackgroundImageSource,
                Shadow = Shadow,
                Hyphenation = Hyphenation,
                Padding = Padding,
                Spacing = Spacing,
                VerticalAlignment = VerticalAlignment,
                BorderTop = BorderTop,
                BorderRight = BorderRight,
                BorderBottom = BorderBottom,
                BorderLeft = BorderLeft
            };
        }

        /// <summary>
        /// Builds a cell with one TextFrame; a null style is passed on to TextFrame unchanged.
        /// </summary>
        public static TableCell Text(string text, TextStyle? style = null)
            => new(new TextFrame(text, style));

        public static TableCell Empty() => new(Array.Empty<LayoutObject>());
    }
}
