namespace AlnoTo.Layout;

/// <summary>
/// Raster-Frame: ordnet <see cref="LayoutObject"/>-Kinder in einem
/// Spalten-/Zeilen-Raster an.
/// <code>new GridFrame(new[] { GridTrack.Fixed(120), GridTrack.Fraction() })
///     .Add(a).Add(b).Add(c, columnSpan: 2)</code>
/// Spaltenspuren sind entweder fest (in Punkt) oder Anteile (teilen den Rest
/// der Frame-Breite); Zeilenhöhen richten sich nach dem höchsten Kind der
/// jeweiligen Zeile.</summary>
public sealed class GridFrame : LayoutObject
{
    private const double LargeHeight = 1e6;

    private readonly List<GridTrack> _columns = new();
    private readonly List<GridTrack> _rows = new();
    private readonly List<LayoutObject> _children = new();
    private readonly List<int> _columnSpans = new();
    private bool _lastLayoutFits = true;
    private Size _ownFrameSize = new Size(0, 0);
    private Size _laidOutFrameSize = new Size(0, 0);
    private readonly List<(LayoutObject Child, double X, double Y, double Width, double Height)> _placed = new();

    public GridFrame(IEnumerable<GridTrack> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);
        _columns.AddRange(columns);
        // Without a column there is nothing to place children into.
        if (_columns.Count == 0)
            throw new ArgumentException(
                "Ein Raster braucht mindestens eine Spaltenspur.", nameof(columns));
        Sizing = SizingMode.AutoSize;
    }

    /// <summary>
    /// Spaltenspuren, Zeilenspuren sowie die Liste der Kinder werden beim
    /// Klonen geteilt; ihr Inhalt darf nicht mehr veraendert werden, sobald die
    /// Spur einem Raster gehoert.
    /// </summary>
    public IReadOnlyList<GridTrack> Columns => _columns;

    /// <summary>
    /// Zeilenspuren im selben Modell wie die Spalten. Ist die Liste leer, wird
    /// die Zeilenhoehe weiterhin automatisch aus dem hoechsten Kind und
    /// <see cref="RowGap"/> berechnet.
    /// </summary>
    public IReadOnlyList<GridTrack> Rows => _rows;

    public GridFrame WithRows(IEnumerable<GridTrack> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // This replaces any earlier tracks and returns the same grid so calls can be chained.
        _rows.Clear();
        _rows.AddRange(rows);
        return this;
    }

    /// <summary>
    /// Kinder werden im selben kompletten <see cref="LayoutObject"/>-Baum
    /// gemessen, gelayoutet, gezeichnet und in Links einbezogen.
    /// </summary>
    public IReadOnlyList<LayoutObject> Items => _children;
    public override IEnumerable<LayoutObject> Children => _children;

    /// <summary>Horizontaler Abstand zwischen benachbarten Spalten.</summary>
    public double ColumnGap { get; set; }

    /// <summary>Vertikaler Abstand zwischen benachbarten Zeilen.</summary>
    public double RowGap { get; set; }

    public GridFrame Add(LayoutObject child)
    {
        ArgumentNullException.ThrowIfNull(child);
        if (ReferenceEquals(child, this))
            throw new ArgumentException(
                "Ein Raster kann nicht sich selbst als Kind enthalten.", nameof(child));
        // Only direct self-containment and duplicate children are rejected here.
        if (_children.Contains(child))
            throw new ArgumentException(
                "Dieses Objekt ist bereits ein Kind dieses Rasters.", nameof(child));
        _children.Add(child);
        _columnSpans.Add(1);
        return this;
    }

    public GridFrame Add(LayoutObject child, int columnSpan)
    {
        Add(child);
        // The span is at least 1 here. It is clamped to the column count only at layout time.
        _columnSpans[^1] = Math.Max(1, columnSpan);
        return this;
    }

    public override LayoutObject Clone()
    {
        var copy = new GridFrame(_columns)
        {
            ColumnGap = ColumnGap,
            RowGap = RowGap,
            // Der letzte Layout-Zustand ist Teil der Frame-Zustandsmaschine;
            // ein geklonter Clip-Frame muss denselben Sichtbarkeitsgrund tragen.
            _lastLayoutFits = _lastLayoutFits,
            _ownFrameSize = _ownFrameSize,
            _laidOutFrameSize = _laidOutFrameSize,
        };
        copy._rows.AddRange(_rows);
        for (var index = 0; index < _children.Count; index++)
            copy.Add(_children[index].Clone(), _columnSpans[index]);
        CopyBaseTo(copy);
        return copy;
    }

    public override LayoutResult Layout(Size available)
    {
        // The recursion scope ends when LayoutCore returns or throws.
        using var recursion = EnterLayoutRecursion();
        return LayoutCore(available);
    }

    private LayoutResult LayoutCore(Size available)
    {
        // Die feste Breite des Rasters; bei Fraction-Spuren gibt die verfuegbare
        // Breite den Rest fuer die Aufteilung vor.
        if (FrameSize.Width != _laidOutFrameSize.Width || FrameSize.Height != _laidOutFrameSize.Height)
            _ownFrameSize = FrameSize;
        var gridWidth = _ownFrameSize.Width > 0
            ? _ownFrameSize.Width
            : (double.IsFinite(available.Width) ? Math.Max(0, available.Width) : 0);

        // 1) Spaltenbreiten und kumulierte Spalten-X. Fixe Spuren erhalten ihr
        //    Mass zuerst; Fraction-Spuren teilen den anschliessenden Rest im
        //    Verhaeltnis ihrer Anteile.
        var colWidths = ComputeColumnWidths(gridWidth);
        var colX = new double[_columns.Count];
        // colX[0] stays 0. Each later column starts after the previous width plus one ColumnGap.
        for (var i = 1; i < _columns.Count; i++)
            colX[i] = colX[i - 1] + colWidths[i - 1] + ColumnGap;
        var cols = _columns.Count;
        double SpannedWidth(int col, int span)
        {
            double w = 0d;
            for (var c = col; c < col + span && c < cols; c++) w += colWidths[c];
            // A span of n columns also covers the n-1 gaps inside it.
            return w + (span - 1) * ColumnGap;
        }

        // 2) Kinder auf Zellen legen: zeilenweise, Span zaehlt die naechste
        //    Spalte hinzu; der Bereich darf die letzte Spalte nicht ueberschreiten.
        var cellRow = new int[_children.Count];
        var cellCol = new int[_children.Count];
        var cellSpan = new int[_children.Count];
        var row = 0;
        var col = 0;
        for (var index = 0; index < _children.Count; index++)
        {
            // A span wider than the grid is clamped to the column count, so every child fits into
            // one row.
            var span = Math.Clamp(_columnSpans[index], 1, cols);
            // Wrap before placing when the span would pass the last column. With 2 columns and
            // spans 1, 2, the first child sits in row 0 and the second in row 1 at column 0.
            if (col + span > cols)
            {
                row++;
                col = 0;
            }
            cellRow[index] = row;
            cellCol[index] = col;
            cellSpan[index] = span;
            col += span;
            // A filled row moves on at once, so the next child always starts in a fresh row at
            // column 0.
            if (col >= cols)
            {
                row++;
                col = 0;
            }
        }
        // With no children there are no measured rows. Explicit row tracks can still add rows
        // below.
        var rowCount = _children.Count == 0 ? 0 : cellRow[^1] + 1;
        // Explicit tracks may outnumber the occupied rows. The extra rows stay empty but keep
        // their track height and gaps.
        var trackedRows = _rows.Count > 0 ? Math.Max(rowCount, _rows.Count) : rowCount;

        // 3) Zeilenhoehen vom hoechsten Kind; explizite Zeilenspuren ersetzen
        //    danach dieses Messergebnis.
        var rowHeights = new double[trackedRows];
        var measuredHeights = new double[_children.Count];
        for (var index = 0; index < _children.Count; index++)
        {
            var spanWidth = SpannedWidth(cellCol[index], cellSpan[index]);
            var childHeight = MeasureChild(_children[index], spanWidth);
            measuredHeights[index] = childHeight;
            rowHeights[cellRow[index]] = Math.Max(rowHeights[cellRow[index]], childHeight);
        }
        // This runs after measuring, so a fixed row track overrides the tallest child even when
        // the child is taller.
        if (_rows.Count > 0)
            ApplyExplicitRowHeights(rowHeights, available.Height);

        // 4) Zeilen-Y kumulieren (von der Oberkante des Rasters nach unten).
        var rowY = new double[trackedRows];
        for (var earlier = 1; earlier < trackedRows; earlier++)
            rowY[earlier] = rowY[earlier - 1] + rowHeights[earlier - 1] + RowGap;

        // 5) Gesamthoehe = Summe der Zeilenhoehen plus Abstaende dazwischen.
        double TotalHeight()
        {
            var total = 0d;
            for (var index = 0; index < trackedRows; index++) total += rowHeights[index];
            return total + (trackedRows > 1 ? RowGap * (trackedRows - 1) : 0);
        }
        var totalHeight = TotalHeight();

        // 6) Abmasse merken und jedes Kind positionieren (relativ zur
        //    Raster-Origin; Zeile nach unten, Spalte nach rechts).
        FrameSize = new Size(gridWidth, totalHeight);
        _laidOutFrameSize = FrameSize;
        _placed.Clear();
        for (var index = 0; index < _children.Count; index++)
        {
            var cellX = colX[cellCol[index]];
            var cellY = rowY[cellRow[index]];
            _placed.Add((_children[index], cellX, cellY,
                SpannedWidth(cellCol[index], cellSpan[index]), measuredHeights[index]));
        }

        // The result counts as fitting within FitTolerance on both axes. The Draw and EmitLinks
        // passes read the stored flag and skip the whole grid when it is false.
        var fits = gridWidth <= available.Width + FitTolerance
                   && totalHeight <= available.Height + FitTolerance;
        _lastLayoutFits = fits;
        var displaySize = new Size(gridWidth, totalHeight);
        return fits
            ? new LayoutResult(displaySize, displaySize, null)
            : new LayoutResult(new Size(0, 0), displaySize, this);
    }

    /// <summary>
    /// Verteilt die feste Breite auf die Spalten. Spaltenspuren mit
    /// Anteil teilen den nach den festen Breiten verbleibenden Platz
    /// aufgrund ihrer Anteile.
    /// </summary>
    private double[] ComputeColumnWidths(double gridWidth)
    {
        // Example: width 300, Fixed(120), Fraction(1), Fraction(2) and ColumnGap 10. The gaps take
        // 20, the remainder is 160, and the widths become 120, 53.3 and 106.7.
        var widths = new double[_columns.Count];
        var fixedSum = 0d;
        var fractionSum = 0d;
        foreach (var track in _columns)
        {
            if (track.IsFraction)
                fractionSum += track.Value;
            else
                fixedSum += track.Value;
        }
        var gapTotal = _columns.Count > 1 ? ColumnGap * (_columns.Count - 1) : 0;
        // The remainder never goes negative, so Fraction columns shrink to 0 while fixed columns
        // keep their full width.
        var remainder = Math.Max(0, gridWidth - fixedSum - gapTotal);
        for (var index = 0; index < _columns.Count; index++)
        {
            var track = _columns[index];
            widths[index] = track.IsFraction
                ? (fractionSum > 0 ? remainder * (track.Value / fractionSum) : 0)
                : track.Value;
        }
        return widths;
    }

    /// <summary>
    /// Wendet die expliziten Zeilenspuren an: feste Spuren setzen ihre Hoehe;
    /// Anteilspuren teilen den Rest der eigenen Frame-Hoehe nach Abzug der
    /// festen Hoehen und der Zeilenabstaende. Ohne eigene Frame-Hoehe behalten
    /// Anteilspuren die gemessene Hoehe ihrer Kinder.
    /// </summary>
    private void ApplyExplicitRowHeights(double[] rowHeights, double availableHeight)
    {
        // Fraction rows share space only against an own finite, positive frame height. Without
        // one, the remainder is 0 and they keep their measured height.
        var ownHeight = _ownFrameSize.Height > 0 && double.IsFinite(_ownFrameSize.Height) ? _ownFrameSize.Height : 0d;
        var basis = ownHeight;

        var fixedSum = 0d;
        var fractionSum = 0d;
        for (var index = 0; index < rowHeights.Length; index++)
        {
            if (index < _rows.Count && _rows[index].IsFraction)
                fractionSum += _rows[index].Value;
            else if (index < _rows.Count)
                fixedSum += _rows[index].Value;
            else
                fixedSum += rowHeights[index];
        }
        var n = rowHeights.Length;
        var gaps = n > 1 ? RowGap * (n - 1) : 0d;
        var remainder = basis > 0 ? Math.Max(0, basis - fixedSum - gaps) : 0d;

        for (var index = 0; index < rowHeights.Length; index++)
        {
            if (index < _rows.Count)
            {
                if (_rows[index].IsFraction)
                {
                    if (basis > 0 && fractionSum > 0)
                        rowHeights[index] = remainder * (_rows[index].Value / fractionSum);
                }
                else
                {
                    rowHeights[index] = _rows[index].Value;
                }
            }
        }
    }

    /// <summary>
    /// Children with their own frame size are laid out at that size. All others are first probed at
    /// the column width with LargeHeight, then fixed to the measured height and laid out again at
    /// that final size.
    /// </summary>
    private static double MeasureChild(LayoutObject child, double columnWidth)
    {
        // Ein eigenes Mass des Kindes bleibt im naechsten Layout-Pass
        // Eingabe, statt vom Raster ueberschrieben zu werden.
        if (FlowLayout.HasOwnFrameSize(child))
        {
            child.Layout(child.FrameSize);
            return child.FrameSize.Height;
        }

        // Sonst bekommt das Kind die Spaltenbreite und seine gemessene Hoehe.
        var probe = child.Layout(new Size(columnWidth, LargeHeight));
        // A non-finite needed height counts as 0, and the measured height is capped at
        // LargeHeight.
        var height = double.IsFinite(probe.NeededSize.Height)
            ? Math.Min(probe.NeededSize.Height, LargeHeight)
            : 0d;

        child.FrameSize = new Size(
            columnWidth,
            height);
        child.Layout(new Size(columnWidth, height));
        return height;
    }

    /// <summary>
    /// Padding zu X/Y, gleiche Y-Invertierung wie im vertikalen Ablauf.
    /// </summary>
    private (double x, double y) ChildOrigin(
        double absX,
        double absY,
        double leftOffset,
        double topOffset,
        double height)
    {
        // cellY is measured downward from the top edge, while the canvas Y runs upward. Example:
        // grid height 200, cellY 50 and child height 30 give originY = absY + 120.
        var topRef = absY + FrameSize.Height;
        var originX = absX + leftOffset;
        var originY = topRef - topOffset - height;
        return (originX, originY);
    }

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        if (!_lastLayoutFits) return;
        var absX = originX + X; // eigene Position (Ausrichten) + Eltern-Origin
        var absY = originY + Y;
        if (!double.IsFinite(absX) || !double.IsFinite(absY)
            || !double.IsFinite(FrameSize.Width)
            || !double.IsFinite(FrameSize.Height))
            return;
        foreach (var (child, cellX, cellY, _, childHeight) in _placed)
        {
            // Child positions are overwritten with absolute coordinates on every draw. Code that
            // relies on a child's X/Y between passes sees the last drawn value.
            var (px, py) = ChildOrigin(absX, absY, cellX, cellY, childHeight);
            // Kind bekommt die raster-absolute Origin als eigene Position
            // und wird ohne weiteren Offset gezeichnet.
            child.X = px;
            child.Y = py;
            child.Draw(canvas, 0, 0);
        }
    }

    public override void EmitLinks(
        IZeichenflaeche canvas,
        ISprungziele ziele,
        int pageIndex,
        double originX,
        double originY,
        DrawCollectors? collectors = null)
    {
        if (!_lastLayoutFits) return;
        base.EmitLinks(canvas, ziele, pageIndex, originX, originY, collectors);
        var absX = originX + X;
        var absY = originY + Y;
        if (!double.IsFinite(absX) || !double.IsFinite(absY))
            return;
        foreach (var (child, cellX, cellY, _, childHeight) in _placed)
        {
            // The same placement as in Draw keeps link targets on the drawn children.
            var (px, py) = ChildOrigin(absX, absY, cellX, cellY, childHeight);
            child.X = px;
            child.Y = py;
            child.EmitLinks(canvas, ziele, pageIndex, 0, 0, collectors);
        }
    }
}
