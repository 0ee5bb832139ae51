/*
 * Lays out a list where each item is an auto-sized TextFrame placed beside a marker column, with
 * numbering kept separately for each nesting level. Layout measures every item at its body width.
 * Unless the list is auto-sized, Layout then fits whole items into the available height and
 * returns a remainder list holding the rest, whose counters continue where the fitted items
 * stopped. Layout stores the width, the item heights, the fitted count and the placed height in
 * fields that Draw and DrawTagged read, so Layout must run before drawing. Drawing walks the
 * fitted items downward from the top of the placed block and paints each body and label. The
 * tagged variant wraps each item in LI, Lbl and LBody structure elements.
 */
namespace AlnoTo.Layout;

/// <summary>Listenart / Aufzaehlungszeichen.</summary>
public enum ListMarker
{
    /// <summary>Aufzaehlung mit •.</summary>
    Bullet,

    /// <summary>Nummeriert 1., 2., ...</summary>
    Decimal,

    /// <summary>Kein Zeichen, nur Einrueckung.</summary>
    None,

    /// <summary>Nummeriert i., ii., iii., ...</summary>
    LowercaseRoman,

    /// <summary>Nummeriert I., II., III., ...</summary>
    UppercaseRoman,

    /// <summary>Nummeriert a., b., c., ...</summary>
    LowercaseAlpha,

    /// <summary>Nummeriert A., B., C., ...</summary>
    UppercaseAlpha,

    /// <summary>Vektor-Ausgabe: gezeichneter Kreis.</summary>
    CircleBullet,

    /// <summary>Vektor-Ausgabe: gezeichnetes Quadrat.</summary>
    SquareBullet
}

/// <summary>
/// Liste mit Aufzaehlungszeichen oder Nummern und Einrueckung. Je Punkt ein umgebrochener
/// <see cref="TextFrame"/>; ein Punkt wird nicht zwischen Seiten zerschnitten.
/// </summary>
public sealed class ListFrame : LayoutObject
{
    /// <summary>
    /// Passed as the available height when measuring each item, so an item's height comes from its
    /// wrapped text and is not capped by the page.
    /// </summary>
    private const double UnboundedHeight = 1e6;
    private readonly ListMarker _marker;
    private readonly TextStyle _listStyle;

    /// <summary>Erstellt eine Liste.</summary>
    public ListFrame(ListMarker marker = ListMarker.Bullet, TextStyle style = null)
    {
        _marker = marker;
        // A null style falls back to Helvetica at 12 points; this instance is the list style that
        // items without their own style share.
        _listStyle = style ?? new TextStyle(Fonts.StandardFont.Helvetica, 12);
    }

    /// <summary>Einrueckung der gesamten Liste von links.</summary>
    public double Indent { get; set; }

    /// <summary>Breite der Marker-Spalte (vor dem Punkttext).</summary>
    public double MarkerWidth { get; set; } = 18;

    /// <summary>Abstand zwischen zwei Punkten.</summary>
    public double ItemSpacing { get; set; } = 4;

    /// <summary>Nummer des ersten Punkts bei nummerierten Listen.</summary>
    public int StartNumber { get; set; } = 1;

    /// <summary>Listenart.</summary>
    public ListMarker Marker => _marker;

    /// <summary>Hoechste Ebene (0-basiert).</summary>
    public const int MaxLevel = 8;

    /// <summary>Einrueckung je Ebene ueber den Stamm hinaus, wenn die Ebene keine eigene hat.</summary>
    public double LevelIndentStep { get; set; } = 18;

    /// <summary>
    /// Ebenenkonfiguration: Ebene <c>i</c> steht an Index <c>i</c>. Ohne Eintrag
    /// gelten <c>Indent</c>/<c>Marker</c> plus deren Ableitung.
    /// </summary>
    public System.Collections.Generic.IList<ListLevel> Levels { get; } = new System.Collections.Generic.List<ListLevel>();

    /// <summary>Ebene (0..MaxLevel) des Punkts <paramref name="index"/>.</summary>
    public int ItemLevel(int index) => _itemLevels[index];

    /// <summary>Zeichenformatierte Laeufe des Punkts <paramref name="index"/> (<c>null</c>: einfacher Text).</summary>
    public System.Collections.Generic.IReadOnlyList<StyledRun> ItemRuns(int index) => _itemRuns[index];

    /// <summary>Fuegt einen Punkt <paramref name="text"/> an Ebene <paramref name="level"/> hinzu.</summary>
    public ListFrame AddItem(string text, int level, TextStyle style = null)
    {
        System.ArgumentNullException.ThrowIfNull(text);
        AddItem(text, style);
        // Reuses the level-0 overload and then overwrites the level of the item just appended; the
        // clamp turns -3 into 0 and 12 into MaxLevel (8).
        _itemLevels[^1] = System.Math.Clamp(level, 0, MaxLevel);
        return this;
    }

    /// <summary>Fuegt einen zeichenformatierten Punkt an Ebene <paramref name="level"/> hinzu.</summary>
    public ListFrame AddItem(System.Collections.Generic.IReadOnlyList<StyledRun> runs, int level = 0, TextStyle style = null)
    {
        System.ArgumentNullException.ThrowIfNull(runs);
        TextStyle ts = style ?? _listStyle;
        // The runs are stored alongside the body so that Clone and BuildRemainder can rebuild a
        // styled item, not just its plain text.
        AddItemCore(new TextFrame(runs, ts) { Sizing = SizingMode.AutoSize }, ts, System.Math.Clamp(level, 0, MaxLevel), runs);
        return this;
    }

    /// <summary>
    /// These four lists are parallel and indexed by item position; AddItemCore appends to all of
    /// them together, so they always have the same length.
    /// </summary>
    private readonly System.Collections.Generic.List<TextStyle> _itemStyles = new();
    private readonly System.Collections.Generic.List<TextFrame> _bodies = new();
    private readonly System.Collections.Generic.List<int> _itemLevels = new();
    private readonly System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<StyledRun>> _itemRuns = new();
    /// <summary>
    /// Start counters for levels 1..MaxLevel set by ContinueAfter or by a split; level 0 uses
    /// StartNumber instead.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, int> _levelStartOverrides = new();
    /// <summary>
    /// These four fields are written by Layout and read by drawing, so they describe the most
    /// recent Layout call.
    /// </summary>
    private double[] _lastItemHeights = System.Array.Empty<double>();
    private int _lastFittedCount;
    private double _lastPlacedHeight;
    private double _lastWidth;
    /// <summary>Anzahl der Punkte.</summary>
    public int ItemCount => _bodies.Count;

    /// <summary>
    /// Setzt die Zaehlung jeder Ebene nach dem letzten Stand von <paramref name="previous"/> fort:
    /// die vorige Liste liefert ihren letzten Stand, diese Liste nimmt ihn als Startwerte.
    /// </summary>
    public ListFrame ContinueAfter(ListFrame previous)
    {
        System.ArgumentNullException.ThrowIfNull(previous);
        // Counters after all items of the previous list. For example, items at levels 0, 0, 1 with
        // all starts at 1 end at c[0]=3 and c[1]=2, so this list numbers its next level-0 item 3
        // and its next level-1 item 2.
        int[] c = previous.CountersAfter(previous.ItemCount);
        StartNumber = c[0];
        // Clearing first and then writing every level 1..MaxLevel replaces any state left from an
        // earlier continuation.
        _levelStartOverrides.Clear();
        for (int lvl = 1; lvl <= MaxLevel; lvl++)
        {
            _levelStartOverrides[lvl] = c[lvl];
        }
        return this;
    }

    /// <summary>
    /// Precedence: level 0 uses StartNumber; a deeper level uses its override, then its Levels
    /// entry (null entries are skipped by the pattern), then 1.
    /// </summary>
    private int LevelStart(int level)
        => level == 0 ? StartNumber
            : (_levelStartOverrides.TryGetValue(level, out int o) ? o
                : ((level < Levels.Count && Levels[level] is { } cfg) ? cfg.StartNumber : 1));

    /// <summary>
    /// Ignores overrides, so when a shallower item restarts a deeper level the deeper level begins
    /// at its configured start; overrides only affect the first run of that level.
    /// </summary>
    private int ConfiguredStart(int level)
        => (level < Levels.Count && Levels[level] is { } cfg) ? cfg.StartNumber : 1;

    private ListMarker LevelMarker(int level)
        => level < Levels.Count && Levels[level] is { } cfg ? cfg.Marker : Marker;

    private double LevelIndent(int level)
    {
        // Without a configured indent the step is multiplied by the level: Indent 10, level 2,
        // step 18 gives 10 + 36 = 46. A non-finite configured indent contributes 0.
        double indent = level < Levels.Count && Levels[level] is { } c && c.Indent is { } i ? i : level * LevelIndentStep;
        return Indent + (double.IsFinite(indent) ? indent : 0);
    }

    /// <summary>Zaehlerstand je Ebene nach verarbeiteten Punkten.</summary>
    private int[] CountersAfter(int count)
    {
        var c = new int[MaxLevel + 1];
        for (int lvl = 0; lvl <= MaxLevel; lvl++)
        {
            c[lvl] = LevelStart(lvl);
        }
        // Bounding by _itemLevels.Count lets callers pass a count larger than the item count
        // without overrunning the list.
        for (int k = 0; k < count && k < _itemLevels.Count; k++)
        {
            int lvl = _itemLevels[k];
            // Advancing a level resets every deeper level, so a sub-list under a new parent item
            // starts over.
            c[lvl]++;
            for (int deeper = lvl + 1; deeper <= MaxLevel; deeper++)
            {
                c[deeper] = ConfiguredStart(deeper);
            }
        }
        return c;
    }

    /// <summary>Nummer jedes Punkts innerhalb seiner Ebene.</summary>
    private int[] ItemNumbers()
    {
        var c = new int[MaxLevel + 1];
        for (int lvl = 0; lvl <= MaxLevel; lvl++)
        {
            c[lvl] = LevelStart(lvl);
        }
        var nums = new int[_itemLevels.Count];
        for (int i = 0; i < _itemLevels.Count; i++)
        {
            int lvl = _itemLevels[i];
            // Records the value before incrementing; levels 0, 1, 1, 0 with all starts at 1 yield
            // 1, 1, 2, 2.
            nums[i] = c[lvl];
            c[lvl]++;
            for (int deeper = lvl + 1; deeper <= MaxLevel; deeper++)
            {
                c[deeper] = ConfiguredStart(deeper);
            }
        }
        return nums;
    }

    /// <summary>Punkt im Listenstil hinzufuegen.</summary>
    public ListFrame AddItem(string text) => AddItem(text, null);

    /// <summary>Punkt <paramref name="text"/> mit explizitem Stil hinzufuegen.</summary>
    public ListFrame AddItem(string text, TextStyle style)
    {
        System.ArgumentNullException.ThrowIfNull(text);
        TextStyle ts = style ?? _listStyle;
        // Plain text items are stored at level 0 with null runs, which is what ItemRuns reports
        // for them.
        AddItemCore(new TextFrame(text, ts) { Sizing = SizingMode.AutoSize }, ts, 0, null);
        return this;
    }

    private void AddItemCore(TextFrame body, TextStyle itemStyle, int level, System.Collections.Generic.IReadOnlyList<StyledRun> runs)
    {
        _itemStyles.Add(itemStyle);
        _bodies.Add(body);
        _itemLevels.Add(level);
        _itemRuns.Add(runs);
    }

    /// <summary>Standardstil der Liste.</summary>
    public TextStyle ListStyle => _listStyle;

    /// <summary>Text des Punkts <paramref name="index"/>.</summary>
    public string ItemText(int index) => _bodies[index].Text;

    /// <summary>Stil des Punkts <paramref name="index"/>.</summary>
    public TextStyle ItemStyle(int index) => _itemStyles[index];

    /// <inheritdoc/>
    public override System.Collections.Generic.IEnumerable<LayoutObject> Children => _bodies;

    /// <inheritdoc/>
    public override LayoutObject Clone()
    {
        var copy = new ListFrame(_marker, _listStyle)
        {
            MarkerWidth = MarkerWidth,
            ItemSpacing = ItemSpacing,
            Indent = Indent,
            StartNumber = StartNumber
        };
        // Skipping zero items copies the level configuration and the override map unchanged, so
        // the copy numbers its items exactly like this list.
        CopyLevelsTo(copy, 0);
        for (int i = 0; i < _bodies.Count; i++)
        {
            CloneItemTo(copy, i);
        }
        // Base properties such as Sizing come across here, after the items have been rebuilt.
        CopyBaseTo(copy);
        return copy;
    }

    /// <inheritdoc/>
    public override LayoutResult Layout(Size available)
    {
        // A non-finite width becomes 0, and the Math.Max below then keeps every body width at 0 or
        // above.
        double width = double.IsFinite(available.Width) ? available.Width : 0;
        _lastWidth = width;
        var heights = new double[_bodies.Count];
        double total = 0;
        for (int i = 0; i < _bodies.Count; i++)
        {
            // Example: width 200, Indent 0, level 1 with step 18 and MarkerWidth 18 leaves 200 -
            // 18 - 18 = 164 for the text.
            double bodyWidth = System.Math.Max(0, width - LevelIndent(_itemLevels[i]) - MarkerWidth);
            LayoutResult r = _bodies[i].Layout(new Size(bodyWidth, UnboundedHeight));
            heights[i] = r.NeededSize.Height;
            total += heights[i];
            // Spacing falls only between items: three items of 14 with spacing 4 total 42 + 8 =
            // 50.
            if (i > 0)
            {
                total += ItemSpacing;
            }
        }
        _lastItemHeights = heights;
        var needed = new Size(width, total);
        // Auto-sized or empty lists count every item as placed and never split, so placed size
        // equals needed size.
        if (Sizing == SizingMode.AutoSize || _bodies.Count == 0)
        {
            _lastFittedCount = _bodies.Count;
            _lastPlacedHeight = total;
            return new LayoutResult(needed, needed, null);
        }

        // Punktweise einpassen: ein Punkt passt ganz oder nicht. FrameSize.Height deckelt die Boxhoehe.
        double h = FrameSize.Height > 0 ? System.Math.Min(available.Height, FrameSize.Height) : available.Height;
        int fitted = 0;
        double used = 0;
        for (int i = 0; i < _bodies.Count; i++)
        {
            // Spacing is added only before the second and later fitted items. With h = 30 and
            // heights 14, 14, the steps are 14 and then 18, so the total of 32 stops the loop
            // after one item unless FitTolerance covers the 2-point excess.
            double step = heights[i] + (fitted > 0 ? ItemSpacing : 0);
            if (used + step > h + FitTolerance)
            {
                break;
            }
            used += step;
            fitted++;
        }
        _lastFittedCount = fitted;
        _lastPlacedHeight = used;
        // When even the first item does not fit, the result has zero height and no remainder;
        // TryBeginDraw later skips drawing because the fitted count is 0.
        if (fitted == 0)
        {
            return new LayoutResult(new Size(width, 0), needed, null);
        }
        ListFrame remainder = fitted < _bodies.Count ? BuildRemainder(fitted) : null;
        return new LayoutResult(new Size(width, used), needed, remainder);
    }

    private ListFrame BuildRemainder(int fitted)
    {
        // The remainder's StartNumber is the level-0 counter after the fitted items, so a split
        // after item 3 of a list starting at 1 continues at 4.
        var r = new ListFrame(_marker, _listStyle)
        {
            MarkerWidth = MarkerWidth,
            ItemSpacing = ItemSpacing,
            Indent = Indent,
            StartNumber = CountersAfter(fitted)[0]
        };
        // Passing the fitted count makes the remainder's level 1..MaxLevel overrides equal the
        // counters reached so far.
        CopyLevelsTo(r, fitted);
        for (int i = fitted; i < _bodies.Count; i++)
        {
            CloneItemTo(r, i);
        }
        return r;
    }
    private void CloneItemTo(ListFrame target, int index)
    {
        // Punkte im Listenstil uebernehmen den Stil der Ziel-Liste (null).
        TextStyle st = ReferenceEquals(_itemStyles[index], _listStyle) ? null : _itemStyles[index];
        // Items with runs are rebuilt through the runs overload and plain items through the text
        // overload; both keep the original level.
        System.Collections.Generic.IReadOnlyList<StyledRun> runs = _itemRuns[index];
        if (runs != null)
        {
            target.AddItem(runs, _itemLevels[index], st);
        }
        else
        {
            target.AddItem(_bodies[index].Text, _itemLevels[index], st);
        }
        // Copying SourceKey lets items in clones and remainders still report the block and
        // position they came from.
        target._bodies[^1].SourceKey = _bodies[index].SourceKey;
    }

    /// <summary>Herkunftskuerzel je Punkt vergeben (Block-Index; der Punkt-Index kommt aus der Position).</summary>
    public void SetSourceBlock(int block)
    {
        for (int i = 0; i < _bodies.Count; i++)
        {
            // The second component is the item's current position, so calling this after adding
            // more items renumbers all of them.
            _bodies[i].SourceKey = (block, i);
        }
    }

    private void CopyLevelsTo(ListFrame target, int skipped)
    {
        foreach (ListLevel l in Levels)
        {
            target.Levels.Add(l);
        }
        target.LevelIndentStep = LevelIndentStep;
        // Letzter Stand je Ebene der uebergebenen Punkte: die Fortsetzung zaehlt weiter.
        if (skipped == 0)
        {
            foreach (System.Collections.Generic.KeyValuePair<int, int> kv in _levelStartOverrides)
            {
                target._levelStartOverrides[kv.Key] = kv.Value;
            }
            return;
        }
        int[] c = CountersAfter(skipped);
        for (int lvl = 1; lvl <= MaxLevel; lvl++)
        {
            target._levelStartOverrides[lvl] = c[lvl];
        }
    }

    /// <inheritdoc/>
    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        System.ArgumentNullException.ThrowIfNull(canvas);
        // On false nothing has been saved on the canvas, so returning without Restore keeps Save
        // and Restore balanced.
        if (!TryBeginDraw(canvas, originX, originY, out double absX, out double absY, out int fitted, out bool needsWrap))
        {
            return;
        }
        foreach (FittedItem item in EnumerateFittedItems(absX, absY, fitted))
        {
            DrawItemBody(canvas, in item);
            DrawItemLabel(canvas, in item);
        }
        if (needsWrap)
        {
            // Matches the Save that TryBeginDraw issues only when needsWrap is true.
            canvas.Restore();
        }
    }

    /// <inheritdoc/>
    public override void DrawTagged(IZeichenflaeche canvas, double originX, double originY, StructureElement element, int pageIndex)
    {
        System.ArgumentNullException.ThrowIfNull(canvas);
        System.ArgumentNullException.ThrowIfNull(element);
        if (!TryBeginDraw(canvas, originX, originY, out double absX, out double absY, out int fitted, out bool needsWrap))
        {
            return;
        }
        foreach (FittedItem item in EnumerateFittedItems(absX, absY, fitted))
        {
            // Each item becomes an LI element with Lbl and LBody children, and each child is
            // linked to the marked-content id the canvas returns on that page.
            StructureElement li = element.AddChild(StructureTag.LI);
            StructureElement lbl = li.AddChild(StructureTag.Lbl);
            int lblMcid = canvas.BeginMarkedContent(StructureTag.Lbl);
            DrawItemLabel(canvas, in item);
            canvas.EndMarkedContent();
            lbl.AddMarkedContent(pageIndex, lblMcid);
            StructureElement lBody = li.AddChild(StructureTag.LBody);
            int bodyMcid = canvas.BeginMarkedContent(StructureTag.LBody);
            DrawItemBody(canvas, in item);
            canvas.EndMarkedContent();
            lBody.AddMarkedContent(pageIndex, bodyMcid);
        }
        if (needsWrap)
        {
            canvas.Restore();
        }
    }

    /// <summary>Gemeinsamer Vorspann von Draw und DrawTagged.</summary>
    private bool TryBeginDraw(IZeichenflaeche canvas, double originX, double originY, out double absX, out double absY, out int fitted, out bool needsWrap)
    {
        absX = originX + X;
        absY = originY + Y;
        // Clamping keeps enumeration within the current item count even if items changed after
        // Layout.
        fitted = System.Math.Clamp(_lastFittedCount, 0, _bodies.Count);
        needsWrap = false;
        double w = _lastWidth;
        double h = _lastPlacedHeight;
        // A non-finite position, an empty placed area or zero fitted items means there is nothing
        // to draw.
        if (!double.IsFinite(absX) || !double.IsFinite(absY) || !double.IsFinite(w) || !double.IsFinite(h)
            || w <= 0 || h <= 0 || fitted == 0)
        {
            return false;
        }
        // Items are laid out downward from absY + placed height, so raising absY by the unused
        // height pins the list to the top of a taller frame: FrameSize.Height 100 with 60 placed
        // shifts it up by 40.
        if (double.IsFinite(FrameSize.Height) && FrameSize.Height > h)
        {
            absY += FrameSize.Height - h;
        }
        double rotation = double.IsFinite(Rotation) ? Rotation : 0;
        double opacity = double.IsFinite(Opacity) ? Opacity : 1;
        // Any rotation, transparency, blend mode or flip needs a saved graphics state; the
        // transform pivots on the centre of the placed box.
        needsWrap = rotation != 0 || opacity != 1 || BlendMode is not null || FlipH || FlipV;
        if (needsWrap)
        {
            canvas.Save();
            ApplyObjectTransform(canvas, rotation, absX + w / 2, absY + h / 2);
            if (opacity != 1)
            {
                canvas.SetOpacity(opacity);
            }
            if (BlendMode is not null)
            {
                canvas.SetBlendMode(BlendMode);
            }
        }
        return true;
    }

    /// <summary>Lage und Beschriftung je zu zeichnendem Punkt.</summary>
    private System.Collections.Generic.IEnumerable<FittedItem> EnumerateFittedItems(double absX, double absY, int fitted)
    {
        // The cursor starts at the top of the placed block and moves down by each item's height.
        double cursor = absY + _lastPlacedHeight;
        int[] numbers = ItemNumbers();
        for (int i = 0; i < fitted; i++)
        {
            double itemHeight = _lastItemHeights[i];
            double itemBottom = cursor - itemHeight;
            TextStyle style = _itemStyles[i];
            // The label baseline sits one font size below the item top: a top at 700 with 12-point
            // text gives 688.
            double markerBaseline = cursor - style.FontSize;
            int level = _itemLevels[i];
            double levelX = absX + LevelIndent(level);
            yield return new FittedItem(
                Body: _bodies[i],
                BodyX: levelX + MarkerWidth,
                ItemBottom: itemBottom,
                Label: LabelFor(level, numbers[i]),
                LabelX: levelX,
                LabelBaseline: markerBaseline,
                Style: style,
                Marker: LevelMarker(level));
            // The next item's top lies one ItemSpacing below this item's bottom, matching the
            // spacing counted in Layout.
            cursor = itemBottom - ItemSpacing;
        }
    }
    private static void DrawItemBody(IZeichenflaeche canvas, in FittedItem item)
    {
        TextFrame body = item.Body;
        // The body's own position is zeroed so that the item coordinates passed as the origin
        // decide where it lands.
        body.X = 0;
        body.Y = 0;
        body.Draw(canvas, item.BodyX, item.ItemBottom);
    }
    private static void DrawItemLabel(IZeichenflaeche canvas, in FittedItem item)
    {
        // Circle and square markers are drawn as vector shapes, since LabelFor gives them an empty
        // label.
        if (item.Marker is ListMarker.CircleBullet or ListMarker.SquareBullet)
        {
            DrawGlyphBullet(canvas, in item, item.Marker);
            return;
        }
        // Skips empty labels such as those of ListMarker.None.
        if (item.Label.Length > 0 && double.IsFinite(item.LabelBaseline))
        {
            canvas.DrawText(item.Label, item.LabelX, item.LabelBaseline, item.Style.Font, item.Style.FontSize, item.Style.Color);
        }
    }

    /// <summary>Beschriftung eines Punkts nach seiner Ebenenart (None ohne Zeichen).</summary>
    private string LabelFor(int level, int n)
        => LevelMarker(level) switch
        {
            ListMarker.Decimal => $"{n}.",
            ListMarker.LowercaseRoman => PageLabelFormatting.ToRoman(n).ToLowerInvariant() + ".",
            ListMarker.UppercaseRoman => PageLabelFormatting.ToRoman(n) + ".",
            ListMarker.LowercaseAlpha => PageLabelFormatting.ToLetters(n).ToLowerInvariant() + ".",
            ListMarker.UppercaseAlpha => PageLabelFormatting.ToLetters(n) + ".",
            ListMarker.None => string.Empty,
            // CircleBullet/SquareBullet werden in DrawItemLabel als gezeichneter Glyph gerendert,
            // nicht ueber diese Beschriftung.
            ListMarker.CircleBullet or ListMarker.SquareBullet => string.Empty,
            _ => "•"
        };
    private static void DrawGlyphBullet(IZeichenflaeche canvas, in FittedItem item, ListMarker marker)
    {
        if (!double.IsFinite(item.LabelBaseline))
        {
            return;
        }
        double size = item.Style.FontSize;
        // Shape size and offset scale with the font: at 12 points d is 4.08 and the top edge lies
        // 3.12 above the baseline.
        double d = size * 0.34;
        double cx = item.LabelX;
        double top = item.LabelBaseline + size * 0.26;
        // Save and Restore keep the colour and line-width changes from affecting later drawing; a
        // null colour leaves the current canvas colours in place.
        canvas.Save();
        System.Collections.Generic.IReadOnlyList<double> color = item.Style.Color;
        if (color is not null)
        {
            canvas.SetFillColor(color);
            canvas.SetStrokeColor(color);
        }
        if (marker == ListMarker.SquareBullet)
        {
            canvas.DrawRectangle(cx, top, d, d, fill: true, stroke: false);
        }
        else
        {
            // The circle is stroked with a width of d times 0.12 and at least 0.4 (about 0.49 at
            // 12 points); the square is filled instead.
            canvas.SetLineWidth(System.Math.Max(0.4, d * 0.12));
            canvas.DrawEllipse(cx, top, d, d, fill: false, stroke: true);
        }
        canvas.Restore();
    }
    /// <summary>
    /// Bundles the computed position, label, style and marker of one item so that the plain and
    /// tagged draw paths share the same placement.
    /// </summary>
    private readonly record struct FittedItem(TextFrame Body, double BodyX, double ItemBottom, string Label, double LabelX, double LabelBaseline, TextStyle Style, ListMarker Marker);
}
