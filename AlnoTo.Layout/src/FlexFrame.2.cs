namespace AlnoTo.Layout
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using AlnoTo.Grafik;

    /// <summary>
    /// The flex container: a CSS-flexbox-style one-dimensional box. Its children flow along the
    /// main axis — horizontally (`Row`) or vertically (`Column`) — and are framed per-item
    /// (`Add`'s grow/shrink/basis/order/align) rather than per-row like the table. The layout
    /// engine first measures each child natural extent, sizes the main axis, then optionally
    /// wraps lines, resolves the flex factors against the free space, distributes the free space
    /// along the main axis per `Justify`, aligns cross-axis per `AlignItems`/per-child, and sizes
    /// the cross axis.
    /// </summary>
    public sealed class FlexFrame : LayoutObject
    {
        private const double LargeHeight = 1000000.0;

        private readonly List<LayoutObject> _children = new List<LayoutObject>();
        private readonly List<(double Grow, double Shrink, double Basis)> _flex = new List<(double, double, double)>();
        private readonly List<int> _order = new List<int>();
        private readonly List<FlexAlign?> _align = new List<FlexAlign?>();
        private bool _lastLayoutFits = true;
        // The size set from outside, kept apart from the size Layout writes back into FrameSize.
        private Size _declaredFrameSize;
        private Size? _writtenFrameSize;

        // Auto-placements recorded by `Layout`, consumed by `Draw`/`EmitLinks`.
        private readonly List<(LayoutObject Child, double LeftOffset, double TopOffset, double Width, double Height)> _placed =
            new List<(LayoutObject, double, double, double, double)>();

        /// <summary>The containable child objects in document order.</summary>
        public IReadOnlyList<LayoutObject> Items => _children;

        /// <inheritdoc />
        public override IEnumerable<LayoutObject> Children => _children;

        /// <summary>Flow direction: `Row` (items left→right) or `Column` (items top→bottom).</summary>
        public FlexDirection Direction { get; set; }

        /// <summary>Distribution of the <i>free</i> main-axis space (after flex resolution).</summary>
        public FlexJustify Justify { get; set; }

        /// <summary>Default cross-axis placement for children that don't override it.</summary>
        public FlexAlign AlignItems { get; set; }

        /// <summary>Uniform gap between adjacent items along the main axis (`0` = collapse).</summary>
        public double Gap { get; set; }

        /// <summary>Whether to wrap children onto multiple lines when they overflow the main extent.</summary>
        public bool Wrap { get; set; }

        /// <summary>
        /// The box is content-sized by default: with no `FrameSize` set it hugs its resolved
        /// children, so stacking flex containers/generic boxes in a vertical parent keeps each
        /// one its own size rather than stretching to the parent width. Set `FrameSize`
        /// explicitly to pin it.
        /// </summary>
        public FlexFrame()
        {
            this.Sizing = SizingMode.AutoSize;
        }

        // ------------------------------------------------------------------
        // Child management
        // ------------------------------------------------------------------

        /// <summary>
        /// Adds <paramref name="child"/> as a flex item with its per-item `grow`/`shrink`/`basis`
        /// factors, `order` (ordinal ordering key), and optional `align` override.
        /// </summary>
        public FlexFrame Add(LayoutObject child, double grow = 0.0, double shrink = 1.0, double basis = -1.0, int order = 0, FlexAlign? align = null)
        {
            ArgumentNullException.ThrowIfNull(child);
            if (ReferenceEquals(child, this)) throw new ArgumentException("Ein Flex-Container kann nicht sich selbst als Kind enthalten.", nameof(child));
            // A child may appear only once, because the parallel lists are keyed by index and a
            // duplicate would be placed twice.
            if (_children.Contains(child)) throw new ArgumentException("Dieses Objekt ist bereits ein Kind dieses Containers.", nameof(child));

            _children.Add(child);
            // Negative grow or shrink is clamped to 0. A negative basis means "use the measured
            // natural main size".
            _flex.Add((Math.Max(0.0, grow), Math.Max(0.0, shrink), basis));
            _order.Add(order);
            _align.Add(align);
            return this;
        }

        private FlexAlign AlignFor(int i)
        {
            FlexAlign? a = _align[i];
            // A null override falls back to AlignItems when the layout runs, so changing
            // AlignItems later also affects every item without an override.
            return a ?? AlignItems;
        }

        /// <summary>Stable-sorts the four parallel lists by ascending `Order`, preserving authoring order within equal keys.</summary>
        private void ApplyOrder()
        {
            // Nothing to do while every order key is the default 0.
            bool anyOrder = false;
            foreach (int o in _order)
                if (o != 0) { anyOrder = true; break; }
            if (!anyOrder)
                return;

            // LINQ OrderBy is a stable sort, so items with equal order keys keep the order in
            // which they were added.
            int[] perm = Enumerable.Range(0, _children.Count).OrderBy(i => _order[i]).ToArray();
            List<LayoutObject> nc = perm.Select(i => _children[i]).ToList();
            List<(double, double, double)> nf = perm.Select(i => _flex[i]).ToList();
            List<int> no = perm.Select(i => _order[i]).ToList();
            List<FlexAlign?> na = perm.Select(i => _align[i]).ToList();
            // All four lists are rebuilt from the same permutation so that index i still refers to
            // the same child's flex factors, order key and align override.
            _children.Clear(); _children.AddRange(nc);
            _flex.Clear(); _flex.AddRange(nf);
            _order.Clear(); _order.AddRange(no);
            _align.Clear(); _align.AddRange(na);
        }

        /// <inheritdoc />
        public override LayoutObject Clone()
        {
            // _placed is not copied, so the clone draws no children until its own Layout runs.
            // Copying _lastLayoutFits makes an unlaid clone skip drawing exactly when the original
            // would.
            var copy = new FlexFrame
            {
                Direction = Direction,
                Justify = Justify,
                AlignItems = AlignItems,
                Gap = Gap,
                Wrap = Wrap,
                _lastLayoutFits = _lastLayoutFits,
                _declaredFrameSize = _declaredFrameSize,
                _writtenFrameSize = _writtenFrameSize
            };
            for (int i = 0; i < _children.Count; i++)
                copy.Add(_children[i].Clone(), _flex[i].Grow, _flex[i].Shrink, _flex[i].Basis, _order[i], _align[i]);
            CopyBaseTo(copy);
            return copy;
        }

        // ------------------------------------------------------------------
        // Layout engine — the one-dimensional flex solver
        // ------------------------------------------------------------------

        /// <inheritdoc />
        public override LayoutResult Layout(Size available)
        {
            // The recursion scope is released when LayoutCore returns or throws.
            using var _ = EnterLayoutRecursion();
            return LayoutCore(available);
        }

        private LayoutResult LayoutCore(Size available)
        {
            // The lists are reordered in place and stay sorted, so Items and Children show layout
            // order after the first Layout. Later passes find them already sorted and leave them
            // as they are.
            this.ApplyOrder();

            bool isRow = Direction == FlexDirection.Row;

            // Step 1: box = FrameSize when set, else the available box. A large measureHeight lets
            // a wrapping child (text) report its true needed height, reflowing it to this box's
            // resolved width.
            double W = double.IsFinite(available.Width) ? Math.Max(0.0, available.Width) : 0.0;
            if (_writtenFrameSize is not Size written
                || FrameSize.Width != written.Width || FrameSize.Height != written.Height)
                _declaredFrameSize = FrameSize;
            bool hasW = _declaredFrameSize.Width > 0.0;
            bool hasH = _declaredFrameSize.Height > 0.0;
            int n = _children.Count;

            // Lay the children in this fixed box: their available width is FrameSize.Width if
            // the box has one, else this box's own (resolved / available) width.
            double hostW = hasW ? _declaredFrameSize.Width : W;

            var baseMain = new double[n];
            var baseCross = new double[n];
            for (int i = 0; i < n; i++)
            {
                var meas = MeasureChild(_children[i], hostW);
                double width = meas.Width, height = meas.Height;
                baseMain[i] = isRow ? width : height;
                baseCross[i] = isRow ? height : width;
            }

            double totalGaps = n > 1 ? Gap * (n - 1) : 0.0;

            var basis = new double[n];
            double sumBasis = 0.0;
            for (int i = 0; i < n; i++)
            {
                basis[i] = _flex[i].Basis >= 0.0 ? _flex[i].Basis : baseMain[i];
                sumBasis += basis[i];
            }

            // A column with no pinned height takes the sum of its bases plus gaps, so its free
            // space is 0 and grow has no effect.
            double mainLength = isRow ? (hasW ? _declaredFrameSize.Width : W) : (hasH ? _declaredFrameSize.Height : sumBasis + totalGaps);

            // Step 2: multi-line wrap mode is a separate entry (CSS-Flex-Wrap).
            if (Wrap && isRow && n > 0)
            {
                List<List<int>> lines = this.PartitionLines(basis, mainLength);
                // Only rows wrap, and Column ignores Wrap. If everything fits on one line, the
                // single-line path below gives the same result.
                if (lines.Count > 1) return this.LayoutWrapped(available, lines, baseMain, baseCross, basis, mainLength);
            }
            var mains = new double[n];

            // Step 3: distribute the free main-axis space (after flex resolution).
            double free = mainLength - sumBasis - totalGaps;
            double growSum = 0.0;
            foreach (var f in _flex) growSum += f.Grow;
            if (free > FitTolerance && growSum > 0.0)
            {
                for (int i = 0; i < n; i++) mains[i] = basis[i] + free * _flex[i].Grow / growSum;
            }
            else if (free < -0.001)
            {
                // Shrink is weighted by shrink × basis, so larger items give up more. Example:
                // length 100, bases 80 and 40, shrink 1 each, no gap. Overflow 20 gives mains ≈
                // 66.67 and 33.33.
                double shrinkWeighted = 0.0;
                for (int i = 0; i < n; i++) shrinkWeighted += _flex[i].Shrink * basis[i];
                if (shrinkWeighted > 0.0)
                {
                    double overflow = -free;
                    // Clamped at 0, so a very large overflow cannot produce a negative size.
                    for (int i = 0; i < n; i++) mains[i] = Math.Max(0.0, basis[i] - overflow * _flex[i].Shrink * basis[i] / shrinkWeighted);
                }
                else { Array.Copy(basis, mains, n); }
            }
            else
            {
                Array.Copy(basis, mains, n);
            }

            // Resize each flexed child along the main axis and track the largest cross extent.
            double maxCrossExtent = 0.0;
            for (int i = 0; i < n; i++)
            {
                // An explicit basis always re-lays the child so its frame carries that basis, even
                // when it equals the measured size. Otherwise the child is re-laid only when its
                // size actually changed.
                if (Math.Abs(mains[i] - baseMain[i]) > FitTolerance || _flex[i].Basis >= 0.0)
                    baseCross[i] = ResizeChildMain(_children[i], isRow, mains[i]);
                maxCrossExtent = Math.Max(maxCrossExtent, baseCross[i]);
            }

            double boxW, boxH;
            if (isRow)
            {
                boxW = mainLength;
                boxH = hasH ? _declaredFrameSize.Height : maxCrossExtent;
            }
            else
            {
                boxW = hasW ? _declaredFrameSize.Width : maxCrossExtent;
                boxH = mainLength;
            }
            // The resolved size written back to FrameSize is remembered, so a later Layout call
            // does not take it as a declared size and sizes from available again.
            FrameSize = new Size(boxW, boxH);
            _writtenFrameSize = FrameSize;
            double crossLength = isRow ? boxH : boxW;

            // Step 4: cross-axis sizing (and per-child align).
            for (int i = 0; i < n; i++)
            {
                // Stretch runs after the box size is fixed, so stretched children fill the cross
                // extent but never enlarge the box.
                if (AlignFor(i) == FlexAlign.Stretch)
                {
                    baseCross[i] = crossLength;
                    StretchChild(_children[i], isRow, crossLength);
                }
            }

            double totalMains = 0.0;
            foreach (double m in mains) totalMains += m;
            // Clamped at 0, so when items overflow, justify offsets and gaps never go negative.
            double free2b = Math.Max(0.0, mainLength - totalMains - totalGaps);

            var (justStart, justGap) = DistributeMainAxis(Justify, free2b, n, Gap);

            // Step 5: cache the per-child placements; draw/emit consume them with the in-draw origin.
            _placed.Clear();
            double cursor = justStart;
            for (int i = 0; i < n; i++)
            {
                double cross = CrossOffset(AlignFor(i), crossLength, baseCross[i]);
                double leftOffset, topOffset, childW, childH;
                if (isRow)
                {
                    leftOffset = cursor;
                    topOffset = cross;
                    childW = mains[i];
                    childH = baseCross[i];
                }
                else
                {
                    leftOffset = cross;
                    topOffset = cursor;
                    childW = baseCross[i];
                    childH = mains[i];
                }
                _placed.Add((_children[i], leftOffset, topOffset, childW, childH));
                cursor += mains[i] + justGap;
            }

            bool fits = boxW <= available.Width + FitTolerance && boxH <= available.Height + FitTolerance;
            _lastLayoutFits = fits;

            var needed = new Size(boxW, boxH);
            if (!fits)
            {
                // When the box does not fit, it reports zero placed size with the full need.
                // _lastLayoutFits is false, so Draw and EmitLinks skip the box entirely.
                return new LayoutResult(new Size(0.0, 0.0), needed, this);
            }

            return new LayoutResult(needed, needed, null);
        }

        /// <summary>
        /// CSS-Flex-Wrap: partitions the children (in ascending `Order`) into successive line
        /// groups along the main axis. A child starts a new line when adding its base size plus
        /// the main-axis `Gap` would exceed `mainLength` and the current line already holds at
        /// least one child.
        /// </summary>
        private List<List<int>> PartitionLines(double[] basis, double mainLength)
        {
            var lines = new List<List<int>>();
            var current = new List<int>();
            double used = 0.0;
            for (int i = 0; i < _children.Count; i++)
            {
                // The gap counts only between items, never before the first item on a line.
                double add = basis[i] + (current.Count > 0 ? Gap : 0.0);
                // The first item on a line never breaks, so an item longer than mainLength still
                // gets a line to itself. Example: length 200, Gap 10, bases 120, 70, 50 gives
                // lines {0,1} and {2}.
                if (current.Count > 0 && used + add > mainLength + FitTolerance)
                {
                    lines.Add(current);
                    current = new List<int>();
                    used = 0.0;
                    add = basis[i];
                }
                current.Add(i);
                used += add;
            }
            if (current.Count > 0) lines.Add(current);
            return lines;
        }

        /// <summary>Distributes each line's free main space among its own children (`Grow`/`Shrink`/basis).</summary>
        private void ResolveLineMain(List<int> line, double[] basis, double mainLength, double[] mains)
        {
            double sumBasis = 0.0, sumGrow = 0.0;
            foreach (int i in line) { sumBasis += basis[i]; sumGrow += _flex[i].Grow; }
            double gaps = line.Count > 1 ? Gap * (line.Count - 1) : 0.0;
            double free = mainLength - sumBasis - gaps;
            if (free > FitTolerance && sumGrow > 0.0)
            {
                foreach (int i in line) mains[i] = basis[i] + free * _flex[i].Grow / sumGrow;
            }
            else if (free < -0.001)
            {
                double shrinkWeighted = 0.0;
                foreach (int i in line) shrinkWeighted += _flex[i].Shrink * basis[i];
                if (shrinkWeighted > 0.0)
                {
                    double overflow = -free;
                    foreach (int i in line) mains[i] = Math.Max(0.0, basis[i] - overflow * _flex[i].Shrink * basis[i] / shrinkWeighted);
                }
                else { foreach (int i in line) mains[i] = basis[i]; }
            }
            else
            {
                foreach (int i in line) mains[i] = basis[i];
            }
        }

        /// <summary>
        /// Row-only: main is width and cross is height. Each line is as tall as its tallest item,
        /// and the same Gap separates both items and lines.
        /// </summary>
        private LayoutResult LayoutWrapped(Size available, List<List<int>> lines, double[] baseMain, double[] crosses, double[] basis, double mainLength)
        {
            var mains = new double[_children.Count];
            var lineHeights = new double[lines.Count];
            for (int li = 0; li < lines.Count; li++)
            {
                var line = lines[li];
                this.ResolveLineMain(line, basis, mainLength, mains);
                double maxCross = 0.0;
                foreach (int i in line)
                {
                    if (Math.Abs(mains[i] - baseMain[i]) > FitTolerance || _flex[i].Basis >= 0.0)
                        crosses[i] = ResizeChildMain(_children[i], true, mains[i]);
                    maxCross = Math.Max(maxCross, crosses[i]);
                }
                lineHeights[li] = maxCross;
            }
            double totalHeight = 0.0;
            foreach (double h in lineHeights) totalHeight += h;
            totalHeight += lines.Count > 1 ? Gap * (lines.Count - 1) : 0.0;
            double boxW = mainLength;
            double boxH = totalHeight;
            // The box height is always the sum of the line heights, whatever FrameSize.Height was
            // before.
            FrameSize = new Size(boxW, boxH);
            _writtenFrameSize = FrameSize;
            _placed.Clear();
            double rowOffset = 0.0;
            for (int li = 0; li < lines.Count; li++)
            {
                var line = lines[li];
                double lineH = lineHeights[li];
                foreach (int i in line)
                    if (AlignFor(i) == FlexAlign.Stretch) { crosses[i] = lineH; StretchChild(_children[i], true, lineH); }
                double sumMain = 0.0;
                foreach (int i in line) sumMain += mains[i];
                double gaps = line.Count > 1 ? Gap * (line.Count - 1) : 0.0;
                double free = Math.Max(0.0, mainLength - sumMain - gaps);
                var (justStart, justGap) = DistributeMainAxis(Justify, free, line.Count, Gap);
                double cursor = justStart;
                foreach (int i in line)
                {
                    double cross = CrossOffset(AlignFor(i), lineH, crosses[i]);
                    _placed.Add((_children[i], cursor, rowOffset + cross, mains[i], crosses[i]));
                    cursor += mains[i] + justGap;
                }
                // This also adds a Gap after the last line, but nothing is placed after it.
                rowOffset += lineH + Gap;
            }
            bool fits = boxW <= available.Width + FitTolerance && boxH <= available.Height + FitTolerance;
            _lastLayoutFits = fits;
            var needed = new Size(boxW, boxH);
            if (!fits) return new LayoutResult(new Size(0.0, 0.0), needed, this);
            return new LayoutResult(needed, needed, null);
        }

        /// <summary>
        /// Lays out a child for flex-basis measurement and returns its `(width, height)` at the
        /// given `boxWidth` (the host box width or `FrameSize.Width` override).
        /// </summary>
        private static (double Width, double Height) MeasureChild(LayoutObject child, double boxWidth)
        {
            // Pre-sized (absolute) child: its own FrameSize is the source of truth — laying it
            // into the host width would overwrite that size (and, for a container child, reflow
            // its descendants against the wrong box). Lay it out at its own size, as the
            // fixed/absolute frames and the AutoSize flow branch do.
            if (FlowLayout.HasOwnFrameSize(child))
            {
                // The child is laid out twice: once at the tall probe height to learn its natural
                // height, and again at the final size so its internal state matches its frame.
                child.Layout(child.FrameSize);
                return (child.FrameSize.Width, child.FrameSize.Height);
            }

            // A child with a positive width of its own keeps it. Otherwise it takes the host
            // width.
            double assignedWidth = child.FrameSize.Width > 0.0 ? child.FrameSize.Width : boxWidth;
            // Measure the natural height against a large height, clamped finite for downstream
            // arithmetic.
            Size need = child.Layout(new Size(assignedWidth, LargeHeight)).NeededSize;
            // A non-finite height is treated as 0, and a non-finite width falls back to the
            // assigned width, so later sums stay finite.
            double childHeight = double.IsFinite(need.Height) ? Math.Min(need.Height, LargeHeight) : 0.0;
            double childWidth = double.IsFinite(need.Width) ? need.Width : assignedWidth;
            child.FrameSize = new Size(childWidth, childHeight);
            child.Layout(new Size(childWidth, childHeight));
            return (childWidth, childHeight);
        }

        /// <summary>Resizes a child along the main axis (width for a row, height for a column) and returns its cross extent.</summary>
        private static double ResizeChildMain(LayoutObject child, bool isRow, double main)
        {
            // Only the main axis is replaced, and the child keeps its current cross size as a
            // starting point.
            Size box = isRow ? new Size(main, child.FrameSize.Height) : new Size(child.FrameSize.Width, main);
            child.FrameSize = box;
            child.Layout(box);
            // The child reports its own (content) cross extent via the post-layout FrameSize.
            return isRow ? child.FrameSize.Height : child.FrameSize.Width;
        }

        /// <summary>Re-lays a child at the stretched cross extent.</summary>
        private static void StretchChild(LayoutObject child, bool isRow, double crossLength)
        {
            Size box = isRow ? new Size(child.FrameSize.Width, crossLength) : new Size(crossLength, child.FrameSize.Height);
            child.FrameSize = box;
            child.Layout(box);
        }

        /// <summary>
        /// Distributes the (already flex-resolved) free main-axis space: `Start` = (0, gap);
        /// `End` = (free, gap); `Center` = (free/2, gap); `SpaceBetween` = (0, gap + free/(n-1));
        /// `SpaceAround` = (free/(2n), gap + free/n); `SpaceEvenly` = (free/(n+1), gap + free/(n+1)).
        /// </summary>
        private static (double Offset, double Gap) DistributeMainAxis(FlexJustify justify, double free, int n, double gap)
        {
            // Guards against dividing by zero. SpaceBetween with a single item also falls back to
            // start alignment.
            if (n <= 0) return (0.0, gap);
            switch (justify)
            {
                case FlexJustify.End:
                    return (free, gap);
                case FlexJustify.Center:
                    return (free / 2.0, gap);
                case FlexJustify.SpaceBetween:
                    return n > 1 ? (0.0, gap + free / (n - 1)) : (0.0, gap);
                case FlexJustify.SpaceAround:
                    // Example: free 60, n 3. SpaceAround starts at 10 and adds 20 per gap.
                    // SpaceEvenly starts at 15 and adds 15. SpaceBetween adds 30.
                    return (free / (2.0 * n), gap + free / n);
                case FlexJustify.SpaceEvenly:
                    return (free / (n + 1.0), gap + free / (n + 1.0));
                default:
                    return (0.0, gap);
            }
        }

        /// <summary>Computes a child's cross-axis placement per its own `FlexAlign`.</summary>
        private static double CrossOffset(FlexAlign align, double crossLength, double childCross)
        {
            switch (align)
            {
                case FlexAlign.End:
                    // An item larger than the cross extent is pinned to the start instead of
                    // getting a negative offset. Start, Stretch and any other value use 0.
                    return Math.Max(0.0, crossLength - childCross);
                case FlexAlign.Center:
                    return Math.Max(0.0, (crossLength - childCross) / 2.0);
                default:
                    return 0.0;
            }
        }

        /// <summary>
        /// Resolves a child's page position from the in-draw origin plus its cached flow-top
        /// left/top offsets: `x = absX + leftOffset`, `y = (absY + Height) - topOffset - height`.
        /// </summary>
        private (double X, double Y) ChildOrigin(double absX, double absY, double leftOffset, double topOffset, double height)
        {
            // Layout offsets run downward from the top, while page y grows upward. Example: absY
            // 100, Height 50, topOffset 10, height 20 gives y = 120.
            double topEdge = absY + FrameSize.Height;
            double childX = absX + leftOffset;
            double childY = topEdge - topOffset - height;
            return (childX, childY);
        }

        // ------------------------------------------------------------------
        // Draw + EmitLinks (flex-aware child positioning)
        // ------------------------------------------------------------------

        /// <inheritdoc />
        public override void Draw(IZeichenflaeche canvas, double originX, double originY)
        {
            ArgumentNullException.ThrowIfNull(canvas);
            if (!_lastLayoutFits) return;

            double absX = originX + X;
            double absY = originY + Y;
            if (!double.IsFinite(absX) || !double.IsFinite(absY) || !double.IsFinite(FrameSize.Width) || !double.IsFinite(FrameSize.Height))
                return;

            foreach (var p in _placed)
            {
                var child = p.Child;
                var (childX, childY) = ChildOrigin(absX, absY, p.LeftOffset, p.TopOffset, p.Height);
                // The child's X and Y are overwritten with absolute page coordinates on every
                // draw, and the child is then drawn from origin 0.
                child.X = childX;
                child.Y = childY;
                child.Draw(canvas, 0.0, 0.0);
            }
        }

        /// <inheritdoc />
        public override void EmitLinks(IZeichenflaeche canvas, ISprungziele ziele, int pageIndex, double originX, double originY, DrawCollectors collectors = null)
        {
            if (!_lastLayoutFits) return;

            // The box's own links are emitted before the children's.
            base.EmitLinks(canvas, ziele, pageIndex, originX, originY, collectors);

            double absX = originX + X;
            double absY = originY + Y;
            if (!double.IsFinite(absX) || !double.IsFinite(absY)) return;

            foreach (var p in _placed)
            {
                var child = p.Child;
                var (childX, childY) = ChildOrigin(absX, absY, p.LeftOffset, p.TopOffset, p.Height);
                // Positions are recomputed just like in Draw, so links land where the children are
                // drawn.
                child.X = childX;
                child.Y = childY;
                child.EmitLinks(canvas, ziele, pageIndex, 0.0, 0.0, collectors);
            }
        }
    }
}
