using AlnoTo.Fonts;

namespace AlnoTo.Layout
{
    /// <summary>
    /// A body-text bullet or numbered list: a stack of text items, each prefixed by a
    /// <see cref="ListMarker"/> placed in a column of <see cref="MarkerWidth"/>. It reflows and
    /// paginates like a <see cref="TextFrame"/> — an item that does not fit flows to the next page
    /// (carrying its indents), and a numbered list keeps its count across that boundary.
    /// </summary>
    public sealed class ListFrame : LayoutObject
    {
        /// <summary>The deepest nesting level an item can have.</summary>
        public const int MaxLevel = 8;

        /// <summary>
        /// This is the height offered to each item's frame so that it measures its full text. Items
        /// are kept whole: pagination moves complete items and never splits one.
        /// </summary>
        private const double LayoutBudget = 1e6;

        /// <summary>Creates an empty list with the given marker style and default item style.</summary>
        /// <param name="marker">The marker shared by every item.</param>
        /// <param name="style">The default item style, or <see langword="null"/> for 12-point text.</param>
        public ListFrame(ListMarker marker = ListMarker.Bullet, TextStyle? style = null)
        {
            Marker = marker;
            _itemStyle = style ?? new TextStyle(default(StandardFont), 12, null, TextAlignment.Left, 0, 0, null, null);
        }

        /// <summary>Gets or sets the width of the marker column reserved before each item's text
        /// (default 18 points) — the hanging indent from the frame's left edge.</summary>
        public double MarkerWidth { get; set; } = 18;

        /// <summary>Gets or sets the vertical gap between consecutive items (default 4 points).</summary>
        public double ItemSpacing { get; set; } = 4;

        /// <summary>Gets or sets a horizontal offset moved right before the marker and text.</summary>
        public double Indent { get; set; }

        /// <summary>
        /// Gets or sets the number a <see cref="ListMarker.Decimal"/> list starts at (default 1) — also
        /// where it resumes after a page break.
        /// </summary>
        public int StartNumber { get; set; } = 1;

        /// <summary>Gets the marker style shared by every item in this list.</summary>
        public ListMarker Marker { get; }

        /// <summary>Gets the number of items in the list.</summary>
        public int ItemCount => _items.Count;

        /// <summary>Adds an item using the list's default <see cref="TextStyle"/>.</summary>
        /// <param name="text">The item's text.</param>
        /// <returns>This list, for chaining.</returns>
        public ListFrame AddItem(string text) => AddItem(text, null);

        /// <summary>
        /// Adds an item with its own <see cref="TextStyle"/> (so a numbered list can mix sizes or
        /// emphasis while keeping one counter).
        /// </summary>
        /// <param name="text">The item's text.</param>
        /// <param name="style">The item's text style, or <see langword="null"/> to use the list's.</param>
        /// <returns>This list, for chaining.</returns>
        public ListFrame AddItem(string text, TextStyle style)
        {
            ArgumentNullException.ThrowIfNull(text);
            TextStyle itemStyle = style ?? _itemStyle;
            AddItem(new TextFrame(text, itemStyle) { Sizing = SizingMode.AutoSize }, itemStyle, 0, null);
            return this;
        }

        private void AddItem(TextFrame frame, TextStyle style, int level, IReadOnlyList<StyledRun>? runs)
        {
            _itemStyles.Add(style);
            _items.Add(frame);
            _levels.Add(level);
            _itemRuns.Add(runs);
        }

        /// <summary>Gets the list's default text style.</summary>
        public TextStyle ListStyle => _itemStyle;

        /// <summary>Gets the plain text of the item at <paramref name="index"/>.</summary>
        public string ItemText(int index) => _items[index].Text;

        /// <summary>Gets the text style of the item at <paramref name="index"/>.</summary>
        public TextStyle ItemStyle(int index) => _itemStyles[index];

        /// <summary>
        /// Appends an item to the list, at a nesting <paramref name="level"/> (0 — no extra indent — up
        /// to <see cref="MaxLevel"/>, the deepest). Each level adds <see cref="LevelIndentStep"/> to the
        /// item's indent unless the level declares its own.
        /// </summary>
        /// <param name="text">The item text.</param>
        /// <param name="level">The nesting level, clamped to <c>0..MaxLevel</c>.</param>
        /// <param name="style">Optional per-item style override.</param>
        /// <returns>This list, for chaining.</returns>
        public ListFrame AddItem(string text, int level, TextStyle? style = null)
        {
            ArgumentNullException.ThrowIfNull(text);
            AddItem(text, style);
            // The overload above appends the item at level 0. The new item is the last entry, so
            // its level is replaced here.
            _levels[^1] = Math.Clamp(level, 0, MaxLevel);
            return this;
        }

        /// <summary>
        /// Appends a rich-text item (<see cref="StyledRun"/> spans — bold, italic, underline, colour,
        /// style switches), at a nesting <paramref name="level"/> with an optional per-item style. The
        /// item reflows and paginates like any other; its marker stays in the level's hanging-indent
        /// column.
        /// </summary>
        public ListFrame AddItem(IReadOnlyList<StyledRun> runs, int level = 0, TextStyle? style = null)
        {
            ArgumentNullException.ThrowIfNull(runs);
            TextStyle itemStyle = style ?? _itemStyle;
            AddItem(new TextFrame(runs, itemStyle) { Sizing = SizingMode.AutoSize }, itemStyle,
                Math.Clamp(level, 0, MaxLevel), runs);
            return this;
        }

        /// <summary>Gets the nesting level (0..<see cref="MaxLevel"/>) of the item at <paramref name="index"/>.</summary>
        public int ItemLevel(int index) => _levels[index];

        /// <summary>
        /// Gets the rich spans of the item at <paramref name="index"/> — <see langword="null"/> for a
        /// plain-text item (see <see cref="ItemText"/>, which returns the spans' plain concatenation
        /// for rich items too).
        /// </summary>
        public IReadOnlyList<StyledRun>? ItemRuns(int index) => _itemRuns[index];

        /// <summary>
        /// Numbers this list as the <i>next</i> items after <paramref name="previous"/>'s — each level
        /// keeps counting from wherever <paramref name="previous"/> left off, using the same rule the
        /// list's own page breaks do.
        /// </summary>
        public ListFrame ContinueAfter(ListFrame previous)
        {
            ArgumentNullException.ThrowIfNull(previous);
            // These are the counters after every item of previous. Level 0 becomes StartNumber and
            // levels 1..MaxLevel become overrides, so any earlier overrides are cleared first.
            int[] counters = previous.LevelCountersIfStartedAt(previous.ItemCount);
            StartNumber = counters[0];
            _levelStarts.Clear();
            for (int l = 1; l <= MaxLevel; l++)
                _levelStarts[l] = counters[l];
            return this;
        }

        /// <summary>
        /// Level 0 always uses StartNumber. Deeper levels take an override from _levelStarts first,
        /// which is set when continuing, then the Levels table entry, and otherwise 1.
        /// </summary>
        private int StartAt(int level)
        {
            if (level == 0) return StartNumber;
            return _levelStarts.TryGetValue(level, out int s)
                ? s : Levels.Count > level && Levels[level] is { } l ? l.StartNumber : 1;
        }

        private int ConfiguredStartAt(int level) =>
            Levels.Count > level && Levels[level] is { } l ? l.StartNumber : 1;

        /// <summary>
        /// Levels may be shorter than MaxLevel or hold null entries; either case falls back to the
        /// list's own marker.
        /// </summary>
        private ListMarker MarkerAt(int level) =>
            Levels.Count > level && Levels[level] is { } l ? l.Marker : Marker;

        /// <summary>First line indent b1: <see cref="Indent"/> plus the level's own indent — an item
        /// level's <see cref="ListLevel.Indent"/>, else <see cref="LevelIndentStep"/> ×
        /// <paramref name="level"/>.</summary>
        private double LineIndent(int level)
        {
            // A level's declared indent replaces the step entirely, and a non-finite value counts
            // as 0. Indent 10 at level 2 with step 18 and nothing declared gives 46.
            double declared = Levels.Count > level && Levels[level] is { } l && l.Indent is { } i ? i : level * LevelIndentStep;
            return Indent + (double.IsFinite(declared) ? declared : 0);
        }

        /// <summary>
        /// Returns, per level, the number the next item would get if the list began at startItem.
        /// It replays the same walk as PrefixesAt over the earlier items. For levels [0,1,1,0] with
        /// every start at 1, startItem 4 gives level 0 = 3 and level 1 = 1, because the last
        /// level-0 item reset the deeper counter. Keep this walk and PrefixesAt in step, or a
        /// continued list would number differently from the page before it.
        /// </summary>
        private int[] LevelCountersIfStartedAt(int startItem)
        {
            var c = new int[MaxLevel + 1];
            for (int l = 0; l <= MaxLevel; l++) c[l] = StartAt(l);
            // Bounding the loop by _levels.Count means a startItem past the end yields the
            // counters after the last item.
            for (int i = 0; i < startItem && i < _levels.Count; i++)
            {
                int level = _levels[i];
                c[level]++;
                // Each item restarts every deeper level, so a sublist that follows a new parent
                // counts from its own start again.
                for (int deeper = level + 1; deeper <= MaxLevel; deeper++) c[deeper] = ConfiguredStartAt(deeper);
            }
            return c;
        }

        /// <summary>
        /// Gives the ordinal each item shows. The counter is read before it is incremented, so the
        /// first item at a level shows that level's start number.
        /// </summary>
        private int[] PrefixesAt()
        {
            var c = new int[MaxLevel + 1];
            for (int l = 0; l <= MaxLevel; l++) c[l] = StartAt(l);
            var prefixes = new int[_levels.Count];
            for (int i = 0; i < _levels.Count; i++)
            {
                int level = _levels[i];
                prefixes[i] = c[level];
                c[level]++;
                for (int deeper = level + 1; deeper <= MaxLevel; deeper++) c[deeper] = ConfiguredStartAt(deeper);
            }
            return prefixes;
        }

        /// <summary>
        /// With startItem 0, as in a clone, the existing overrides are copied as they stand.
        /// Otherwise every level from 1 up is overwritten with the counters reached at startItem,
        /// so the continuation's sublists resume mid-count. Level 0 is carried separately in
        /// StartNumber by the caller.
        /// </summary>
        private void CopyContinuationSettings(ListFrame copy, int startItem)
        {
            foreach (ListLevel l in Levels)
                copy.Levels.Add(l);
            copy.LevelIndentStep = LevelIndentStep;
            if (startItem == 0)
            {
                foreach (var pair in _levelStarts)
                    copy._levelStarts[pair.Key] = pair.Value;
            }
            else
            {
                int[] counters = LevelCountersIfStartedAt(startItem);
                for (int l = 1; l <= MaxLevel; l++)
                    copy._levelStarts[l] = counters[l];
            }
        }

        public override IEnumerable<LayoutObject> Children => _items;

        public override LayoutObject Clone()
        {
            var copy = new ListFrame(Marker, _itemStyle) { MarkerWidth = MarkerWidth, ItemSpacing = ItemSpacing, Indent = Indent, StartNumber = StartNumber };
            CopyContinuationSettings(copy, 0);
            for (int i = 0; i < _items.Count; i++)
                CopyItemTo(copy, i);
            CopyBaseTo(copy);
            return copy;
        }

        public override LayoutResult Layout(Size available)
        {
            // A non-finite width, meaning unbounded space, lays out at width 0.
            double width = double.IsFinite(available.Width) ? available.Width : 0;
            _measuredWidth = width;
            var heights = new double[_items.Count];
            double total = 0;
            // account for a deeper level's larger indent when wrapping the item's text
            for (int i = 0; i < _items.Count; i++)
            {
                // The text column is whatever remains after the level indent and the marker
                // column, and it is never negative. With width 300, Indent 0, level 1 at step 18
                // and MarkerWidth 18, the text wraps at 264.
                double textWidth = Math.Max(0, width - LineIndent(_levels[i]) - MarkerWidth);
                LayoutResult r = _items[i].Layout(new Size(textWidth, LayoutBudget));
                heights[i] = r.NeededSize.Height;
                total += heights[i];
                if (i > 0) total += ItemSpacing;
            }
            _itemHeights = heights;
            var needed = new Size(width, total);

            // A fixed-size or empty list places every item and returns no continuation, even when
            // the items are taller than the space offered.
            if (Sizing == SizingMode.Fixed || _items.Count == 0)
            {
                _itemsPlaced = _items.Count;
                _measuredHeight = total;
                return new LayoutResult(needed, needed, null);
            }
            // A positive declared frame height further limits how much of the list fits on this
            // page.
            double cap = FrameSize.Height > 0 ? Math.Min(available.Height, FrameSize.Height) : available.Height;
            int n = 0;
            double height = 0;
            for (int i = 0; i < _items.Count; i++)
            {
                // Spacing counts only before an item that follows one already placed, so the first
                // item on a page gets no gap above it.
                double add = heights[i] + (n > 0 ? ItemSpacing : 0);
                // Items are fitted in order. The first one that overflows, allowing for
                // FitTolerance, ends the page even if a later, shorter item would fit.
                if (height + add > cap + FitTolerance) break;
                height += add;
                n++;
            }
            _itemsPlaced = n;
            _measuredHeight = height;
            // When not even the first item fits, nothing is placed and no continuation is built;
            // the result still reports the full needed size.
            if (n == 0) return new LayoutResult(new Size(width, 0), needed, null);

            // A continuation exists only when some, but not all, of the items were placed.
            ListFrame? continuation = n < _items.Count ? CreateContinuationLine(n) : null;
            return new LayoutResult(new Size(width, height), needed, continuation);
        }

        /// <summary>
        /// Carries the items that did not fit into a continuation <see cref="ListFrame"/>. A numbered
        /// list keeps its count across the break; a bullet list's markers are identical regardless.
        /// </summary>
        private ListFrame CreateContinuationLine(int from)
        {
            // The continuation's StartNumber is the level-0 counter reached at the break, so
            // numbering resumes where this page stopped.
            var continuation = new ListFrame(Marker, _itemStyle)
            {
                MarkerWidth = MarkerWidth,
                ItemSpacing = ItemSpacing,
                Indent = Indent,
                StartNumber = LevelCountersIfStartedAt(from)[0]
            };
            CopyContinuationSettings(continuation, from);
            for (int i = from; i < _items.Count; i++)
                CopyItemTo(continuation, i);
            return continuation;
        }

        private void CopyItemTo(ListFrame target, int index)
        {
            // An item that used the list's default style is passed on as null, so the target's own
            // default applies to it.
            TextStyle? itemStyle = ReferenceEquals(_itemStyles[index], _itemStyle) ? null : _itemStyles[index];
            if (_itemRuns[index] is { } runs)
                target.AddItem(runs, _levels[index], itemStyle);
            else
                target.AddItem(_items[index].Text, _levels[index], itemStyle);
            // The source key is kept, so items on later pages still refer to their index in the
            // original list rather than in the continuation.
            target._items[^1].SourceKey = _items[index].SourceKey;
        }

        /// <summary>
        /// Tags every item's own text frame with <paramref name="block"/> and the item's index
        /// within the list.
        /// </summary>
        public void SetSourceBlock(int block)
        {
            for (int i = 0; i < _items.Count; i++)
                _items[i].SourceKey = (block, i);
        }

        private readonly TextStyle _itemStyle;
        private readonly List<TextStyle> _itemStyles = new();
        private readonly List<TextFrame> _items = new();
        private int _itemsPlaced;
        private double[] _itemHeights = Array.Empty<double>();
        private double _measuredHeight;
        private double _measuredWidth;
        private readonly List<int> _levels = new();
        private readonly List<IReadOnlyList<StyledRun>?> _itemRuns = new();
        private readonly Dictionary<int, int> _levelStarts = new();
        private readonly IList<ListLevel> _levels_defs = new List<ListLevel>();

        /// <summary>The per-level <see cref="ListLevel"/> table, indexed by nesting level.</summary>
        public IList<ListLevel> Levels => _levels_defs;

        /// <summary>Points per nesting level (deterministic fallback when a level declares no indent).</summary>
        public double LevelIndentStep { get => _levelIndentStep; set => _levelIndentStep = value; }
        private double _levelIndentStep = 18;

        public override void Draw(IZeichenflaeche canvas, double originX, double originY)
        {
            ArgumentNullException.ThrowIfNull(canvas);
            if (!BeginDraw(canvas, originX, originY, out double x, out double top, out int count, out bool saved)) return;
            foreach (Item item in Items(x, top, count))
            {
                DrawItemText(canvas, item);
                DrawItemMarker(canvas, item);
            }
            if (saved) canvas.Restore();
        }

        /// <summary>
        /// Tagged draw: each item becomes a <see cref="StructureTag.LI"/> holding a
        /// <see cref="StructureTag.Lbl"/> whose marker text (or geometric-bullet shape) draws
        /// inside its own marked content, then a <see cref="StructureTag.LBody"/> wrapping the
        /// item's text.
        /// </summary>
        public override void DrawTagged(IZeichenflaeche canvas, double originX, double originY, StructureElement element, int pageIndex)
        {
            ArgumentNullException.ThrowIfNull(canvas);
            ArgumentNullException.ThrowIfNull(element);
            if (!BeginDraw(canvas, originX, originY, out double x, out double top, out int count, out bool saved)) return;
            foreach (Item item in Items(x, top, count))
            {
                StructureElement li = element.AddChild(StructureTag.LI);
                StructureElement lbl = li.AddChild(StructureTag.Lbl);
                // The marker goes into its own marked content before the body text. Each
                // identifier returned is recorded with the page index on its structure element,
                // which links the Lbl and the LBody to what was drawn.
                int labelMcid = canvas.BeginMarkedContent(StructureTag.Lbl);
                DrawItemMarker(canvas, item);
                canvas.EndMarkedContent();
                lbl.AddMarkedContent(pageIndex, labelMcid);

                StructureElement body = li.AddChild(StructureTag.LBody);
                int bodyMcid = canvas.BeginMarkedContent(StructureTag.LBody);
                DrawItemText(canvas, item);
                canvas.EndMarkedContent();
                body.AddMarkedContent(pageIndex, bodyMcid);
            }
            if (saved) canvas.Restore();
        }

        /// <summary>
        /// Shared setup for <see cref="Draw"/>/<see cref="DrawTagged"/>: applies
        /// <see cref="LayoutObject.X"/>/<see cref="LayoutObject.Y"/> on top of the absolute origin,
        /// top-aligns within a taller declared <see cref="LayoutObject.FrameSize"/> (bullets sit at
        /// the top of the box), and wraps the object's
        /// rotation/opacity/blend-mode in Save/Restore. Returns <see langword="false"/> when there is
        /// nothing to draw; otherwise <paramref name="saved"/> says whether the caller owns a matching
        /// <see cref="IZeichenflaeche.Restore"/> after iterating.
        /// </summary>
        private bool BeginDraw(IZeichenflaeche canvas, double originX, double originY,
            out double x, out double top, out int count, out bool saved)
        {
            x = originX + X;
            top = originY + Y;
            // Clamped so that a placed count from an earlier layout never reads past the current
            // items.
            count = Math.Clamp(_itemsPlaced, 0, _items.Count);
            saved = false;

            double width = _measuredWidth;
            double height = _measuredHeight;
            // Nothing is drawn until a layout has produced a positive size, or when no item was
            // placed.
            if (!double.IsFinite(x) || !double.IsFinite(top) || !double.IsFinite(width) || !double.IsFinite(height)
                || width <= 0 || height <= 0 || count == 0) return false;

            // In y-up coordinates, raising top by the spare height keeps the items against the top
            // of a taller box. A FrameSize.Height of 100 with content 60 high moves them up by 40.
            if (double.IsFinite(FrameSize.Height) && FrameSize.Height > height)
                top += FrameSize.Height - height;

            double angle = double.IsFinite(Rotation) ? Rotation : 0;
            double opacity = double.IsFinite(Opacity) ? Opacity : 1;
            // The canvas state is saved only when one of these effects is in use, and the caller
            // restores it after all items are drawn.
            saved = angle != 0 || opacity != 1 || BlendMode is not null || FlipH || FlipV;
            if (saved)
            {
                canvas.Save();
                // Rotation and flips pivot on the centre of the drawn content box.
                ApplyObjectTransform(canvas, angle, x + width / 2, top + height / 2);
                if (opacity != 1) canvas.SetOpacity(opacity);
                if (BlendMode is not null) canvas.SetBlendMode(BlendMode);
            }
            return true;
        }

        /// <summary>
        /// Walks <c>_items[0..count)</c> top-down, yielding each item's text frame, its resolved
        /// on-page origin and the marker text (or shape kind, when the marker is
        /// <see cref="ListMarker.CircleBullet"/>/<see cref="ListMarker.SquareBullet"/>) placed one
        /// font size below the item's top. The spacing gap is stepped over between items.
        /// </summary>
        private IEnumerable<Item> Items(double x, double top, int count)
        {
            int[] prefixes = PrefixesAt();
            // Coordinates grow upward: y starts at the top edge of the list and steps down by each
            // item's height. With top 100, measured height 50 and a first item 20 high in 12-point
            // text, y is 150, the text frame is drawn at 130 and the marker at 138.
            double y = top + _measuredHeight;
            for (int i = 0; i < count; i++)
            {
                double baseline = y - _itemHeights[i];
                TextStyle style = _itemStyles[i];
                double lineY = y - style.FontSize;
                int level = _levels[i];
                double indent = x + LineIndent(level);
                yield return new Item(
                    _items[i],
                    indent + MarkerWidth,
                    baseline,
                    MarkerText(level, prefixes[i]),
                    indent,
                    lineY,
                    style,
                    MarkerAt(level));
                y = baseline - ItemSpacing;
            }
        }

        private static void DrawItemText(IZeichenflaeche canvas, in Item item)
        {
            TextFrame f = item.Frame;
            // The item's whole position is passed as the draw origin. Clearing the frame's own
            // offsets keeps them from shifting it.
            f.X = 0;
            f.Y = 0;
            f.Draw(canvas, item.TextX, item.Baseline);
        }

        private static void DrawItemMarker(IZeichenflaeche canvas, in Item item)
        {
            if (item.MarkerKind is ListMarker.CircleBullet or ListMarker.SquareBullet)
                DrawShapeBullet(canvas, item, item.MarkerKind);
            else if (item.Marker.Length > 0 && double.IsFinite(item.LineY))
                canvas.DrawText(item.Marker, item.MarkerX, item.LineY,
                    item.Style.Font, item.Style.FontSize, item.Style.Color);
        }

        /// <summary>
        /// Draws <see cref="ListMarker.CircleBullet"/> (an unfilled ring) or
        /// <see cref="ListMarker.SquareBullet"/> (a filled square) just above
        /// <see cref="Item.LineY"/>, sized as a fraction of the item's font size and in the item's own
        /// color — geometric (vector, not text) bullets.
        /// </summary>
        private static void DrawShapeBullet(IZeichenflaeche canvas, in Item item, ListMarker shape)
        {
            if (!double.IsFinite(item.LineY)) return;
            // For 12-point text the bullet is 4.08 points across, and its y is LineY plus 3.12.
            double size = item.Style.FontSize * 0.34;
            double center = item.MarkerX;
            double middle = item.LineY + item.Style.FontSize * 0.26;
            // Save and Restore keep the bullet's colours and line width from carrying over into
            // later drawing. When the style has no colour, the current canvas colours are used.
            canvas.Save();
            IReadOnlyList<double>? color = item.Style.Color;
            if (color is not null)
            {
                canvas.SetFillColor(color);
                canvas.SetStrokeColor(color);
            }
            if (shape == ListMarker.SquareBullet)
                canvas.DrawRectangle(center, middle, size, size, true, false);
            else
            {
                // The ring's stroke scales with the bullet but never falls below 0.4 points; at
                // 12-point text it is about 0.49.
                canvas.SetLineWidth(Math.Max(0.4, size * 0.12));
                canvas.DrawEllipse(center, middle, size, size, false, true);
            }
            canvas.Restore();
        }

        /// <summary>
        /// Formats the marker text for an item at <paramref name="level"/> with the given
        /// <paramref name="ordinal"/> — empty for <see cref="ListMarker.None"/> and geometric
        /// bullets, a bullet glyph for any other non-numeric marker.
        /// </summary>
        private string MarkerText(int level, int ordinal)
        {
            ListMarker marker = MarkerAt(level);
            // Any marker not listed below, Bullet included, draws as a text bullet glyph. Decimal
            // 3 gives "3.".
            return marker switch
            {
                ListMarker.Decimal => ordinal + ".",
                ListMarker.LowercaseRoman => PageLabelFormatting.ToRoman(ordinal).ToLowerInvariant() + ".",
                ListMarker.UppercaseRoman => PageLabelFormatting.ToRoman(ordinal) + ".",
                ListMarker.LowercaseAlpha => PageLabelFormatting.ToLetters(ordinal).ToLowerInvariant() + ".",
                ListMarker.UppercaseAlpha => PageLabelFormatting.ToLetters(ordinal) + ".",
                ListMarker.None => string.Empty,
                ListMarker.CircleBullet => string.Empty,
                ListMarker.SquareBullet => string.Empty,
                _ => "•"
            };
        }

        /// <summary>
        /// One item ready to draw — its laid-out text frame, the marker text or shape kind and
        /// where both are placed.
        /// </summary>
        /// <param name="Frame">The item's laid-out text.</param>
        /// <param name="TextX">Origin x of the item's text (after the marker column).</param>
        /// <param name="Baseline">Bottom y the item's text frame is drawn at.</param>
        /// <param name="Marker">Formatted marker text, or empty for a geometric
        /// <see cref="ListMarker.CircleBullet"/>/<see cref="ListMarker.SquareBullet"/>
        /// (drawn as a shape, not text).</param>
        /// <param name="MarkerX">Origin x of the marker column, where the marker is drawn.</param>
        /// <param name="LineY">The y the marker sits at: the item's top less its font size.</param>
        /// <param name="Style">The item's text style.</param>
        /// <param name="MarkerKind">The item's <see cref="ListMarker"/>.</param>
        private readonly record struct Item(TextFrame Frame, double TextX, double Baseline, string Marker,
            double MarkerX, double LineY, TextStyle Style, ListMarker MarkerKind);
    }
}
