namespace AlnoTo.Layout;

/// <summary>
/// Rechteckiger Fliessbereich einer Seite mit vom Fluss platzierten und frei positionierten Objekten.
/// </summary>
public sealed class FlowRegion : IFlowContainer
{
    /// <summary>Erstellt eine Region.</summary>
    public FlowRegion(PageSize pageSize, double x, double y, double width, double height)
    {
        PageSize = pageSize;
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// This forwards to Add, so interface callers face the same TextWrap check.
    /// </summary>
    void IFlowContainer.AddObject(LayoutObject obj) => Add(obj);

    void IFlowContainer.AddFloatingObject(LayoutObject obj, int pageOffset) => AddFloating(obj, pageOffset);

    /// <summary>Umschlag der Dokumentseite.</summary>
    public PageSize PageSize { get; }

    /// <summary>Linke Kante der Region.</summary>
    public double X { get; private set; }

    /// <summary>Obere Kante der Region.</summary>
    public double Y { get; private set; }

    /// <summary>Breite der Region.</summary>
    public double Width { get; private set; }

    /// <summary>Hoehe der Region.</summary>
    public double Height { get; private set; }

    /// <summary>Lage und Groesse aendern.</summary>
    public void SetBounds(double x, double y, double width, double height)
    {
        // All four values are checked before any is assigned, so a rejected call leaves the
        // previous bounds unchanged.
        if (!double.IsFinite(x))
        {
            throw new System.ArgumentOutOfRangeException(nameof(x), x, "Die Lage muss endlich sein.");
        }
        if (!double.IsFinite(y))
        {
            throw new System.ArgumentOutOfRangeException(nameof(y), y, "Die Lage muss endlich sein.");
        }
        if (!double.IsFinite(width) || width <= 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(width), width, "Die Breite muss groesser 0 sein.");
        }
        if (!double.IsFinite(height) || height <= 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(height), height, "Die Hoehe muss groesser 0 sein.");
        }
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    /// <summary>Spiegelt die Region auf Seiten mit ungeradem 0-basiertem Index horizontal.</summary>
    public bool MirrorOnEvenPages { get; set; }

    /// <summary>Linke Kante auf der Seite <paramref name="pageIndex"/>; ohne Spiegelung immer <see cref="X"/>.</summary>
    public double XOnPage(int pageIndex)
        => MirrorOnEvenPages && pageIndex % 2 == 1
            ? PageSize.WidthPoints - X - Width
            : X;

    /// <summary>0-basierter Seitenindex, vor dem diese Region eingefuegt wird; <c>null</c> = ohne Einschraenkung.</summary>
    public System.Nullable<int> InsertBeforePage { get; set; }

    /// <summary>Fussnoten je Seite.</summary>
    public bool PageFootnotes { get; set; }

    /// <summary>Abstand.</summary>
    public double Spacing { get; set; }

    private readonly System.Collections.Generic.List<LayoutObject> _objects = new();
    private readonly System.Collections.Generic.List<(LayoutObject Obj, int PageOffset)> _floating = new();
    /// <summary>Frei positionierte Objekte mit ihrem Seitenversatz.</summary>
    public System.Collections.Generic.IReadOnlyList<(LayoutObject Obj, int PageOffset)> FloatingObjects => _floating;

    /// <summary>Fuegt ein frei positioniertes Objekt mit Seitenversatz hinzu.</summary>
    public FlowRegion AddFloating(LayoutObject obj, int pageOffset = 0)
    {
        System.ArgumentNullException.ThrowIfNull(obj);
        // Zero means the current page. Negative offsets are rejected.
        System.ArgumentOutOfRangeException.ThrowIfNegative(pageOffset);
        _floating.Add((obj, pageOffset));
        return this;
    }

    /// <summary>Vom Fluss platzierte Objekte.</summary>
    public System.Collections.Generic.IReadOnlyList<LayoutObject> Objects => _objects;

    /// <summary>Fuegt ein Objekt hinzu, das von der Region im Fluss positioniert wird.</summary>
    public FlowRegion Add(LayoutObject obj)
    {
        System.ArgumentNullException.ThrowIfNull(obj);
        // A region-positioned object cannot act as a fixed wrap obstacle, so this is allowed only
        // with an anchor placement.
        if (obj.TextWrap.IsActive && obj.AnchorPlacement is null)
        {
            throw new System.ArgumentException("Das Objekt traegt eine TextWrap-Einstellung (Umfluss), die ueber Add wirkungslos waere: "
                + "ein Umfluss-Hindernis muss ortsfest sein, ein per Add hinzugefuegtes Objekt wird aber "
                + "von der Region positioniert. Nutzen Sie AddFloating(obj, pageOffset) mit eigenen "
                + "X/Y/FrameSize — oder setzen Sie TextWrap.Mode auf TextWrapMode.None.", nameof(obj));
        }
        // Insertion order is flow order.
        _objects.Add(obj);
        return this;
    }

    /// <summary>Fuegt eine Float-Clear-Marke in den Fluss ein.</summary>
    public FlowRegion ClearFloats()
    {
        // The marker shares the flow list, so its position among Add calls decides which objects
        // it separates.
        _objects.Add(new FloatClearMarker());
        return this;
    }
}
