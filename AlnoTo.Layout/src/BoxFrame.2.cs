/*
 * Lays out a rectangular box that stacks child objects from top to bottom, splits itself across
 * pages, and paints itself with fill, shadow, rounded corners, borders, outline and either an
 * affine or a projective transform. Layout computes the box's chrome (margin, border and padding)
 * and width, then calls StackChildren to place the children. When the content does not fit,
 * LayoutCore returns a continuation box from BuildContinuation or BuildReservedContinuation as the
 * remainder of its LayoutResult. Each layout stores its result through CacheForDraw in _placed and
 * the _draw* fields, which Draw, ComputeScenePaintOrder, LastLineBaselineFromTop and EmitLinks
 * read, so Layout must run before any of them. Drawing uses a canvas whose y axis grows upward, so
 * a box's top edge is its bottom coordinate plus its height.
 */
using AlnoTo.Fonts;

using AlnoTo.Grafik;

namespace AlnoTo.Layout
{
    /// <summary>
    /// Der
    /// BoxFrame
    /// ist ein rechtwinkliger Kasten aus
    /// Umrandung, Füllung, Innenabstand
    /// und Außenabstand, der
    /// LayoutObject-
    /// Kinder untereinander stapelt.
    /// Der Außenabstand
    /// Margin
    /// ist eine eigene Ausdehnung
    /// außerhalb der
    /// Grafikfläche, innerhalb der weder der Kasten
    /// noch sein Kind zeichnet,
    /// die aber im
    /// Bedarf
    /// (NeededSize)
    /// enthalten ist.
    /// Passt der Inhalt nicht, wird der Kasten
    /// in einen Fortsetzungs-Kasten für die nächste Seite
    /// aufgeteilt.
    /// </summary>
    public sealed class BoxFrame : LayoutObject
    {
        /// <summary>
        /// Gleitkomma-Toleranz für Höhenvergleiche, in
        /// Punkten gemessen.
        /// </summary>
        private const double Tolerance = 0.01;

        /// <summary>
        /// Faktor der Bézier-Näherung eines Viertelkreises.
        /// </summary>
        private const double KappaBox = 0.5522847498307936;

        /// <summary>
        /// Gibt an, dass dieser Kasten die Fortsetzung eines
        /// zwischen zwei Seiten aufgeteilten Kastens ist:
        /// Der obere Rand (
        /// <see cref="BorderTop"/>
        /// ) wird nicht mehr
        /// gezeichnet und kein zweites Mal abgezogen. Das Flag
        /// setzt
        /// <see cref="BuildContinuation"/>
        /// auf dem Nachfolger, auch für den
        /// Leerraum-Nachfolger (
        /// <see cref="BuildReservedContinuation"/>
        /// ).
        /// </summary>
        private bool _isContinuation;

        /// <summary>
        /// Vorgemerkter Rest einer festen Höhe, der auf der
        /// vorigen Seite keinen Platz mehr fand: Ein
        /// Fortsetzungs-Kasten ohne Kinder belegt diesen Rest in
        /// <see cref="LayoutCore"/>
        /// und teilt ihn bei Bedarf
        /// weiter auf.
        /// </summary>
        private double _reservedHeight;

        /// <summary>
        /// The stacked children in order. Add fills this list after its checks, while
        /// BuildContinuation writes to it directly. StackChildren walks it, and margin collapsing
        /// looks only at its first and last entries.
        /// </summary>
        private readonly List<LayoutObject> _children = [];
        /// <summary>
        /// Floating children kept apart from the stack. They take no height in Layout and are
        /// measured again on every Draw. BuildContinuation does not copy them, so they appear only
        /// on the first fragment.
        /// </summary>
        private readonly List<OverlaySpec> _overlays = [];
        /// <summary>
        /// Die beim zuletzt ausgeführten
        /// <see cref="Layout"/>
        /// berechneten
        /// Zeichengrößen; von
        /// <see cref="Draw"/>
        /// verwendet.
        /// </summary>
        private double _drawOuterHeight;
        /// <summary>
        /// Holds innerTop, which is the top margin plus top border plus top padding after any
        /// margin collapsing, and not the padding alone. ChildOrigin subtracts it from the outer
        /// top to find where the content starts.
        /// </summary>
        private double _drawTopChrome;
        /// <summary>
        /// Margin.Left plus the alignment shift, which is the left edge of the painted area
        /// relative to this box's X.
        /// </summary>
        private double _drawHOffset;
        /// <summary>
        /// The frame width without the horizontal margins. The LayoutResult sizes of the stacking
        /// branches report the full available width instead.
        /// </summary>
        private double _drawOuterWidth;
        private double _drawBorderLeft;
        /// <summary>
        /// Starts as true, and CacheForDraw sets it to false for every fragment that is followed by
        /// a continuation. It decides whether the bottom margin, the bottom border, the corner
        /// radii and the double border are applied when drawing.
        /// </summary>
        private bool _drawIsLastFragment = true;

        /// <summary>
        /// Die platzierten Kinder mit Abstand vom oberen Rand
        /// des Inhalts und Höhe,
        /// aus der letzten Rechnung.
        /// </summary>
        private readonly List<(LayoutObject Child, double TopOffset, double Height)> _placed = [];

        /// <summary>
        /// Innenabstand zwischen Rand und Kindern; Standard 0.
        /// </summary>
        public BoxInsets Padding { get; set; } = BoxInsets.Zero;

        /// <summary>
        /// Abstand außerhalb des Kastens um seine
        /// Grafikfläche
        /// herum. Er gehört zum
        /// Bedarf (
        /// <see cref="LayoutObject.NeededSize"/>
        /// ), wird aber nicht bemalt.
        /// Fortsetzungen verzichten auf den oberen Außenabstand.
        /// </summary>
        public BoxInsets Margin { get; set; } = BoxInsets.Zero;

        /// <summary>
        /// Transformations-Ursprung relativ zu Breite bzw. Höhe
        /// des transformierten Kastens - 0.5/0.5 = Mitte (Standard),
        /// 0/0 = oben links, 0/1 = unten links (begrenzt auf -10 bis 10).
        /// </summary>
        public double TransformOriginX { get; set; } = 0.5;
        /// <summary>
        /// Both values are clamped to -10..10 when used. Because ComputeTransformOrigin computes
        /// bottom + (1 - value) * height on the y-up canvas, a value of 0 lands on the top edge and
        /// 1 on the bottom edge.
        /// </summary>
        public double TransformOriginY { get; set; } = 0.5;

        /// <inheritdoc/>
        public BoxFrame() => Sizing = SizingMode.Fixed;

        /// <summary>
        /// Die enthaltenen Kasten, in Stapel-Reihenfolge.
        /// </summary>
        public IReadOnlyList<LayoutObject> Items => _children;

        /// <inheritdoc/>
        public override IEnumerable<LayoutObject> Children
            => _children.Concat(_overlays.Select(o => o.Child));

        /// <summary>
        /// Legt
        /// <paramref name="child"/>
        /// schwebend über den Stapel, mit
        /// festem Abstand (links/rechts/oben/unten) und fester Breite; belegt
        /// keinen Stapel-Platz.
        /// </summary>
        public void AddRelativeOverlay(LayoutObject child, double? left, double? top, double? right, double? bottom, double width)
        {
            // Nothing is measured here. The overlay is laid out at its fixed width each time the
            // box draws, or each time it computes a scene order.
            ArgumentNullException.ThrowIfNull(child);
            _overlays.Add(new OverlaySpec(child, left, top, right, bottom, width));
        }

        /// <summary>
        /// Umrandung je Seite; null = keine.
        /// </summary>
        public TableLineStyle? BorderTop { get; set; }
        public TableLineStyle? BorderRight { get; set; }
        public TableLineStyle? BorderBottom { get; set; }
        public TableLineStyle? BorderLeft { get; set; }

        /// <summary>
        /// Füllung des Kastens (Farbe, Verlauf, Bild, SVG oder
        /// konischer Verlauf).
        /// </summary>
        public TableAreaFill? Background { get; set; }

        /// <summary>
        /// CSS-
        /// clip-path
        /// -Nachbildung:
        /// das Zeichnen (Füllung → Kinder → Rahmen) wird auf die
        /// Form beschnitten.
        /// </summary>
        public ClipShape? ClipPathShape { get; set; }

        /// <summary>
        /// CSS-
        /// box-shadow
        /// -Nachbildung.
        /// </summary>
        public TableShadow? Shadow { get; set; }

        /// <summary>
        /// Kinder-Außenränder kollabieren (
        /// CSS-Block-Layout):
        /// ein gemeinsamer Außenrand zweier gestapelter Kinder
        /// wird zu max(positiv)+min(negativ) zusammengefasst
        /// (positive/negative Margins je für sich) - verhindert
        /// sich aufaddierende Abstände.
        /// </summary>
        public bool CollapseChildMargins { get; set; }

        /// <summary>
        /// Feste Breitenvorgabe (0 = der Kasten nimmt die
        /// verfügbare Breite); die Vorgabe wird auf
        /// MinWidth/MaxWidth
        /// und die verfügbare Breite
        /// begrenzt und nach
        /// <see cref="Alignment"/>
        /// ausgerichtet.</summary>
        public double Width { get; set; }
        public double MinWidth { get; set; }
        public double MaxWidth { get; set; }
        /// <summary>
        /// Mindesthöhe des Kastens einschließlich Innenabstand
        /// und Rahmen, ohne Außenabstand; ist der Inhalt kleiner,
        /// bleibt unter dem letzten Kind leerer Platz.
        /// Gilt nicht für Fortsetzungen.
        /// </summary>
        public double MinHeight { get; set; }
        /// <summary>
        /// Feste Höhe einschließlich Innenabstand und Rahmen
        /// (0 = aus dem Inhalt); passt sie nicht auf die Seite,
        /// wird der Rest als Leerraum auf der nächsten Seite
        /// fortgesetzt.
        /// </summary>
        public double Height { get; set; }
        /// <summary>
        /// Höchsthöhe einschließlich Innenabstand und Rahmen
        /// (0 = unbegrenzt).
        /// </summary>
        public double MaxHeight { get; set; }

        /// <summary>
        /// Gemeinsamer Eckenradius aller Ecken; die
        /// Vorgabe wird auf die Hälfte der kleineren Seite
        /// begrenzt.
        /// </summary>
        public double CornerRadius { get; set; }

        /// <summary>
        /// Eigene Ecken-Angaben statt
        /// <see cref="CornerRadius"/>
        /// (
        /// <c>border-top-left-radius</c>
        /// usw.) in Punkten, in der Reihenfolge
        /// links oben, rechts oben, rechts unten, links unten;
        /// negative Werte fallen auf
        /// <see cref="CornerRadius"/>
        /// zurück.
        /// </summary>
        public double[]? CornerRadiiPoints { get; set; }

        /// <summary>
        /// Ecken-Angaben als Anteil der kleineren Seite; ein
        /// Wert größer 0 hat Vorrang vor den Punkt-Angaben.
        /// </summary>
        public double[]? CornerRadiiPercent { get; set; }

        /// <summary>
        /// CSS-outline: Rechteck um den Kasten,
        /// außerhalb der Umrandung.
        /// </summary>
        public TableLineStyle? Outline { get; set; }

        /// <summary>
        /// Abstand der Outline vom Kasten.
        /// </summary>
        public double OutlineOffset { get; set; }

        /// <summary>
        /// CSS-
        /// transform
        /// -Nachbildung:
        /// der Kasten wird mit der Affinmatrix um den
        /// Transformations-Ursprung gezeichnet -
        /// der Bedarf ändert sich nicht.
        /// </summary>
        public BoxTransform? Transform { get; set; }

        /// <summary>
        /// Projective mapping used only on the projected drawing path, for clip polygons, flattened
        /// curves, images and text. It is also required on every child for depth sorting to happen.
        /// </summary>
        public BoxProjection? Projective { get; set; }
        /// <summary>
        /// Clip polygon in coordinates relative to the transform origin, with y pointing up. Draw
        /// applies it only when it has at least three points. ComputeScenePaintOrder sets it on the
        /// fragments of split children.
        /// </summary>
        public List<(double X, double Y)>? SceneClip { get; set; }
        /// <summary>
        /// When set, the affine Transform is ignored for this box. ComputeScenePaintOrder is then
        /// asked to depth-sort the projected children.
        /// </summary>
        public bool Preserve3dChildren { get; set; }

        /// <summary>
        /// CSS-
        /// overflow:hidden:
        /// Kinder werden auf die Fläche des Kastens
        /// beschnitten.
        /// </summary>
        public bool ClipOverflow { get; set; }

        /// <summary>
        /// Ausrichtung des Kastens innerhalb der
        /// verfügbaren Breite, wenn er schmaler ist.
        /// </summary>
        public BoxAlignment Alignment { get; set; }

        /// <summary>
        /// Abstand zwischen gestapelten Kindern, sofern ein
        /// Kind keinen eigenen Abstand danach hat.
        /// </summary>
        public double Spacing { get; set; }

        /// <summary>
        /// Umrandung aller vier Seiten mit demselben Stil.
        /// </summary>
        public BoxFrame SetBorder(TableLineStyle style)
        {
            // Assigning one instance to all four sides makes the reference comparisons in
            // TryUniformSolidBorder and TryUniformDoubleBorder succeed. This enables the rounded,
            // double and projected border strokes.
            BorderTop = BorderRight = BorderBottom = BorderLeft = style;
            return this;
        }

        /// <summary>
        /// Einfarbige Füllung der Grafikfläche.
        /// </summary>
        public BoxFrame SetBackground(IReadOnlyList<double> color)
        {
            Background = TableAreaFill.Solid(color);
            return this;
        }

        /// <summary>
        /// Zuletzt hinzugefügtes Kind oder null.
        /// </summary>
        public LayoutObject? LetztesKind =>
            _children.Count > 0 ? _children[^1] : null;

        /// <summary>
        /// Hängt ein Kind unten an den Stapel an.
        /// </summary>
        public BoxFrame Add(LayoutObject child)
        {
            ArgumentNullException.ThrowIfNull(child);
            // Rejects the box itself; the Contains check below rejects an object that is already a
            // direct child.
            if (ReferenceEquals(child, this))
                throw new ArgumentException("Ein Kasten kann nicht sich selbst als Kind enthalten.", nameof(child));
            if (_children.Contains(child))
                throw new ArgumentException("Dieses Objekt ist bereits ein Kind dieses Kastens.", nameof(child));

            _children.Add(child);
            return this;
        }

        /// <summary>
        /// Sichtbare Höhe/Breite der Umrandung einer Seite.
        /// </summary>
        private static double BorderWidthOf(TableLineStyle? style)
            => style is { IsVisible: true } ? style.Width : 0;

        /// <summary>
        /// Kollabiert zwei aufeinandertreffende Außenränder nach
        /// CSS: größter positiver plus kleinster negativer Wert.
        /// </summary>
        private static double CollapsedMarginPair(double a, double b)
            => Math.Max(Math.Max(a, b), 0) + Math.Min(Math.Min(a, b), 0);

        /// <inheritdoc/>
        public override LayoutObject Clone()
        {
            // The corner arrays get new copies and SceneClip a new list. Every other style
            // property is assigned as is. Cached layout results (_placed and the _draw* fields)
            // are not copied, so the copy must be laid out before it is drawn.
            var copy = new BoxFrame
            {
                Padding = Padding,
                Margin = Margin,
                BorderTop = BorderTop,
                BorderRight = BorderRight,
                BorderBottom = BorderBottom,
                BorderLeft = BorderLeft,
                Background = Background,
                Shadow = Shadow,
                ClipPathShape = ClipPathShape,
                CollapseChildMargins = CollapseChildMargins,
                Width = Width,
                MinWidth = MinWidth,
                MaxWidth = MaxWidth,
                MinHeight = MinHeight,
                Height = Height,
                MaxHeight = MaxHeight,
                CornerRadius = CornerRadius,
                CornerRadiiPoints = (double[]?)CornerRadiiPoints?.Clone(),
                CornerRadiiPercent = (double[]?)CornerRadiiPercent?.Clone(),
                Outline = Outline,
                OutlineOffset = OutlineOffset,
                Transform = Transform,
                Projective = Projective,
                SceneClip = SceneClip?.ToList(),
                Preserve3dChildren = Preserve3dChildren,
                TransformOriginX = TransformOriginX,
                TransformOriginY = TransformOriginY,
                ClipOverflow = ClipOverflow,
                Alignment = Alignment,
                Spacing = Spacing,
                // Fortsetzungs-Zustand wird ebenfalls übernommen
                _isContinuation = _isContinuation,
                _reservedHeight = _reservedHeight,
            };
            // Cloning through Add applies the self and duplicate checks to each cloned child.
            foreach (LayoutObject child in _children)
                copy.Add(child.Clone());
            // The record 'with' expression keeps the offsets and width and replaces only the child
            // with its clone.
            foreach (OverlaySpec o in _overlays)
                copy._overlays.Add(o with { Child = o.Child.Clone() });
            // Basis-Zustand übernehmen
            CopyBaseTo(copy);
            return copy;
        }

        /// <inheritdoc/>
        public override LayoutResult Layout(Size available)
        {
            // The guard lives for the whole LayoutCore call and is disposed when it returns or
            // throws.
            using var guard = EnterLayoutRecursion();
            return LayoutCore(available);
        }
        private LayoutResult LayoutCore(Size available)
        {
            // A non-finite width becomes 0 and a negative width is raised to 0. A non-finite
            // height, including NaN, becomes unlimited.
            double aw = double.IsFinite(available.Width) ? Math.Max(0, available.Width) : 0;
            double ah = double.IsFinite(available.Height) ? available.Height : double.PositiveInfinity;

            // A continuation starts directly at its content: the top margin, top border and top
            // padding count only on the first fragment.
            double marginTop = _isContinuation ? 0 : Margin.Top;
            double borderTop = _isContinuation ? 0 : BorderWidthOf(BorderTop);
            double topChrome = _isContinuation ? 0 : Padding.Top;
            double borderLeft = BorderWidthOf(BorderLeft);
            double borderRight = BorderWidthOf(BorderRight);
            double borderBottom = BorderWidthOf(BorderBottom);
            // The bottom chrome is always charged here. The overflow path below leaves it out,
            // because a fragment that is not the last one never paints its bottom edge.
            double frameBottomY = Padding.Bottom;
            double innerTop = marginTop + borderTop + topChrome;
            double outerBottomRest = Margin.Bottom + borderBottom + frameBottomY;

            // Kinder-Außenränder kollabieren mit dem eigenen oberen bzw.
            // unteren Außenrand, wenn weder Rahmen noch Innenabstand
            // dazwischen liegen; die horizontalen Außenränder bleiben
            // unverändert.
            if (CollapseChildMargins)
            {
                // Example for an empty box: a top margin of 10 and a bottom margin of 6 give 16 -
                // CollapsedMarginPair(10, 6) = 6, so outerBottomRest shrinks by 6 and the box
                // takes 10 points in total.
                if (_children.Count == 0)
                {
                    if (!_isContinuation && borderTop == 0 && borderBottom == 0
                        && topChrome == 0 && frameBottomY == 0)
                    {
                        // Ein leerer Kasten ohne Rahmen und Innenabstand
                        // fasst seinen oberen und unteren Außenrand
                        // zusammen
                        outerBottomRest -= (Margin.Top + Margin.Bottom)
                                           - CollapsedMarginPair(Margin.Top, Margin.Bottom);
                    }
                }
                else
                {
                    // Example: own top margin 10 and first child's top margin 6 reduce innerTop by
                    // 16 - 10 = 6. With -3 and -5 the collapsed value is -5, so innerTop grows by
                    // 3. The child still lays out its own margin inside its height.
                    if (!_isContinuation && borderTop == 0 && topChrome == 0
                        && _children[0] is BoxFrame firstBox)
                        innerTop -= (Margin.Top + firstBox.Margin.Top)
                                    - CollapsedMarginPair(Margin.Top, firstBox.Margin.Top);
                    // Unlike the top case, this check does not depend on _isContinuation, because
                    // the bottom edge belongs to every fragment that ends the box.
                    if (borderBottom == 0 && frameBottomY == 0
                        && _children[^1] is BoxFrame lastBox)
                        outerBottomRest -= (Margin.Bottom + lastBox.Margin.Bottom)
                                           - CollapsedMarginPair(Margin.Bottom, lastBox.Margin.Bottom);
                }
            }

            // Example: available width 300 and margins 10/10 give 280. With Width 0 and MaxWidth
            // 200 the frame is 200, the slack is 80, Center alignment adds 40, and outerContentX
            // is 50.
            double available2 = Math.Max(0, aw - Margin.Left - Margin.Right);
            double frameWidth = Width > 0 ? Width : available2;
            if (MaxWidth > 0)
                frameWidth = Math.Min(frameWidth, MaxWidth);
            if (MinWidth > 0)
                frameWidth = Math.Max(frameWidth, MinWidth);
            // The available width wins over MinWidth: the clamp comes last, so a MinWidth of 400
            // in a 280 space still yields 280.
            frameWidth = Math.Min(frameWidth, available2);
            double slack = Math.Max(0, available2 - frameWidth);
            double alignXExtra = Alignment switch
            {
                BoxAlignment.Center => slack / 2,
                BoxAlignment.Right => slack,
                _ => 0,
            };
            double outerContentX = Margin.Left + alignXExtra;
            // Clamped at 0, so borders and padding wider than the frame give children a width of
            // 0, never a negative one.
            double contentWidth = Math.Max(0, frameWidth - borderLeft - borderRight - Padding.Left - Padding.Right);
            // Leerraum-Fortsetzung einer festen Höhe: den Rest belegen
            // und bei Bedarf weiter aufteilen.
            if (_isContinuation && _reservedHeight > Tolerance && _children.Count == 0)
            {
                // The remaining reserved height fits, so the box takes it all. This is the last
                // fragment, so the bottom margin and bottom border are drawn on it.
                if (_reservedHeight <= ah + Tolerance)
                {
                    CacheForDraw([], _reservedHeight, 0, outerContentX, frameWidth, borderLeft, isLast: true);
                    Size fullSize = new(frameWidth, _reservedHeight);
                    return new LayoutResult(fullSize, fullSize, null);
                }
                // Example: 90 reserved points on a page with 60 available use those 60 here and
                // pass 30 on to yet another reserved continuation.
                var stillMore = BuildReservedContinuation(_reservedHeight - ah);
                CacheForDraw([], ah, 0, outerContentX, frameWidth, borderLeft, isLast: false);
                Size ownedSize = new(frameWidth, ah);
                return new LayoutResult(ownedSize, ownedSize, stillMore);
            }
            // The children may use only what is left after the top chrome and the full bottom
            // chrome. The result can be negative, which makes StackChildren overflow after the
            // first child.
            double stackLimit = ah - innerTop - outerBottomRest;

            // First pass: a stack that does not overflow makes this the last fragment.
            var stack = StackChildren(contentWidth, stackLimit);
            if (!stack.Overflowed)
            {
                // The order matters: MinHeight raises the height, a fixed Height then replaces it,
                // and MaxHeight caps both. Each of them is measured with the border and padding
                // included, so extraHeight is subtracted first.
                double framedHeight = stack.ContentHeight;
                double extraHeight = topChrome + frameBottomY + borderBottom + borderTop;
                if (MinHeight > 0 && !_isContinuation)
                    framedHeight = Math.Max(framedHeight, MinHeight - extraHeight);
                // Example: Height 100 with 1-point borders and 4-point padding gives extraHeight
                // 10 and a content height of 90, whatever the children need. Continuations skip
                // all three limits.
                if (Height > 0 && double.IsFinite(Height) && !_isContinuation)
                    framedHeight = Math.Max(0, Height - extraHeight);
                if (MaxHeight > 0 && double.IsFinite(MaxHeight) && !_isContinuation)
                    framedHeight = Math.Min(framedHeight, Math.Max(0, MaxHeight - extraHeight));

                // The margins sit in innerTop and outerBottomRest, so neededHeight is the full
                // height including the margins.
                double neededHeight = innerTop + framedHeight + outerBottomRest;
                // A fixed Height taller than the page: this fragment takes the whole available
                // height and reserves the rest as blank space. Example: 150 needed with 60
                // available leaves 90 for the next page. The children placed here stay on this
                // fragment.
                if (Height > 0 && double.IsFinite(Height) && !_isContinuation
                    && double.IsFinite(ah) && neededHeight > ah + Tolerance)
                {
                    var stillMore = BuildReservedContinuation(neededHeight - ah);
                    CacheForDraw(stack.Placed, ah, innerTop, outerContentX, frameWidth, borderLeft, isLast: false);
                    Size ownedSize = new(aw, ah);
                    return new LayoutResult(ownedSize, ownedSize, stillMore);
                }

                // Everything fits, so the cached outer height includes the bottom margin and this
                // fragment counts as the last one.
                CacheForDraw(stack.Placed, neededHeight, innerTop, outerContentX, frameWidth, borderLeft, isLast: true);
                Size completeSize = new(aw, neededHeight);
                return new LayoutResult(completeSize, completeSize, null);
            }

            // überläufer: so viel wie möglich platzieren
            double fitHeight = ah - innerTop;
            var fit = StackChildren(contentWidth, fitHeight);

            // A placed size of (0, 0) with no remainder comes back while the needed size still
            // reports the chrome and the first unplaced child. This is the only branch where
            // PlacedSize and NeededSize differ like this.
            if (fit.ContentHeight <= Tolerance || fit.Placed.Count == 0)
            {
                // Schon das erste Kind passt nicht: nichts platzieren,
                // der Kasten wandert als Ganzes auf die nächste Seite.
                CacheForDraw([], 0, innerTop, outerContentX, frameWidth, borderLeft, isLast: true);
                // The reported needed size adds the first unplaced child's height at unlimited
                // height, so the caller can see how much room moving the whole box would take.
                double unplacedHeight = fit.RemainderChildren.Count > 0
                    ? fit.RemainderChildren[0].Layout(new Size(contentWidth, double.PositiveInfinity)).NeededSize.Height
                    : 0;
                Size ownedSize = new(aw, innerTop + fit.ContentHeight + unplacedHeight + outerBottomRest);
                return new LayoutResult(new Size(0, 0), ownedSize, null);
            }

            // The remainder children, including a split child's rest, move into a continuation box
            // that has no top chrome.
            var continuation = BuildContinuation(fit.RemainderChildren);
            // The placed height stops at the content; no bottom padding, border or margin is added
            // to a fragment that is not the last one.
            double usedHeight = innerTop + fit.ContentHeight;
            CacheForDraw(fit.Placed, usedHeight, innerTop, outerContentX, frameWidth, borderLeft, isLast: false);
            Size placedSize = new(aw, usedHeight);
            return new LayoutResult(placedSize, placedSize, continuation);
        }

        /// <summary>
        /// Stapelt die Kinder von oben nach unten, bis die
        /// Höhe
        /// <paramref name="limit"/>
        /// erreicht ist. Bei der ersten
        /// Überlaufstelle bleiben die bereits platzierten Kinder
        /// stehen; der Rest wandert in den
        /// Fortsetzungs-Kasten.
        /// </summary>
        private StackResult StackChildren(double contentWidth, double limit)
        {
            // The TopOffset of each entry is measured downward from the top of the content area,
            // with the gaps included.
            var placed = new List<(LayoutObject Child, double TopOffset, double Height)>();
            double used = 0;

            for (int i = 0; i < _children.Count; i++)
            {
                var child = _children[i];
                // The gap before a child comes from the previous child's AbstandDanach, or from
                // Spacing when that is null. The first child gets none.
                double gap = placed.Count > 0 ? (_children[i - 1].AbstandDanach ?? Spacing) : 0;
                // Gemeinsamer Außenrand zweier Kästen (unterer des
                // vorigen, oberer des aktuellen) wird kollabiert
                if (CollapseChildMargins && i > 0
                    && _children[i - 1] is BoxFrame prevBox
                    && child is BoxFrame curBox)
                {
                    double a = prevBox.Margin.Bottom;
                    double b = curBox.Margin.Top;
                    gap += CollapsedMarginPair(a, b) - a - b;
                }
                // Height left for this child after the gap. It can be negative once the gaps
                // exceed the limit.
                double available = limit - used - gap;

                // The first child is always tried even without room, so a box whose first child
                // never fits still makes progress through the fit path in LayoutCore.
                if (available <= Tolerance && placed.Count > 0)
                {
                    // Kein Platz mehr: dieses und alle folgenden Kinder
                    // gehen in die Fortsetzung.
                    return new StackResult(placed, used, true, _children.GetRange(i, _children.Count - i));
                }

                // Kinder fester Größe bzw. mit eigener Rahmengröße
                // werden ganz oder gar nicht platziert
                if (child.Sizing == SizingMode.Fixed || FlowLayout.HasOwnFrameSize(child))
                {
                    double preferred;
                    if (child.Sizing == SizingMode.Fixed)
                    {
                        // A width set earlier in FrameSize is kept; otherwise the child takes the
                        // content width. After layout, FrameSize is replaced by the measured
                        // NeededSize.
                        double childWidth = child.FrameSize.Width > 0 ? child.FrameSize.Width : contentWidth;
                        var now = child.Layout(new Size(childWidth, double.PositiveInfinity));
                        child.FrameSize = now.NeededSize;
                        preferred = now.NeededSize.Height;
                    }
                    else
                    {
                        // The child's own frame size is both the layout space and the height that
                        // is charged in the stack.
                        child.Layout(child.FrameSize);
                        preferred = child.FrameSize.Height;
                    }

                    // A child that is too tall is still placed when it comes first, because moving
                    // it would not give it more room on the next page.
                    if (preferred <= available + Tolerance || placed.Count == 0)
                    {
                        placed.Add((child, used + gap, preferred));
                        used += gap + preferred;
                    }
                    else
                    {
                        return new StackResult(placed, used, true, _children.GetRange(i, _children.Count - i));
                    }
                }
                else
                {
                    // The previous FrameSize is cleared so that an earlier layout does not
                    // constrain this one.
                    child.FrameSize = new Size(contentWidth, 0); // Größe zurücksetzen für ein aufteilbares Kind
                    var res = child.Layout(new Size(contentWidth, Math.Max(0, available)));
                    double placedHeight = res.PlacedSize.Height;

                    if (res.Remainder == null)
                    {
                        // Nichts platziert und kein Platz bzw. zu wenig
                        // Platz: das Kind wandert in die Fortsetzung
                        if (placedHeight <= Tolerance
                            && (available <= Tolerance || res.NeededSize.Height > available + Tolerance))
                        {
                            return new StackResult(placed, used, true, _children.GetRange(i, _children.Count - i));
                        }

                        // When the child used noticeably less than it was offered, it is laid out
                        // again at its placed height plus 0.005, so its final cached layout is
                        // made for the height it was given in the stack.
                        if (placedHeight < available - Tolerance)
                        {
                            child.Layout(new Size(contentWidth, placedHeight + 0.005));
                        }

                        // The child is placed as is, using the height it reported as placed.
                        placed.Add((child, used + gap, placedHeight));
                        used += gap + placedHeight;
                    }
                    else
                    {
                        // Das Kind wurde aufgeteilt: den platzierten Teil
                        // übernehmen, sofern er Höhe hat.
                        if (placedHeight > Tolerance)
                        {
                            placed.Add((child, used + gap, placedHeight));
                            used += gap + placedHeight;
                        }

                        // Der Rest erbt den Abstand danach
                        var rest = res.Remainder;
                        // The rest keeps its own AbstandDanach when it has one; otherwise it takes
                        // the child's value, so the spacing after the split child survives the
                        // page break.
                        rest.AbstandDanach ??= child.AbstandDanach;
                        // The remainder list starts with the split rest and continues with all
                        // children after it, in their order.
                        var remainder = new List<LayoutObject> { res.Remainder };
                        remainder.AddRange(_children.GetRange(i + 1, _children.Count - i - 1));
                        return new StackResult(placed, used, true, remainder);
                    }
                }
            }

            // No overflow: every child was placed and the remainder list is empty.
            return new StackResult(placed, used, false, []);
        }

        /// <summary>
        /// Ergebnis des Stapelns: platzierte Kinder, belegte Höhe,
        /// Überlauf und die verbleibenden Kinder.
        /// </summary>
        private readonly record struct StackResult(
            List<(LayoutObject Child, double TopOffset, double Height)> Placed,
            double ContentHeight,
            bool Overflowed,
            List<LayoutObject> RemainderChildren);

        /// <summary>
        /// Fortsetzungs-Kasten mit den verbleibenden Kindern;
        /// übernimmt die Gestaltung, nicht aber die Höhenvorgaben.
        /// </summary>
        private BoxFrame BuildContinuation(List<LayoutObject> restChildren)
        {
            var copy = new BoxFrame
            {
                Padding = Padding,
                Margin = Margin,
                BorderTop = BorderTop,
                BorderRight = BorderRight,
                BorderBottom = BorderBottom,
                BorderLeft = BorderLeft,
                Background = Background,
                Shadow = Shadow,
                ClipPathShape = ClipPathShape,
                CollapseChildMargins = CollapseChildMargins,
                Width = Width,
                Transform = Transform,
                Projective = Projective,
                SceneClip = SceneClip?.ToList(),
                Preserve3dChildren = Preserve3dChildren,
                TransformOriginX = TransformOriginX,
                TransformOriginY = TransformOriginY,
                ClipOverflow = ClipOverflow,
                Alignment = Alignment,
                Spacing = Spacing,
                _isContinuation = true,
            };
            // The remainder objects are moved without cloning and without Add's checks, so the
            // same instances now belong to the continuation.
            foreach (LayoutObject child in restChildren)
                copy._children.Add(child);
            return copy;
        }

        /// <summary>
        /// Fortsetzungs-Kasten ohne Kinder, der nur den
        /// Rest
        /// <paramref name="remaining"/>
        /// einer festen Höhe als Leerraum
        /// auf der nächsten Seite belegt.
        /// </summary>
        private BoxFrame BuildReservedContinuation(double remaining)
        {
            var copy = BuildContinuation([]);
            copy._reservedHeight = remaining;
            return copy;
        }

        /// <summary>
        /// Merkt die Platzierung für
        /// <see cref="Draw"/> vor.
        /// </summary>
        private void CacheForDraw(
            List<(LayoutObject Child, double TopOffset, double Height)> placed,
            double outerHeight, double topChrome, double hOffset, double outerWidth, double borderLeft,
            bool isLast)
        {
            // Each layout replaces the previous cache entirely. FrameSize receives the frame width
            // and the outer height that includes the vertical margins.
            _placed.Clear();
            _placed.AddRange(placed);
            _drawOuterHeight = outerHeight;
            _drawTopChrome = topChrome;
            _drawHOffset = hOffset;
            _drawOuterWidth = outerWidth;
            _drawBorderLeft = borderLeft;
            _drawIsLastFragment = isLast;
            FrameSize = new Size(outerWidth, outerHeight);
        }

        #region Projective-Transformation

        /// <summary>
        /// Transformations-Ursprung (CSS
        /// transform-origin)
        /// in absoluten Koordinaten, dazu Breite und Höhe
        /// der bemalten Fläche.
        /// </summary>
        private (double cx, double cy, double percentWidth, double percentHeight) ComputeTransformOrigin(double absX, double absY)
        {
            double topMargin = _isContinuation ? 0 : Margin.Top;
            double bottomMargin = _drawIsLastFragment ? Margin.Bottom : 0;
            double bottomY = absY + bottomMargin;
            double topY = absY + _drawOuterHeight - topMargin;
            double height = topY - bottomY;
            double left = absX + _drawHOffset;
            double cx = left + Math.Clamp(TransformOriginX, -10, 10) * _drawOuterWidth;
            double cy = bottomY + (1 - Math.Clamp(TransformOriginY, -10, 10)) * height;
            return (cx, cy, _drawOuterWidth, height);
        }

        /// <summary>
        /// Returns null, which makes Draw use the normal stacking order, unless four things hold.
        /// Preserve3dChildren is set, every placed child and overlay is a BoxFrame with Projective,
        /// at least two entries exist, and depth sorting changes the order or splits polygons.
        /// Otherwise it returns each child, or a clipped clone of it, with absolute positions in
        /// back-to-front order.
        /// </summary>
        private List<(BoxFrame Child, double AbsX, double AbsY)>? ComputeScenePaintOrder(double absX, double absY)
        {
            if (!Preserve3dChildren)
                return null;
            var entries = new List<(BoxFrame Child, double AbsX, double AbsY, double cx, double cy, double pw, double ph)>();
            var polygons = new List<ScenePolygon>();
            foreach (var (child, topOffset, height) in _placed)
            {
                // A single child that cannot be projected cancels the sorting for the whole box.
                if (child is not BoxFrame childFrame || childFrame.Projective is null)
                    return null;
                // The same position rule as ChildOrigin: the top of the content area, minus the
                // child's offset and height, gives its bottom-left corner.
                double childTop = absY + _drawOuterHeight - _drawTopChrome;
                double childX = absX + _drawHOffset + _drawBorderLeft + Padding.Left;
                double childAbsY = childTop - topOffset - height;
                var frame = childFrame.ComputeTransformOrigin(childX, childAbsY);
                entries.Add((childFrame, childX, childAbsY, frame.cx, frame.cy, frame.percentWidth, frame.percentHeight));
            }

            // The overlays take part in sorting with the same placement rules that Draw uses. For
            // x, Left wins; otherwise the overlay is placed by Right, which counts as 0 when null.
            if (_overlays.Count > 0 && !_isContinuation && _drawOuterWidth > 0)
            {
                double topMargin = _isContinuation ? 0 : Margin.Top;
                double bottomMargin = _drawIsLastFragment ? Margin.Bottom : 0;
                double bottomY = absY + bottomMargin;
                double topY = absY + _drawOuterHeight - topMargin;
                double left = absX + _drawHOffset;
                foreach (var overlay in _overlays)
                {
                    if (overlay.Child is not BoxFrame childFrame || childFrame.Projective is null)
                        return null;
                    // First the overlay is measured at unlimited height, then laid out again at
                    // that height, with a non-finite result treated as 0, so its cached draw state
                    // matches.
                    var childSize = childFrame.Layout(new Size(overlay.Width, double.PositiveInfinity)).NeededSize;
                    double childHeight = double.IsFinite(childSize.Height) ? childSize.Height : 0;
                    childFrame.Layout(new Size(overlay.Width, childHeight));
                    double childX = left + (overlay.Left ?? (_drawOuterWidth - (overlay.Right ?? 0) - overlay.Width));
                    double childAbsY = overlay.Top is { } top ? topY - top - childHeight
                        : overlay.Bottom is { } bottom ? bottomY + bottom
                        : topY - childHeight;
                    var frame = childFrame.ComputeTransformOrigin(childX, childAbsY);
                    entries.Add((childFrame, childX, childAbsY, frame.cx, frame.cy, frame.percentWidth, frame.percentHeight));
                }
            }

            // With a single projected child there is nothing to order.
            if (entries.Count < 2)
                return null;
            foreach (var entry in entries)
            {
                // The child's rectangle is built relative to its own transform origin, with y
                // pointing up. Example: origin 0.5/0.5 on 100×40 gives corners from (-50, 20) to
                // (50, -20).
                double ox = Math.Clamp(entry.Child.TransformOriginX, -10, 10) * entry.pw;
                double oy = (1 - Math.Clamp(entry.Child.TransformOriginY, -10, 10)) * entry.ph;
                ScenePoint3[] vertices = new ScenePoint3[4];
                var rectangle = new (double X, double Y)[] { (-ox, oy), (entry.pw - ox, oy), (entry.pw - ox, oy - entry.ph), (-ox, oy - entry.ph) };
                for (int vi = 0; vi < 4; vi++)
                {
                    // Projects one corner homogeneously. The stored vertex is scaled by w, so
                    // dividing X and Y by Z gives the canvas point cx + px/w, cy - py/w.
                    var (px, py, pw) = entry.Child.Projective!.ProjectHomogeneous(rectangle[vi].X, rectangle[vi].Y, entry.pw, entry.ph);
                    if (!double.IsFinite(px) || !double.IsFinite(py) || !double.IsFinite(pw) || Math.Abs(pw) < 1e-9)
                        return null;
                    // A non-finite result or a w near zero aborts the sorting, and Draw falls back
                    // to the stacking order.
                    vertices[vi] = new ScenePoint3(px + entry.cx * pw, entry.cy * pw - py, pw);
                }
                polygons.Add(new ScenePolygon(vertices, entry.Child));
            }
            var validVertices = polygons.SelectMany(p => p.Vertices).ToList();
            // The viewer sits over the centroid of all vertices, 1000 units below the smallest Z.
            ScenePoint3 viewer = new(
                validVertices.Average(v => v.X),
                validVertices.Average(v => v.Y),
                validVertices.Min(v => v.Z) - 1000);
            var sortedPolygons = SceneBsp.BackToFront(polygons, viewer, 1e-6);
            // When the sorter returns the same polygons in the same order, nothing needs changing,
            // and null keeps the cheaper stacking path.
            if (sortedPolygons.Count == polygons.Count)
            {
                bool unchanged = true;
                for (int xi = 0; xi < sortedPolygons.Count; xi++)
                    if (!ReferenceEquals(sortedPolygons[xi], polygons[xi]))
                    {
                        unchanged = false;
                        break;
                    }

                if (unchanged)
                    return null;
            }
            // Polygons that are not in this set are pieces created by the sorter when it cut
            // through a child.
            var splitSet = new HashSet<ScenePolygon>(polygons);
            var entryByChild = entries.ToDictionary(e => e.Child);
            var ordered = new List<(BoxFrame Child, double AbsX, double AbsY)>(sortedPolygons.Count);
            foreach (var polygon in sortedPolygons)
            {
                var child = (BoxFrame)polygon.Tag;
                var (_, childX, childAbsY, ocx, ocy, opw, oph) = entryByChild[child];
                if (splitSet.Contains(polygon))
                {
                    ordered.Add((child, childX, childAbsY));
                    continue;
                }
                // Each piece is drawn by a clone of its child, laid out again and clipped by
                // SceneClip to that piece.
                var fragment = (BoxFrame)child.Clone();
                // slackUsed equals the alignment shift. Center used half the slack and Right all
                // of it, so the width below rebuilds the original available width. Example: frame
                // 200, margins 10/10, Center shift 40 gives 200 + 20 + 80 = 300.
                double slackUsed = child._drawHOffset - child.Margin.Left;
                fragment.Layout(new Size(
                    opw + child.Margin.Left + child.Margin.Right
                        + (child.Alignment == BoxAlignment.Center ? 2 * slackUsed : slackUsed),
                    child._drawOuterHeight));
                // The perspective division turns each vertex back into canvas coordinates, which
                // are then expressed relative to the origin with y pointing up, matching how Draw
                // reads SceneClip.
                fragment.SceneClip = polygon.Vertices
                    .Select(v => (v.X / v.Z - ocx, ocy - v.Y / v.Z))
                    .ToList();
                ordered.Add((fragment, childX, childAbsY));
            }
            return ordered;
        }

        /// <summary>Grundlinie der letzten Textzeile, gemessen vom
        /// oberen Rand des Kastens; null bei beschnittenem Inhalt.</summary>
        public double? LastLineBaselineFromTop()
        {
            // A box that clips its overflow reports no baseline, so nothing aligns to text that
            // may be cut off.
            if (ClipOverflow)
                return null;
            // The search runs from the last placed child backward, and the first finite baseline
            // wins, including one found recursively in nested boxes.
            for (int i = _placed.Count - 1; i >= 0; i--)
            {
                var (child, topOffset, _) = _placed[i];
                double? nested = child switch
                {
                    TextFrame text => text.LastBaselineFromTop,
                    BoxFrame box => box.LastLineBaselineFromTop(),
                    _ => null,
                };
                // The result is measured from the top of the outer height, so it includes the top
                // margin, border and padding through _drawTopChrome.
                if (nested is { } value && double.IsFinite(value))
                    return _drawTopChrome + topOffset + value;
            }
            return null;
        }

        /// <summary>Absoluter Bezugspunkt eines Kindes für Zeichnung und
        /// Verweise.</summary>
        private (double X, double Y) ChildOrigin(double absX, double absY, double topOffset, double height)
        {
            // With y pointing up, the child's bottom-left corner is the content top minus its
            // offset and its height.
            double top = absY + _drawOuterHeight - _drawTopChrome;
            double x = absX + _drawHOffset + _drawBorderLeft + Padding.Left;
            return (x, top - topOffset - height);
        }
        #endregion

        /// <inheritdoc/>
        public override void Draw(IZeichenflaeche canvas, double originX, double originY)
        {
            ArgumentNullException.ThrowIfNull(canvas);

            double absX = originX + X;
            double absY = originY + Y;
            // A non-finite position or cached size draws nothing, which also skips the children
            // and overlays.
            if (!double.IsFinite(absX) || !double.IsFinite(absY)
                || !double.IsFinite(_drawOuterHeight)
                || !double.IsFinite(_drawOuterWidth))
                return;

            // Der Außenabstand gehört nicht zur bemalten Fläche; oben
            // entfällt er bei Fortsetzungen, unten bei nicht letzten
            // Fragmenten.
            double topMargin = _isContinuation ? 0 : Margin.Top;
            // Draw places the areaTop, areaBottom and frameBasisX edges exactly as
            // ComputeTransformOrigin does, so both share one painted rectangle.
            double bottomMargin = _drawIsLastFragment ? Margin.Bottom : 0;
            double areaBottom = absY + bottomMargin;
            double areaTop = absY + _drawOuterHeight - topMargin;
            double areaHeight = areaTop - areaBottom;
            double frameBasisX = absX + _drawHOffset;
            // The affine transform and the projection exclude each other: Preserve3dChildren
            // selects the projection, otherwise a finite Transform is used. Both need a painted
            // area that is not empty.
            var hasTransform = !Preserve3dChildren
                && Transform is { IsFinite: true }
                && _drawOuterWidth > 0 && areaHeight > 0;
            bool usesProjection = Preserve3dChildren && Projective is not null
                && _drawOuterWidth > 0 && areaHeight > 0;
            bool usesBlend = BlendMode is not null;
            bool usesClip = ClipPathShape is not null && _drawOuterWidth > 0 && areaHeight > 0;
            // The origin is always computed, but it is used only by the transform and projection
            // paths.
            var (transformCx, transformCy, _, _) = ComputeTransformOrigin(absX, absY);

            // Rounded corners apply only to a box that was not split. On fragments, radii stays
            // null and hasRadius is false.
            var radii = !_isContinuation && _drawIsLastFragment ? EffectiveCornerRadii(_drawOuterWidth, areaHeight) : null;

            bool hasRadius = radii is not null && Array.Exists(radii, static r => r > 0);
            bool imageOnlyFill = Background is { } sf
                && sf.Image is not null && sf.Gradient is null && sf.Svg is null && sf.Conic is null;
            // The projected path is used only when everything can be drawn as projected polygons:
            // no blend mode, no blurred shadow, a plain or image-only fill, and either no border
            // or one uniform solid border.
            bool useProjectiveClip = (hasTransform || usesProjection) && Projective is not null && !usesBlend
                && (Shadow is null || Shadow.Blur <= 0)
                && ((Background is null || IsSimpleFill(Background)) || imageOnlyFill)
                && (!HasAnyBorder() || TryUniformSolidBorder(out _));

            List<(double X, double Y)>? projectedClip = null;
            if (useProjectiveClip && usesClip)
            {
                // A clip shape that cannot be projected, such as an unsupported kind or too few
                // values, turns the whole projected path off in favour of the canvas-matrix path.
                projectedClip = ProjectClipShapePoints(
                    ClipPathShape!, frameBasisX, areaBottom, _drawOuterWidth, areaHeight,
                    transformCx, transformCy);
                if (projectedClip is null)
                    useProjectiveClip = false;
            }
            // The box outline relative to the origin, with corners flattened through the
            // projection when radii exist. It is non-null whenever the projected path is used.
            List<(double X, double Y)>? projectedRounded = useProjectiveClip
                ? RoundedRectRelativePoints(
                    frameBasisX, areaBottom, _drawOuterWidth, areaHeight,
                    hasRadius ? radii : null,
                    transformCx, transformCy, _drawOuterWidth, areaHeight)
                : null;
            // A single text child of a transformed box is drawn by ProjectedTextPainter. If that
            // succeeds, the stacking loop later skips it.
            var projectiveText = hasTransform && useProjectiveClip && _placed.Count == 1
                && _placed[0].Child is TextFrame ? (TextFrame)_placed[0].Child : null;
            bool projectiveTextPainted = false;

            if (useProjectiveClip)
            {
                // Everything painted in this block shares one Save/Restore, so both clip polygons
                // end at the Restore below.
                canvas.Save();
                if (projectedClip is not null)
                    ClipToProjectedPolygon(canvas, projectedClip);
                // SceneClip points are stored with y pointing up relative to the origin and are
                // converted back to canvas coordinates here.
                if (SceneClip is { Count: >= 3 } sceneClip)
                    ClipToProjectedPolygon(canvas, sceneClip.Select(p =>
                        (transformCx + p.X, transformCy - p.Y)).ToList());
                var shadowState = Shadow;
                if (shadowState != null)
                {
                    // Only unblurred shadows reach this path. The shadow is the box outline
                    // shifted by the shadow offset before projection.
                    List<(double X, double Y)> shadowPoints = RoundedRectRelativePoints(
                        frameBasisX + shadowState.OffsetX, areaBottom + shadowState.OffsetY,
                        _drawOuterWidth, areaHeight, hasRadius ? radii : null,
                        transformCx, transformCy, _drawOuterWidth, areaHeight);
                    var shadowPolygon = ProjectRelativePolygonToCanvas(
                        shadowPoints, _drawOuterWidth, areaHeight, transformCx, transformCy);
                    if (shadowPolygon is not null)
                    {
                        canvas.Save();
                        if (shadowState.Opacity < 1.0)
                            canvas.SetOpacity(shadowState.Opacity);
                        canvas.SetFillColor(shadowState.Color);
                        FillProjectedPolygon(canvas, shadowPolygon);
                        canvas.Restore();
                    }
                }
                // A colour fill is drawn as a projected polygon. An image fill is used here only
                // when that polygon cannot be projected.
                if (Background?.Color is { } fillColor && projectedRounded is not null)
                {
                    var fillPolygon = ProjectRelativePolygonToCanvas(
                        projectedRounded, _drawOuterWidth, areaHeight, transformCx, transformCy);
                    if (fillPolygon is not null)
                    {
                        canvas.SetFillColor(fillColor);
                        FillProjectedPolygon(canvas, fillPolygon);
                    }
                    else if (Background?.Image is { } fillImage)
                    {
                        // The rounded outline clips the image only when there are radii and that
                        // outline can be projected.
                        bool clipToRadii = hasRadius && projectedRounded is not null;
                        var radiusPolygon = clipToRadii
                            ? ProjectRelativePolygonToCanvas(projectedRounded!, _drawOuterWidth, areaHeight, transformCx, transformCy)
                            : null;
                        bool clipped = radiusPolygon is not null;
                        if (radiusPolygon is not null)
                        {
                            canvas.Save();
                            ClipToProjectedPolygon(canvas, radiusPolygon);
                        }
                        // A repeat mode selects tiled projected drawing. Without one, the image is
                        // drawn once with its fit and anchor.
                        if (Background!.Repeat != BackgroundRepeat.None)
                            ProjectedImagePainter.TryDrawRepeated(
                                canvas, fillImage, Background.Repeat,
                                frameBasisX, areaBottom, _drawOuterWidth, areaHeight,
                                Projective!, transformCx, transformCy, _drawOuterWidth, areaHeight);
                        else
                            ProjectedImagePainter.TryDraw(
                                canvas, fillImage, Background.Fit, Background.Anchor,
                                frameBasisX, areaBottom, _drawOuterWidth, areaHeight,
                                Projective!, transformCx, transformCy, _drawOuterWidth, areaHeight);
                        if (clipped)
                            canvas.Restore();
                    }
                }
                else if (Background?.Image is { } fillImage)
                {
                    // Image without a colour: the same clipping and tiling rules as the fallback
                    // above.
                    var radiusPolygon = hasRadius && projectedRounded is not null
                        ? ProjectRelativePolygonToCanvas(projectedRounded, _drawOuterWidth, areaHeight, transformCx, transformCy)
                        : null;
                    bool clipped = radiusPolygon is not null;
                    if (radiusPolygon is not null)
                    {
                        canvas.Save();
                        ClipToProjectedPolygon(canvas, radiusPolygon);
                    }
                    if (Background!.Repeat != BackgroundRepeat.None)
                        ProjectedImagePainter.TryDrawRepeated(
                            canvas, fillImage, Background.Repeat,
                            frameBasisX, areaBottom, _drawOuterWidth, areaHeight,
                            Projective!, transformCx, transformCy, _drawOuterWidth, areaHeight);
                    else
                        ProjectedImagePainter.TryDraw(
                            canvas, fillImage, Background.Fit, Background.Anchor,
                            frameBasisX, areaBottom, _drawOuterWidth, areaHeight,
                            Projective!, transformCx, transformCy, _drawOuterWidth, areaHeight);
                    if (clipped)
                        canvas.Restore();
                }

                // TryDrawExact reports whether it painted the text, and that result decides
                // whether the text child is drawn again in the stacking loop.
                if (projectiveText is not null)
                {
                    var origin = ChildOrigin(absX, absY, _placed[0].TopOffset, _placed[0].Height);
                    projectiveTextPainted = ProjectedTextPainter.TryDrawExact(
                        canvas, projectiveText, origin.X, origin.Y,
                        projectiveText.FrameSize.Width, _placed[0].Height,
                        Projective!, transformCx, transformCy, _drawOuterWidth, areaHeight);
                }

                // Ends the projected fill stage. The projected border and outline are stroked
                // after the children, in the block near the end of Draw.
                canvas.Restore();
            }

            // Transformation, Mischmodus und clip-path gelten für
            // Füllung, Kinder und Umrandung gemeinsam.
            if (hasTransform || usesBlend || usesClip)
                canvas.Save();
            // The blend mode is set inside the shared Save, so it also covers the children and the
            // border and ends at the matching Restore.
            if (usesBlend) canvas.SetBlendMode(BlendMode!);
            if (hasTransform)
            {
                // Matrix um den Transformations-Ursprung; die y-Achse
                // ist gespiegelt, da die Zeichenfläche von unten nach
                // oben zählt.
                var m = Transform!.Value;
                // The translation parts are resolved against the painted width and height, so
                // percentage offsets refer to the box itself.
                double tx = m.ResolveE(_drawOuterWidth, areaHeight);
                double ty = m.ResolveF(_drawOuterWidth, areaHeight);
                double a = m.A, b = -m.B, c = -m.C, d = m.D;
                double e = -ty;
                // This wraps the matrix between two translations to and from the origin, so the
                // origin point stays fixed. Example: a pure translation (a = d = 1, b = c = 0)
                // gives f = tx and g = -ty; a scale of 2 about cx = 50 gives f = tx - 50.
                double f = tx + transformCx * (1 - a) - c * transformCy;
                double g = e + transformCy * (1 - d) - b * transformCx;
                canvas.ConcatMatrix(a, b, c, d, f, g);
            }
            // The clip shape is applied after the matrix, so the shape moves with the transformed
            // box.
            if (usesClip)
                ClipToShape(canvas, ClipPathShape!, frameBasisX, areaBottom, _drawOuterWidth, areaHeight);

            // Schatten zuerst.
            if (Shadow is { } boxShadow
                && _drawOuterWidth > 0 && areaHeight > 0
                && !useProjectiveClip)
                TableFrame.DrawShadowRect(
                    canvas, boxShadow, frameBasisX, areaBottom, _drawOuterWidth, areaHeight,
                    hasRadius ? radii : null);

            // On the projected path the fill was already painted, so these canvas-matrix fills are
            // skipped.
            if (Background is { } fill
                && _drawOuterWidth > 0 && areaHeight > 0
                && !useProjectiveClip)
            {
                // A plain colour with rounded corners fills the rounded path directly. Gradients
                // and images are instead clipped to that path and filled as a rectangle.
                if (hasRadius && fill.Color is { } solidColor && fill.Gradient is null && fill.Image is null)
                {
                    canvas.SetFillColor(solidColor);
                    RoundedRectPath(canvas, frameBasisX, areaBottom, _drawOuterWidth, areaHeight, radii!);
                    canvas.FillPath();
                }
                else if (hasRadius)
                {
                    canvas.Save();
                    RoundedRectPath(canvas, frameBasisX, areaBottom, _drawOuterWidth, areaHeight, radii!);
                    canvas.ClipPath();
                    TableFrame.FillArea(canvas, fill, frameBasisX, areaBottom, _drawOuterWidth, areaHeight);
                    canvas.Restore();
                }
                else
                {
                    TableFrame.FillArea(canvas, fill, frameBasisX, areaBottom, _drawOuterWidth, areaHeight);
                }
            }

            // Overflow clipping follows the rounded path when there are corner radii, otherwise
            // the painted rectangle. The Restore comes before the borders, so the borders are not
            // clipped.
            bool clipInner = ClipOverflow && _drawOuterWidth > 0 && areaHeight > 0;
            if (clipInner)
            {
                canvas.Save();
                if (hasRadius)
                {
                    RoundedRectPath(canvas, frameBasisX, areaBottom, _drawOuterWidth, areaHeight, radii!);
                    canvas.ClipPath();
                }
                else
                    canvas.ClipRectangle(frameBasisX, areaBottom, _drawOuterWidth, areaHeight);
            }

            // Asks for a depth-sorted order first; a null result selects the plain loop over
            // _placed.
            var scenePaintOrder = ComputeScenePaintOrder(absX, absY);
            if (scenePaintOrder is not null)
            {
                foreach (var (childAtOrigin, childX, childY) in scenePaintOrder)
                {
                    // Scene entries carry absolute positions, so each child is positioned and then
                    // drawn with a zero origin.
                    childAtOrigin.X = childX;
                    childAtOrigin.Y = childY;
                    childAtOrigin.Draw(canvas, 0, 0);
                }
            }
            else
            {
                // Child positions are written back into the children before drawing, which
                // EmitLinks repeats with the same rule.
                foreach ((LayoutObject child, double TopOffset, double Height) in _placed)
                {
                    var origin = ChildOrigin(absX, absY, TopOffset, Height);
                    child.X = origin.X;
                    child.Y = origin.Y;
                    if (!projectiveTextPainted || !ReferenceEquals(child, projectiveText))
                        child.Draw(canvas, 0, 0);
                }
            }

            if (clipInner)
                canvas.Restore();

            // Border choice: a uniform double border only on a box that was not split, then a
            // uniform solid border along the rounded path, and otherwise the side-by-side painter
            // that leaves out the edges of split fragments.
            if (!useProjectiveClip)
            {
                TableLineStyle? doubleBorder;
                if (!_isContinuation && _drawIsLastFragment
                    && _drawOuterWidth > 0 && areaHeight > 0 && TryUniformDoubleBorder(out doubleBorder))
                    StrokeDoubleBorder(canvas, doubleBorder!, frameBasisX, areaBottom, _drawOuterWidth, areaHeight);
                else if (hasRadius && TryUniformSolidBorder(out TableLineStyle? roundedBorder))
                    StrokeRoundedBorder(
                        canvas, roundedBorder!, frameBasisX, areaBottom, _drawOuterWidth, areaHeight, radii!);
                else
                    PaintBorders(canvas, frameBasisX, areaBottom, _drawOuterWidth, areaHeight);
            }

            var outline = Outline;
            if (outline != null && outline.IsVisible && _drawOuterWidth > 0 && areaHeight > 0
                && !useProjectiveClip)
            {
                // The rectangle is pushed out by the offset plus half the line width, so the
                // stroke's inner edge sits exactly OutlineOffset outside the box. Example: offset
                // 2 with width 4 gives 4.
                double off = OutlineOffset + outline.Width / 2;
                canvas.SetStrokeColor(outline.Color ?? [0d]);
                canvas.SetLineWidth(outline.Width);
                canvas.DrawRectangle(frameBasisX - off, areaBottom - off, _drawOuterWidth + 2 * off, areaHeight + 2 * off, false, true);
            }

            // Schwebende Kinder über dem Stapel, nur auf dem ersten
            // Fragment; sie liegen innerhalb von Transformation und
            // clip-path des Kastens.
            if (_overlays.Count > 0 && !_isContinuation && _drawOuterWidth > 0 && areaHeight > 0
                && scenePaintOrder is null)
            {
                // Overlays are drawn only when no scene order was used, since sorting already drew
                // the projected overlays among the children.
                foreach (var overlay in _overlays)
                {
                    var childSize = overlay.Child.Layout(new Size(overlay.Width, double.PositiveInfinity)).NeededSize;
                    double ch = double.IsFinite(childSize.Height) ? childSize.Height : 0;
                    overlay.Child.Layout(new Size(overlay.Width, ch));
                    double ox = frameBasisX;
                    // Top is measured down from the painted top edge and Bottom up from the bottom
                    // edge; with neither, the overlay hangs from the top.
                    double oy = overlay.Top is { } t ? areaTop - t - ch
                        : overlay.Bottom is { } b ? areaBottom + b
                        : areaTop - ch;
                    overlay.Child.X = 0;
                    overlay.Child.Y = 0;
                    // X and Y are set to 0, so the full absolute position comes in as the draw
                    // origin. A set Left takes precedence over Right.
                    overlay.Child.Draw(canvas,
                        ox + (overlay.Left ?? (_drawOuterWidth - (overlay.Right ?? 0) - overlay.Width)), oy);
                }
            }

            // Closes the shared Save, so the blend mode, the matrix and the clip shape stop here,
            // before the projected strokes.
            if (hasTransform || usesBlend || usesClip)
                canvas.Restore();

            {
                // Projected borders and outlines are stroked after the children, under the same
                // clip polygons as the projected fill stage.
                var strokedOutline = Outline;
                if (useProjectiveClip
                    && (projectedRounded is not null
                        || (strokedOutline?.IsVisible == true)))
                {
                    canvas.Save();
                    if (projectedClip is not null)
                        ClipToProjectedPolygon(canvas, projectedClip);
                    if (SceneClip is { Count: >= 3 } sceneClip)
                        ClipToProjectedPolygon(canvas, sceneClip.Select(p =>
                            (transformCx + p.X, transformCy - p.Y)).ToList());
                    if (TryUniformSolidBorder(out TableLineStyle? projectedUniformBorder) && projectedRounded is not null)
                    {
                        // A split fragment strokes a rectangle pushed past its omitted edges and
                        // clips exactly at those edges, so only the drawn sides remain.
                        bool splitFragment = _isContinuation || !_drawIsLastFragment;
                        // Example with a border width of 2 on a continuation that is also not
                        // last: the stroked rectangle grows 2 beyond the top and bottom edges. The
                        // clip grows 2 sideways but ends exactly at the top and bottom, so only
                        // the two side strokes show.
                        double bw = projectedUniformBorder!.Width;
                        double extendTop = _isContinuation ? bw : 0;
                        double extendBottom = _drawIsLastFragment ? 0 : bw;
                        var strokeRelative = splitFragment
                            ? RoundedRectRelativePoints(
                                frameBasisX, areaBottom - extendBottom,
                                _drawOuterWidth, areaHeight + extendBottom + extendTop,
                                null, transformCx, transformCy, _drawOuterWidth, areaHeight)
                            : projectedRounded;
                        var borderPolygon = ProjectRelativePolygonToCanvas(strokeRelative, _drawOuterWidth, areaHeight, transformCx, transformCy);
                        var fragmentClip = splitFragment
                            ? ProjectRelativePolygonToCanvas(
                                RoundedRectRelativePoints(
                                    frameBasisX - bw, areaBottom - bw + extendBottom,
                                    _drawOuterWidth + 2 * bw, areaHeight + 2 * bw - extendTop - extendBottom,
                                    null, transformCx, transformCy, _drawOuterWidth, areaHeight),
                                _drawOuterWidth, areaHeight, transformCx, transformCy)
                            : null;
                        // A split fragment strokes only if its clip polygon could be projected
                        // too; otherwise nothing is stroked, rather than all four sides.
                        if (borderPolygon is not null && (!splitFragment || fragmentClip is not null))
                        {
                            canvas.Save();
                            if (fragmentClip is not null)
                                ClipToProjectedPolygon(canvas, fragmentClip);
                            canvas.SetStrokeColor(projectedUniformBorder.Color ?? [0d]);
                            canvas.SetLineWidth(projectedUniformBorder.Width);
                            StrokeProjectedPolygon(canvas, borderPolygon);
                            canvas.Restore();
                        }
                    }
                    if (strokedOutline is { IsVisible: true } projectedOutline)
                    {
                        // Same outward shift as the flat outline, applied before projection; the
                        // outline rectangle is never rounded here.
                        double inset = OutlineOffset + projectedOutline.Width / 2;
                        var rounded = RoundedRectRelativePoints(
                            frameBasisX - inset, areaBottom - inset,
                            _drawOuterWidth + 2 * inset, areaHeight + 2 * inset,
                            null,
                            transformCx, transformCy, _drawOuterWidth, areaHeight);
                        var polygon = ProjectRelativePolygonToCanvas(
                            rounded, _drawOuterWidth, areaHeight, transformCx, transformCy);
                        if (polygon is not null)
                        {
                            canvas.SetStrokeColor(projectedOutline.Color ?? [0d]);
                            canvas.SetLineWidth(projectedOutline.Width);
                            StrokeProjectedPolygon(canvas, polygon);
                        }
                    }
                    canvas.Restore();
                }
            }
        }

        /// <summary>
        /// Reports whether any side has a style at all, visible or not.
        /// </summary>
        private bool HasAnyBorder()
            => BorderTop is not null || BorderRight is not null
            || BorderBottom is not null || BorderLeft is not null;

        /// <summary>
        /// A fill is simple when it has no gradient, image, SVG or conic part, which leaves at most
        /// a plain colour.
        /// </summary>
        private static bool IsSimpleFill(TableAreaFill fill)
            => fill.Gradient is null && fill.Image is null && fill.Svg is null && fill.Conic is null;

        /// <summary>
        /// Produces points relative to (cx, cy) with y flipped. Without radii it returns the four
        /// corners. Otherwise it runs along the bottom, right, top and left edges, and each corner
        /// curve is flattened by Projective starting from the last point added.
        /// </summary>
        private List<(double X, double Y)> RoundedRectRelativePoints(
            double left, double bottom, double width, double height, double[]? radii,
            double cx, double cy, double percentWidth, double percentHeight)
        {
            List<(double X, double Y)> pts;
            (double X, double Y) Rel(double x, double y) => (x - cx, -(y - cy));
            void AddCubic(
                (double X, double Y) c1,
                (double X, double Y) c2,
                (double X, double Y) end)
                => pts.AddRange(Projective!.FlattenCubicForProjection(
                    pts[^1], c1, c2, end, percentWidth, percentHeight));
            double right = left + width, top = bottom + height;
            // All radii at zero or below, or a null array, give a plain four-point polygon with no
            // curve flattening.
            if (radii is null || !Array.Exists(radii, r => r > 0))
            {
                return [Rel(left, bottom), Rel(right, bottom), Rel(right, top), Rel(left, top)];
            }

            double tl = radii[0], tr = radii[1], br = radii[2], bl = radii[3];
            // The path starts after the bottom-left radius, and each side is a straight point
            // followed by the corner curve that ends it.
            pts = [ Rel(left + bl, bottom) ];
            pts.Add(Rel(right - br, bottom));
            AddCubic(
                Rel(right - br + KappaBox * br, bottom),
                Rel(right, bottom + br - KappaBox * br),
                Rel(right, bottom + br));

            pts.Add(Rel(right, top - tr));
            AddCubic(
                Rel(right, top - tr + KappaBox * tr),
                Rel(right - tr + KappaBox * tr, top),
                Rel(right - tr, top));
            pts.Add(Rel(left + tl, top));
            AddCubic(
                Rel(left + tl - KappaBox * tl, top),
                Rel(left, top - tl + KappaBox * tl),
                Rel(left, top - tl));

            pts.Add(Rel(left, bottom + bl));
            AddCubic(
                Rel(left, bottom + bl - KappaBox * bl),
                Rel(left + bl - KappaBox * bl, bottom),
                Rel(left + bl, bottom));
            return pts;
        }

        /// <summary>
        /// Projective clips and maps the relative polygon. Fewer than three surviving points count
        /// as nothing to draw, and the remaining points are mapped back to canvas coordinates
        /// around the origin.
        /// </summary>
        private List<(double X, double Y)>? ProjectRelativePolygonToCanvas(
            IReadOnlyList<(double X, double Y)> relativePoints,
            double percentWidth, double percentHeight,
            double cx, double cy)
        {
            var projected = Projective!.ProjectClippedPolygon(relativePoints, percentWidth, percentHeight);
            if (projected is null || projected.Count < 3)
                return null;
            var points = new List<(double X, double Y)>(projected.Count);
            foreach (var (x, y) in projected)
                points.Add((cx + x, cy - y));
            return points;
        }

        /// <summary>
        /// The caller must pass at least one point; the path is closed back to the first point.
        /// </summary>
        private static void BuildProjectedPolygonPath(
            IZeichenflaeche canvas, List<(double X, double Y)> points)
        {
            canvas.MoveTo(points[0].X, points[0].Y);
            for (int i = 1; i < points.Count; i++)
                canvas.LineTo(points[i].X, points[i].Y);
            canvas.ClosePath();
        }

        private static void FillProjectedPolygon(
            IZeichenflaeche canvas, List<(double X, double Y)> points)
        {
            BuildProjectedPolygonPath(canvas, points);
            canvas.FillPath();
        }

        private static void StrokeProjectedPolygon(
            IZeichenflaeche canvas, List<(double X, double Y)> points)
        {
            BuildProjectedPolygonPath(canvas, points);
            canvas.StrokePath();
        }

        private static void ClipToProjectedPolygon(
            IZeichenflaeche canvas, List<(double X, double Y)> points)
        {
            BuildProjectedPolygonPath(canvas, points);
            canvas.ClipPath();
        }

        private static void ClipToShape(
            IZeichenflaeche canvas, ClipShape shape,
            double left, double bottom, double width, double height)
            => ClipShapeRenderer.Apply(canvas, shape, left, bottom, width, height);

        /// <summary>
        /// Supports inset, circle and polygon shapes. For any other kind, or too few values, it
        /// returns null, which makes Draw give up the projected path. Percent flags are read index
        /// by index alongside Values.
        /// </summary>
        private List<(double X, double Y)>? ProjectClipShapePoints(
            ClipShape shape, double left, double bottom, double width, double height,
            double cx, double cy)
        {
            (double X, double Y) Rel(double x, double y) => (x - cx, -(y - cy));
            List<(double X, double Y)>? polygon = null;
            void AddCubic(
                (double X, double Y) c1,
                (double X, double Y) c2,
                (double X, double Y) end)
                => polygon!.AddRange(Projective!.FlattenCubicForProjection(
                    polygon[^1], c1, c2, end, width, height));
            switch (shape.Kind)
            {
                // Inset values are ordered top, right, bottom, left. The percentages refer to the
                // height for top and bottom and to the width for left and right; the width and
                // height are clamped at 0.
                case ClipShapeKind.Inset when shape.Values.Count >= 4:
                    double top = shape.IsPercent[0] ? shape.Values[0] * height : shape.Values[0];
                    double right = shape.IsPercent[1] ? shape.Values[1] * width : shape.Values[1];
                    double botInset = shape.IsPercent[2] ? shape.Values[2] * height : shape.Values[2];
                    double leftInset = shape.IsPercent[3] ? shape.Values[3] * width : shape.Values[3];
                    double l = left + leftInset, b = bottom + botInset;
                    double w = Math.Max(0, width - leftInset - right);
                    double h = Math.Max(0, height - top - botInset);
                    polygon = [ Rel(l, b), Rel(l + w, b), Rel(l + w, b + h), Rel(l, b + h) ];
                    break;
                // A percent radius refers to the smaller side. The centre y is given from the top
                // and converted to the y-up canvas, for example 25 on a 100-high box lands 75
                // above the bottom.
                case ClipShapeKind.Circle when shape.Values.Count >= 3:
                    double r = shape.IsPercent[0] ? shape.Values[0] * Math.Min(width, height) : shape.Values[0];
                    double centerX = left + (shape.IsPercent[1] ? shape.Values[1] * width : shape.Values[1]);
                    double centerY = shape.IsPercent[2] ? shape.Values[2] * height : shape.Values[2];
                    double y = bottom + (height - centerY);
                    polygon = [ Rel(centerX + r, y) ];
                    AddCubic(
                        Rel(centerX + r, y + KappaBox * r),
                        Rel(centerX + KappaBox * r, y + r),
                        Rel(centerX, y + r));
                    AddCubic(
                        Rel(centerX - KappaBox * r, y + r),
                        Rel(centerX - r, y + KappaBox * r),
                        Rel(centerX - r, y));
                    AddCubic(
                        Rel(centerX - r, y - KappaBox * r),
                        Rel(centerX - KappaBox * r, y - r),
                        Rel(centerX, y - r));
                    AddCubic(
                        Rel(centerX + KappaBox * r, y - r),
                        Rel(centerX + r, y - KappaBox * r),
                        Rel(centerX + r, y));
                    break;
                // Polygon values come in x/y pairs and need at least three points; y is measured
                // from the top, like the circle.
                case ClipShapeKind.Polygon when shape.Values.Count >= 6 && shape.Values.Count % 2 == 0:
                    polygon = [];
                    for (int i = 0; i + 1 < shape.Values.Count; i += 2)
                    {
                        double px = left + (shape.IsPercent[i] ? shape.Values[i] * width : shape.Values[i]);
                        double py = shape.IsPercent[i + 1] ? shape.Values[i + 1] * height : shape.Values[i + 1];
                        double yy = bottom + (height - py);
                        polygon.Add(Rel(px, yy));
                    }
                    break;
            }
            // Every shape that is built is projected in the same space as the box, with the same
            // width and height.
            return polygon is null
                ? null
                : ProjectRelativePolygonToCanvas(polygon, width, height, cx, cy);
        }

        /// <summary>
        /// The four sides must be the same instance, not just equal values: SetBorder passes,
        /// separately created equal styles do not. The out value is BorderTop, or None, even when
        /// the method returns false.
        /// </summary>
        private bool TryUniformSolidBorder(out TableLineStyle? border)
        {
            border = BorderTop ?? TableLineStyle.None;
            return BorderTop is { IsVisible: true, ColorSpace: null, Dash: TableLineDash.Solid }
                && ReferenceEquals(BorderTop, BorderRight)
                && ReferenceEquals(BorderTop, BorderBottom)
                && ReferenceEquals(BorderTop, BorderLeft);
        }

        private bool TryUniformDoubleBorder(out TableLineStyle? border)
        {
            border = BorderTop ?? TableLineStyle.None;
            // The same reference rule as the solid check, for the double dash.
            return BorderTop is { IsVisible: true, ColorSpace: null, Dash: TableLineDash.Double }
                && ReferenceEquals(BorderTop, BorderRight)
                && ReferenceEquals(BorderTop, BorderBottom)
                && ReferenceEquals(BorderTop, BorderLeft);
        }

        private static void StrokeDoubleBorder(
            IZeichenflaeche canvas, TableLineStyle border,
            double left, double bottom, double width, double height)
        {
            // The border width is split into three bands of lines one third wide. Example: width 6
            // gives lines of 2 at insets 1 and 5, covering 0..2 and 4..6 with a gap from 2 to 4.
            double full = border.Width;
            double lineWidth = full / 3;
            canvas.SetStrokeColor(border.Color ?? [0d]);
            canvas.SetLineWidth(lineWidth);
            double outerInset = full / 6;
            canvas.DrawRectangle(left + outerInset, bottom + outerInset, width - 2 * outerInset, height - 2 * outerInset, false, true);
            double innerInset = 5 * full / 6;
            // The inner rectangle is skipped when the box is too small for it; the outer one is
            // always drawn.
            if (width - 2 * innerInset > 0 && height - 2 * innerInset > 0)
                canvas.DrawRectangle(left + innerInset, bottom + innerInset, width - 2 * innerInset, height - 2 * innerInset, false, true);
        }

        private static void StrokeRoundedBorder(
            IZeichenflaeche canvas, TableLineStyle border, double left, double bottom, double width, double height,
            double[] radii)
        {
            canvas.SetStrokeColor(border.Color ?? [0d]);
            canvas.SetLineWidth(border.Width);
            RoundedRectPath(canvas, left, bottom, width, height, radii);
            canvas.StrokePath();
        }

        /// <summary>
        /// Wirksame Eckenradien (links oben, rechts oben,
        /// rechts unten, links unten), je begrenzt auf die
        /// Hälfte der kleineren Seite.
        /// </summary>
        private double[] EffectiveCornerRadii(double width, double height)
        {
            // Example: on 100×40 the ceiling is 20. A percent of 0.25 gives 10, a point value of
            // 30 is cut to 20, and -1 falls back to CornerRadius. Non-finite or non-positive
            // values become 0.
            double ceiling = Math.Min(width, height) / 2;
            var radii = new double[4];
            for (int i = 0; i < 4; i++)
            {
                double percent = CornerRadiiPercent is not null && i < CornerRadiiPercent.Length ? CornerRadiiPercent[i] : 0;
                double point = CornerRadiiPoints is not null && i < CornerRadiiPoints.Length && CornerRadiiPoints[i] >= 0
                    ? CornerRadiiPoints[i] : CornerRadius;
                double raw = percent > 0 ? percent * Math.Min(width, height) : point;
                radii[i] = double.IsFinite(raw) && raw > 0 ? Math.Min(raw, ceiling) : 0;
            }
            return radii;
        }

        /// <summary>
        /// Pfad eines Rechtecks mit gerundeten Ecken (Radien
        /// links oben, rechts oben, rechts unten, links unten).
        /// </summary>
        public static void RoundedRectPath(
            IZeichenflaeche canvas,
            double left, double bottom, double width, double height,
            double[] radii)
        {
            // Builds the path only; the caller fills, strokes or clips it. Zero radii give
            // degenerate curves, so the result is a plain rectangle.
            double right = left + width;
            double top = bottom + height;
            double tl = radii[0], tr = radii[1], br = radii[2], bl = radii[3];

            canvas.MoveTo(left + bl, bottom);
            canvas.LineTo(right - br, bottom);
            canvas.CurveTo(
                right - br + KappaBox * br, bottom,
                right, bottom + br - KappaBox * br,
                right, bottom + br);

            canvas.LineTo(right, top - tr);
            canvas.CurveTo(
                right, top - tr + KappaBox * tr,
                right - tr + KappaBox * tr, top,
                right - tr, top);
            canvas.LineTo(left + tl, top);
            canvas.CurveTo(
                left + tl - KappaBox * tl, top,
                left, top - tl + KappaBox * tl,
                left, top - tl);

            canvas.LineTo(left, bottom + bl);
            canvas.CurveTo(
                left, bottom + bl - KappaBox * bl,
                left + bl - KappaBox * bl, bottom,
                left + bl, bottom);
            canvas.ClosePath();
        }

        /// <summary>
        /// Zeichnet die einzelnen Umrandungen; die obere nur
        /// auf dem ersten, die untere nur auf dem letzten
        /// Fragment.
        /// </summary>
        private void PaintBorders(IZeichenflaeche canvas, double left, double bottom, double width, double height)
        {
            // An empty area paints no borders at all.
            if (width <= 0 || height <= 0) return;

            double right = left + width, top = bottom + height;
            var painter = new TableLinePainter();
            if (!_isContinuation) // oberer Rand nur auf dem ersten Fragment
                painter.Add(left, top, right, top, 1, BorderTop);
            if (_drawIsLastFragment) // unterer Rand nur auf dem letzten Fragment
                painter.Add(left, bottom, right, bottom, 1, BorderBottom);
            painter.Add(left, bottom, left, top, 1, BorderLeft);
            painter.Add(right, bottom, right, top, 1, BorderRight);
            painter.Paint(canvas);
        }

        /// <inheritdoc/>
        public override void EmitLinks(
            IZeichenflaeche canvas,
            ISprungziele ziele,
            int pageIndex,
            double originX,
            double originY,
            DrawCollectors? collectors = null)
        {
            // The base links are emitted first, then each placed child is positioned exactly as
            // Draw positions it and emits its own links from a zero origin.
            base.EmitLinks(canvas, ziele, pageIndex, originX, originY, collectors);
            double absX = originX + X, absY = originY + Y;
            if (!double.IsFinite(absX) || !double.IsFinite(absY)) return;
            // Only the stacked children that were placed in the last layout are visited here;
            // overlays are not part of _placed.
            foreach (var (child, topOffset, height) in _placed)
            {
                double absTop = absY + _drawOuterHeight - _drawTopChrome;
                double absChildX = absX + _drawHOffset + _drawBorderLeft + Padding.Left;
                double childY = absTop - topOffset - height;
                child.X = absChildX;
                child.Y = childY;
                child.EmitLinks(canvas, ziele, pageIndex, 0, 0, collectors);
            }
        }

        /// <summary>
        /// Schwebendes Kind mit Abständen und fester Breite.
        /// </summary>
        private sealed record OverlaySpec(LayoutObject Child, double? Left, double? Top, double? Right, double? Bottom, double Width);
    }
}
