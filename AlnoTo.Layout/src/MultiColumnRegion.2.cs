using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Ein Bereich mit <b>mehreren Spalten</b> im mehrseitigen Layout. Die Breite wird in
/// <see cref="ColumnCount"/> gleich breite Spalten geteilt, getrennt durch den Zwischensteg
/// <see cref="Gutter"/>: <see cref="ColumnWidth"/> = (Breite − Zwischenstege)/Spaltenzahl,
/// die linke Kante jeder Spalte liefert <see cref="ColumnX"/>.
///
/// Umfluss-Objekte werden je Spalte über <see cref="AddColumnFloat"/> zugeordnet; ein
/// Umfluss ohne Spaltenzuordnung (<see cref="AddFloating"/>) wird nicht unterstützt.
/// </summary>
public sealed class MultiColumnRegion : IFlowContainer
{
    private readonly List<LayoutObject> _objects = new();
    // Einer Spalte zugeordnete Umfluss-Objekte: Objekt, Spaltenindex, Seitenversatz.
    private readonly List<(LayoutObject Object, int ColumnIndex, int PageOffset)> _columnFloats = new();

    /// <param name="x">Linke Kante in pt. <b>Änderbar</b> (<see cref="SetBounds"/>) — Spaltenbreite und
    /// <see cref="ColumnX"/> folgen der Lage immer mit.</param>
    /// <param name="gutter">Zwischensteg zwischen den Spalten in pt (nicht negativ).</param>
    public MultiColumnRegion(PageSize pageSize, double x, double y, double width, double height, int columnCount, double gutter = 12.0, ColumnFill fill = ColumnFill.Balance)
    {
        // At least one column also keeps the width formula from dividing by zero.
        ArgumentOutOfRangeException.ThrowIfLessThan(columnCount, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(gutter);
        // Example: width 300, 3 columns and gutter 12 give (300 − 2·12)/3 = 92 pt per column.
        double columnWidth = (width - (columnCount - 1) * gutter) / columnCount;
        // The negated comparison also rejects NaN, which a plain columnWidth <= 0 test would let
        // through.
        if (!(columnWidth > 0))
        {
            throw new ArgumentException(
                $"Die Spaltenbreite waere {columnWidth:0.###} pt (Breite {width:0.###}, {columnCount} Spalten, " +
                $"Zwischensteg {gutter:0.###}) — die Zwischenstege fuellen die Breite ganz aus. Weniger Spalten, " +
                "ein kleinerer Zwischensteg oder eine groessere Breite.", nameof(width));
        }
        PageSize = pageSize;
        X = x;
        Y = y;
        Width = width;
        Height = height;
        ColumnCount = columnCount;
        Gutter = gutter;
        Fill = fill;
        ColumnWidth = columnWidth;
    }

    /// <summary>Seitenformat der Region.</summary>
    public PageSize PageSize { get; }

    /// <summary>Linke Kante des Bereichs in pt (änderbar — <see cref="SetBounds"/>).</summary>
    public double X { get; private set; }

    /// <summary>Gesamtbreite des Bereichs in pt (änderbar — <see cref="SetBounds"/>).</summary>
    public double Width { get; private set; }

    /// <summary>Höhe in pt (änderbar — <see cref="SetBounds"/>).</summary>
    public double Height { get; private set; }

    /// <summary>Spaltenzahl (mindestens 1).</summary>
    public int ColumnCount { get; }

    /// <summary>Zwischensteg in pt.</summary>
    public double Gutter { get; }

    /// <summary>Spaltenfüll-Modus (<see cref="ColumnFill"/>).</summary>
    public ColumnFill Fill { get; }

    /// <summary>Breite der einzelnen Spalte in pt (wird bei <see cref="SetBounds"/> mitgeführt).</summary>
    public double ColumnWidth { get; private set; }

    /// <summary>Oberkante des Bereichs in pt (änderbar — <see cref="SetBounds"/>).</summary>
    public double Y { get; private set; }

    /// <summary>
    /// Verschiebt bzw. ändert die ganze Lage der Region. Die Spaltenbreite wird aus der
    /// neuen Breite gerechnet (gleicher Zwischensteg).
    /// </summary>
    public void SetBounds(double x, double y, double width, double height)
    {
        // All checks run before any property is assigned, so a rejected call leaves the region
        // exactly as it was.
        if (!double.IsFinite(x)) throw new ArgumentOutOfRangeException(nameof(x), x, "Die Lage muss endlich sein.");
        if (!double.IsFinite(y)) throw new ArgumentOutOfRangeException(nameof(y), y, "Die Lage muss endlich sein.");
        // Width may be any finite value here; the column-width check below is what bounds it.
        if (!double.IsFinite(width)) throw new ArgumentOutOfRangeException(nameof(width), width, "Die Breite muss endlich sein.");
        if (!double.IsFinite(height) || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height), height, "Die Hoehe muss groesser 0 sein.");
        // Same formula as the constructor, with the fixed ColumnCount and Gutter. Example: width
        // 200, 2 columns and gutter 12 give 94 pt.
        double columnWidth = (width - (ColumnCount - 1) * Gutter) / ColumnCount;
        if (!(columnWidth > 0))
            throw new ArgumentException(
                $"Die Spaltenbreite waere {columnWidth:0.###} pt — die Zwischenstege fuellen die Breite ganz aus.",
                nameof(width));
        X = x;
        Y = y;
        Width = width;
        Height = height;
        // ColumnWidth is updated together with X, so ColumnX(i) = X + i·(ColumnWidth + Gutter)
        // stays consistent. Example: X 50, column width 94 and gutter 12 put column 1 at 156.
        ColumnWidth = columnWidth;
    }

    /// <summary>Vertikaler Abstand zwischen zwei hintereinander fließenden Objekten (pt).</summary>
    public double Spacing { get; set; }

    /// <summary>Zielseite (0-basiert), vor der die Region eingefügt wird.</summary>
    public int? InsertBeforePage { get; set; }

    /// <summary>Die fließenden Objekte der Region in Reihenfolge.</summary>
    public IReadOnlyList<LayoutObject> Objects => _objects;

    /// <summary>Alle einer Spalte zugeordneten Umfluss-Objekte (Objekt, Spaltenindex, Seitenversatz).</summary>
    public IReadOnlyList<(LayoutObject Object, int ColumnIndex, int PageOffset)> ColumnFloats => _columnFloats;

    /// <summary>
    /// Linke Kante der Spalte <paramref name="columnIndex"/> (0-basiert) in pt.
    /// </summary>
    public double ColumnX(int columnIndex) => X + columnIndex * (ColumnWidth + Gutter);

    /// <summary>
    /// Hängt ein fließendes Objekt an. Objekte mit aktivem Umfluss ohne Verankerung werden
    /// abgewiesen.
    /// </summary>
    public MultiColumnRegion Add(LayoutObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // Only unanchored wrapping objects are refused. An object with an AnchorPlacement is
        // accepted even when its wrap is active.
        if (obj.TextWrap.IsActive && obj.AnchorPlacement is null)
        {
            throw new ArgumentException(
                "Das Objekt traegt eine TextWrap-Einstellung (Umfluss), die in einer Mehrspalten-Region v1 nicht unterstuetzt wird " +
                "(kein Umfluss-Hindernis zwischen Spalten). Setzen Sie TextWrap.Mode auf TextWrapMode.None.", nameof(obj));
        }
        // There is no duplicate check, so the same object can be added more than once.
        _objects.Add(obj);
        return this;
    }

    /// <summary>Nicht unterstützt — Umfluss-Objekte werden mit <see cref="AddColumnFloat"/> einer Spalte zugeordnet.</summary>
    public void AddFloating(LayoutObject obj, int pageOffset = 0)
    {
        // This always throws. The IFlowContainer.AddFloatingObject route ends here too, so a float
        // without a column fails through either entry point.
        throw new NotSupportedException(
            "AddFloating ohne Spaltenzuordnung ist in einer Mehrspalten-Region nicht vorgesehen — ein Umfluss-Hindernis gilt je Spalte. " +
            "Nutzen Sie AddColumnFloat(obj, columnIndex, pageOffset).");
    }

    /// <summary>
    /// Ordnet einer Spalte (0 ≤ columnIndex &lt; <see cref="ColumnCount"/>) ein Umfluss-Objekt zu.
    /// <paramref name="pageOffset"/> = Seitenversatz ab der ersten Seite der Region (0 = erste Seite).
    /// </summary>
    public MultiColumnRegion AddColumnFloat(LayoutObject obj, int columnIndex, int pageOffset = 0)
    {
        ArgumentNullException.ThrowIfNull(obj);
        ArgumentOutOfRangeException.ThrowIfNegative(columnIndex);
        // Valid indices run from 0 to ColumnCount − 1, the same range ColumnX serves.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(columnIndex, ColumnCount);
        // There is only a lower bound. Any non-negative page offset is stored, counted from the
        // region's first page.
        ArgumentOutOfRangeException.ThrowIfNegative(pageOffset);
        // Unlike Add, this does not check the object's TextWrap settings.
        _columnFloats.Add((obj, columnIndex, pageOffset));
        return this;
    }

    /// <inheritdoc />
    void IFlowContainer.AddObject(LayoutObject obj) => Add(obj);

    /// <inheritdoc />
    void IFlowContainer.AddFloatingObject(LayoutObject obj, int pageOffset) => AddFloating(obj, pageOffset);
}

/// <summary>
/// Objekt-Baukasten <b>Multi-State-Objekt</b>: ein Objekt mit mehreren Zuständen <b>an derselben
/// Stelle</b>. Je Zustand entsteht ein <see cref="ConditionalFrame"/> auf einer eigenen
/// <see cref="PdfLayer"/>; alle Rahmen liegen in einer <b>AutoSize-Gruppe</b>.
/// </summary>
public static class MultiStateObject
{
    /// <summary>
    /// Baut ein Multi-State-Objekt: je Zustand ein bedingter Rahmen auf einer eigenen
    /// Ebene «&lt;Name&gt; — Zustand n» mit dem Zustands-Inhalt, alle in einer AutoSize-Gruppe.
    /// <paramref name="activeState"/> = der beim Aufbau sichtbare Zustand (0-basiert).
    /// </summary>
    public static ObjectGroup Build(LayoutDocument document, string baseName,
        IReadOnlyList<LayoutObject> states, int activeState = 0)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(states);
        // The name, count and index checks run before the first layer is added to the document.
        if (string.IsNullOrEmpty(baseName)) throw new ArgumentException("Der Basisname darf nicht leer sein.", nameof(baseName));
        if (states.Count == 0) throw new ArgumentException("Ein Multi-State-Objekt braucht mindestens einen Zustand.", nameof(states));
        ArgumentOutOfRangeException.ThrowIfNegative(activeState);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(activeState, states.Count);

        var hull = new ObjectGroup { Sizing = SizingMode.AutoSize };
        // Layer names count from 1 while activeState counts from 0. An activeState of 0 makes the
        // layer «Name — Zustand 1» visible.
        for (int i = 0; i < states.Count; i++)
        {
            var content = states[i] ?? throw new ArgumentException("Kein Zustand darf null sein.", nameof(states));
            // Je Zustand eine eigene Ebene; sichtbar ist anfangs nur der aktive Zustand.
            var layer = document.AddLayer($"{baseName} — Zustand {i + 1}", i == activeState);
            hull.Add(new ConditionalFrame(content) { Layer = layer });
        }
        return hull;
    }
}
