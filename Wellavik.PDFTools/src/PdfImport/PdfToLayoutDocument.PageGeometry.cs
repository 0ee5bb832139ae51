using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Rendering;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.PdfImport;

public static partial class PdfToLayoutDocument
{
    /// <summary>How one PDF page's chrome maps into a layout <see cref="Page"/>'s box model.</summary>
    internal readonly partial record struct PageGeometry
    {
        /// <summary>
        /// Reads <c>TrimBox</c> / <c>BleedBox</c> off the page and folds them into the layout's model: the
        /// trim rectangle becomes the page's declared size, and whatever the other boxes extend beyond it on
        /// each side becomes that side's bleed/pasteboard room rather than being lost in the import.
        /// </summary>
        public static PageGeometry Read(ObjectResolver resolver, PdfDictionary page)
        {
            var (mx0, my0, mx1, my1) = PageEditing.MediaBox(resolver, page);
            var media = Normalize(mx0, my0, mx1, my1);
            int rotation = NormalizeRotation(InheritedInteger(resolver, page, "Rotate"));

            // A non-finite or degenerate MediaBox falls back to a minimal positive size with no bleed or
            // pasteboard rather than an unusable geometry.
            if (!AllFinite(media.X0, media.Y0, media.X1, media.Y1) || (media.X1 - media.X0) < 1 || (media.Y1 - media.Y0) < 1)
                return new PageGeometry(double.IsFinite(mx0) ? mx0 : 0, double.IsFinite(my0) ? my0 : 0,
                    Math.Max(1, double.IsFinite(mx1 - mx0) ? mx1 - mx0 : 1),
                    Math.Max(1, double.IsFinite(my1 - my0) ? my1 - my0 : 1), null, null, rotation);

            // Without a usable TrimBox the whole MediaBox is the page, with no bleed or pasteboard.
            Rect? trimBox = Box(resolver, page, "TrimBox") is { } trimRaw ? Clip(trimRaw, media) : null;
            // The TrimBox is already clipped to the MediaBox. Under 1 point in either direction
            // counts as unusable.
            if (trimBox is not { } trim || (trim.X1 - trim.X0) < 1 || (trim.Y1 - trim.Y0) < 1)
                return new PageGeometry(media.X0, media.Y0, media.X1 - media.X0, media.Y1 - media.Y0, null, null, rotation);

            // BleedBox, where defined, is the page's own claim of how far the sheet extends past the
            // trimmed edge; a page with no BleedBox counts its whole MediaBox as bleed.
            var bleed = Clip(Union(Box(resolver, page, "BleedBox") ?? media, trim), media);

            // Whatever each outer box extends beyond the next inner one becomes that side's bleed /
            // pasteboard room.
            var sides = Sides(bleed, trim);
            // The bleed was unioned with the trim and clipped to the media, so the sides measured
            // here and above never come out negative.
            var pasteSides = Sides(media, bleed);
            return new PageGeometry(trim.X0, trim.Y0, trim.X1 - trim.X0, trim.Y1 - trim.Y0,
                sides.IsNone ? null : sides, pasteSides.IsNone ? null : pasteSides, rotation);
        }

        private readonly record struct Rect(double X0, double Y0, double X1, double Y1);

        /// <summary>PDF boxes may list their corners in either order.</summary>
        private static Rect Normalize(double x0, double y0, double x1, double y1)
            => new(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));

        private static Rect? Box(ObjectResolver resolver, PdfDictionary page, string key)
        {
            if (resolver.Resolve(page[key]) is not PdfArray arr || arr.Count != 4) return null;
            var numbers = new double[4];
            for (var i = 0; i < 4; i++)
            {
                // Any entry that isn't a number rejects the whole box rather than being read as
                // zero.
                if (resolver.Resolve(arr[i]) is not (PdfInteger or PdfReal)) return null;
                numbers[i] = PageEditing.Number(resolver.Resolve(arr[i]));
            }
            // A box must be four finite numbers; NaN / infinity would otherwise slip past the later size checks.
            return AllFinite(numbers) ? Normalize(numbers[0], numbers[1], numbers[2], numbers[3]) : null;
        }

        /// <summary>
        /// Each coordinate is clamped into the outer box. An inner box lying wholly outside
        /// collapses to an edge of zero width or height, which the size checks then reject.
        /// </summary>
        private static Rect Clip(Rect inner, Rect outer)
            => new(Math.Clamp(inner.X0, outer.X0, outer.X1), Math.Clamp(inner.Y0, outer.Y0, outer.Y1),
                Math.Clamp(inner.X1, outer.X0, outer.X1), Math.Clamp(inner.Y1, outer.Y0, outer.Y1));

        private static Rect Union(Rect a, Rect b)
            => new(Math.Min(a.X0, b.X0), Math.Min(a.Y0, b.Y0), Math.Max(a.X1, b.X1), Math.Max(a.Y1, b.Y1));

        /// <summary>
        /// Y grows upward, so top and right come from the high edges. For example, outer X1 621 and
        /// inner X1 612 give a right side of 9 points.
        /// </summary>
        private static PageBleed Sides(Rect outer, Rect inner)
            => PageBleed.Sides(
                top: Math.Max(0, outer.Y1 - inner.Y1), right: Math.Max(0, outer.X1 - inner.X1),
                bottom: Math.Max(0, inner.Y0 - outer.Y0), left: Math.Max(0, inner.X0 - outer.X0), LengthUnit.Points);

        /// <summary>Climbs the page tree (at most 64 levels) rather than reading only the leaf, in case /Rotate isn't written directly on a page.</summary>
        private static long InheritedInteger(ObjectResolver resolver, PdfDictionary page, string key)
        {
            int depth = 0;
            // The 64-level cap stops the climb on a Parent chain that loops back on itself. When
            // no level has an integer under the key, the result is 0.
            for (PdfDictionary? node = page; node is not null && depth < 64; node = resolver.Resolve(node["Parent"]) as PdfDictionary, depth++)
            {
                if (resolver.Resolve(node[key]) is PdfInteger value) return value.Value;
            }
            return 0;
        }

        /// <summary>Orthogonal page rotations only; anything else counts as no rotation.</summary>
        private static int NormalizeRotation(long value)
        {
            // The double modulo maps any value, negative included, into 0 to 359 before the check.
            // For example, -90 becomes 270 and 450 becomes 90.
            int normalized = (int)(((value % 360) + 360) % 360);
            return normalized is 0 or 90 or 180 or 270 ? normalized : 0;
        }
    }

    /// <summary>
    /// Results of one pass over a page's marked content: the alternate text of figure images and the
    /// natural language of runs, each keyed by the zero-based operation index that produced them.
    /// </summary>
    private readonly record struct MarkedContentScan(
        Dictionary<int, FigureText> ImageAltText,
        Dictionary<int, string> LanguageByOperation);

    /// <summary>Graphics state of each text-showing operation, keyed by operation index and Form XObject path.</summary>
    private sealed class TextStyleLookup
    {
        /// <summary>
        /// The key includes the XObject path because the same operation index can occur once on the
        /// page and again inside each Form XObject.
        /// </summary>
        private readonly Dictionary<(int, string), TextDisplayOp> _byOperation = new();

        /// <summary>
        /// The constructor is private, so a lookup can only be built through Build.
        /// </summary>
        private TextStyleLookup()
        {
        }

        public static TextStyleLookup Build(DisplayList list)
        {
            var lookup = new TextStyleLookup();
            foreach (DisplayOp op in list.Operations)
            {
                // For a duplicate key, TryAdd keeps the first operation and ignores later ones.
                if (op is TextDisplayOp text)
                    lookup._byOperation.TryAdd((op.OperationIndex, op.XObjectPath), text);
            }
            return lookup;
        }

        /// <summary>Render modes 3 and 7 paint nothing; a run with no known operation counts as visible.</summary>
        public bool IsVisible(TextRun run)
            => !_byOperation.TryGetValue((run.OperationIndex, run.XObjectPath), out TextDisplayOp? op)
                || op.State.TextRenderMode is not (3 or 7);

        /// <summary>The run's paint colour, or null when unknown or plain black.</summary>
        public IReadOnlyList<double>? ColorOf(TextRun run)
        {
            if (!_byOperation.TryGetValue((run.OperationIndex, run.XObjectPath), out TextDisplayOp? op)) return null;
            // Stroke-only render modes (1 and 5) are painted with the stroke colour.
            IReadOnlyList<double>? color = DeviceColor(op.State.TextRenderMode is 1 or 5 ? op.State.StrokeColor : op.State.FillColor);
            return color is null || IsBlack(color) ? null : color;
        }

        /// <summary>
        /// Render modes outside 0 to 7, or a run with no known operation, fall back to Fill.
        /// </summary>
        public TextRenderMode RenderModeOf(TextRun run)
            => _byOperation.TryGetValue((run.OperationIndex, run.XObjectPath), out TextDisplayOp? op)
                && op.State.TextRenderMode is >= 0 and <= 7
                    ? (TextRenderMode)op.State.TextRenderMode
                    : TextRenderMode.Fill;

        /// <summary>
        /// The tolerance is 0.001. CMYK counts as black only for pure K, meaning no C, M or Y and
        /// full K. Component counts other than 1, 3 or 4 are never treated as black.
        /// </summary>
        private static bool IsBlack(IReadOnlyList<double> color) => color.Count switch
        {
            1 => color[0] <= 0.001,
            3 => color[0] <= 0.001 && color[1] <= 0.001 && color[2] <= 0.001,
            4 => color[0] <= 0.001 && color[1] <= 0.001 && color[2] <= 0.001 && color[3] >= 0.999,
            _ => false,
        };
    }
}
