using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Text;

namespace AlnoTo.Layout;


/// <summary>Kombiniert mehrere <see cref="LayoutObject"/> zu einem einzelnen, gemeinsam platzierbaren und rotierbaren Block.</summary>
/// <remarks>
/// <para>
/// Die Kindobjekte werden beim <see cref="Layout"/> der Gruppe relativ zum Gruppen-Ursprung (0,0) gelegt. Die Gruppe selbst meldet
/// ihre zusammenfassende <see cref="LayoutObject.FrameSize"/>; passt sie nicht in den verfügbaren Bereich, ist die ganze Gruppe der Rest.
/// <see cref="Draw"/> zeichnet die positionierten Kindobjekte zwischen <c>Save</c>/<c>Restore</c>, zusätzlich transformiert um
/// <see cref="LayoutObject.Rotation"/> um das Gruppenzentrum.
/// </para>
/// <para>
/// Eine Gruppe kann nicht sich selbst enthalten: <see cref="Add"/> weist die Gruppe selbst sowie ein bereits enthaltenes Kind zurück.
/// </para>
/// </remarks>
public sealed class ObjectGroup : LayoutObject
{
    private readonly List<LayoutObject> _items = new List<LayoutObject>();
    /// <summary>
    /// Starts true so a group drawn before any Layout still draws. After a layout that did not fit,
    /// Draw and EmitLinks skip the whole group, because the whole group is then the remainder.
    /// </summary>
    private bool _lastLayoutFits = true;

    /// <summary>Erzeugt eine leere Gruppe.</summary>
    public ObjectGroup()
    {
    }

    /// <summary>Die enthaltenen Objekte in ihrer Zeichenreihenfolge: das erste Objekt wird zuerst (unten), das letzte zuletzt (vorn) gezeichnet.</summary>
    public IReadOnlyList<LayoutObject> Items => _items;

    /// <summary>Die direkten Kindobjekte in ihrer Zeichenreihenfolge: erstes zuerst (unten), letztes zuletzt (vorn).</summary>
    public override IEnumerable<LayoutObject> Children => Items;

    /// <summary>Hängt ein Kind an die Zeichenreihenfolge an (als vorderstes).</summary>
    public ObjectGroup Add(LayoutObject child)
    {
        ArgumentNullException.ThrowIfNull(child);
        if (ReferenceEquals(child, this))
            throw new ArgumentException("Eine Gruppe kann nicht sich selbst als Kind enthalten.", nameof(child));
        // Rejects an object already in the list, so the same child is never laid out or drawn
        // twice in one pass.
        if (_items.Contains(child))
            throw new ArgumentException("Dieses Objekt ist bereits ein Kind dieser Gruppe.", nameof(child));
        _items.Add(child);
        return this;
    }

    /// <summary>Fügt ein Kind an einer Position der Zeichenreihenfolge ein (Index wird begrenzt; &gt;= Anzahl = vorderstes).</summary>
    public void Insert(int index, LayoutObject child)
    {
        // Add runs the null, self and duplicate checks and appends. The entry is then taken off
        // the end and reinserted. Clamping happens after that removal, so with 3 items an index of
        // 10 becomes 3, the front.
        Add(child);
        _items.RemoveAt(_items.Count - 1);
        _items.Insert(Math.Clamp(index, 0, _items.Count), child);
    }

    /// <summary>Entfernt das Kind an einer Position der Zeichenreihenfolge und gibt es zurück, sonst <c>null</c>.</summary>
    public LayoutObject? RemoveAt(int index)
    {
        if (index < 0 || index >= _items.Count) return null;
        var removed = _items[index];
        _items.RemoveAt(index);
        return removed;
    }

    /// <summary>Ersetzt das Kind an einer Position der Zeichenreihenfolge (Index ohne Wirkung außerhalb); die Gruppe selbst wird als Kind zurückgewiesen.</summary>
    public void ReplaceAt(int index, LayoutObject child)
    {
        ArgumentNullException.ThrowIfNull(child);
        if (ReferenceEquals(child, this))
            throw new ArgumentException("Eine Gruppe kann nicht sich selbst als Kind enthalten.", nameof(child));
        // An index outside the list is ignored without an exception.
        if (index >= 0 && index < _items.Count)
        {
            var existing = _items.IndexOf(child);
            if (existing >= 0 && existing != index)
                throw new ArgumentException("Dieses Objekt ist bereits ein Kind dieser Gruppe.", nameof(child));
            _items[index] = child;
        }
    }

    /// <summary>Legt die Kindobjekte aus und prüft, ob die Gruppe in den erlaubten Bereich passt; sonst ein leeres Ergebnis mit der vollständigen Gruppe als Rest.</summary>
    public override LayoutResult Layout(Size available)
    {
        // The recursion guard is held for the whole of LayoutCore and is released even if layout
        // throws.
        using var disposable = EnterLayoutRecursion();
        return LayoutCore(available);
    }

    /// <summary>Erzeugt eine tiefe Kopie der Gruppe inklusive aller Kindobjekte und ihrer jeweiligen Layout-Parameter.</summary>
    public override LayoutObject Clone()
    {
        var copy = new ObjectGroup();
        foreach (var child in _items)
            copy.Add(child.Clone());
        CopyBaseTo(copy);
        return copy;
    }

    /// <summary>Die eigentliche Layoutlogik der Gruppe, unbewacht gegen Rekursion; nur durch die öffentliche <see cref="Layout"/>-Hülle aufgerufen.</summary>
    private LayoutResult LayoutCore(Size available)
    {
        var maxX = 0.0;
        var maxY = 0.0;
        foreach (var child in _items)
        {
            // Intrinsic children get unlimited height and their own width if positive, otherwise
            // the group's available width, so they report their natural height. Other children are
            // laid out in their fixed frame.
            var available2 = child.Sizing == SizingMode.AutoSize
                ? new Size(child.FrameSize.Width > 0 ? child.FrameSize.Width : available.Width, double.PositiveInfinity)
                : child.FrameSize;
            var result = child.Layout(available2);
            if (child.Sizing == SizingMode.AutoSize)
                child.FrameSize = result.NeededSize;
            // Extents start at 0 from the group origin, so negative child offsets never shrink the
            // box. A child at X=10 with width 50 gives maxX 60.
            maxX = Math.Max(maxX, child.X + child.FrameSize.Width);
            maxY = Math.Max(maxY, child.Y + child.FrameSize.Height);
        }

        var needed = new Size(maxX, maxY);
        // Set even when the group does not fit, so callers can see the size it wanted.
        FrameSize = needed;
        var fits = needed.Width <= available.Width + LayoutObject.FitTolerance &&
                   needed.Height <= available.Height + LayoutObject.FitTolerance;
        _lastLayoutFits = fits;
        // The group is never split: if it does not fit, nothing is placed and the group itself is
        // the remainder.
        return fits ? new LayoutResult(needed, needed) : new LayoutResult(new Size(0, 0), needed, this);
    }

    /// <summary>Zeichnet nach dem Layout die Kindobjekte auf der Zeichenfläche in ihrer Zeichenreihenfolge (<c>Save</c>/<c>Restore</c> sowie Rotation um das Gruppenzentrum).</summary>
    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        if (!_lastLayoutFits)
            return;
        // Nicht-endliche Geometrie ueberspringen
        if (!double.IsFinite(X) || !double.IsFinite(Y) || !double.IsFinite(FrameSize.Width) || !double.IsFinite(FrameSize.Height))
            return;
        var absoluteX = originX + X;
        var absoluteY = originY + Y;
        if (!double.IsFinite(absoluteX) || !double.IsFinite(absoluteY))
            return;

        // Non-finite rotation or opacity falls back to the neutral value, so it neither transforms
        // nor opens a state block.
        var rotation = double.IsFinite(Rotation) ? Rotation : 0;
        var opacity = double.IsFinite(Opacity) ? Opacity : 1;
        // Save/Restore only wraps the children when some transform or state differs. The Restore
        // below uses the same flag, so the calls always pair.
        var needsBlock = rotation != 0 || opacity != 1 || BlendMode != null || FlipH || FlipV;
        if (needsBlock)
        {
            canvas.Save();
            // Rotation is about the frame centre. At absolute (100,200) with size 40x20, the
            // centre is (120,210).
            var centerX = absoluteX + FrameSize.Width / 2;
            var centerY = absoluteY + FrameSize.Height / 2;
            ApplyObjectTransform(canvas, rotation, centerX, centerY);
            if (opacity != 1)
                canvas.SetOpacity(opacity);
            if (BlendMode != null)
                canvas.SetBlendMode(BlendMode);
        }

        foreach (var child in _items)
        {
            // Suppressed children are skipped here but still counted in the group's size.
            if (!child.LayerSuppressed)
                child.Draw(canvas, absoluteX, absoluteY);
        }

        if (needsBlock)
            canvas.Restore();
    }

    public override void EmitLinks(IZeichenflaeche canvas, ISprungziele ziele, int pageIndex, double originX, double originY, DrawCollectors? collectors = null)
    {
        // Same fit rule as Draw. The base emits the group's own links first, then the children,
        // which get the group's absolute position as origin.
        if (!_lastLayoutFits)
            return;
        base.EmitLinks(canvas, ziele, pageIndex, originX, originY, collectors);
        var absoluteX = originX + X;
        var absoluteY = originY + Y;
        if (!double.IsFinite(absoluteX) || !double.IsFinite(absoluteY))
            return;
        foreach (var child in _items)
            child.EmitLinks(canvas, ziele, pageIndex, absoluteX, absoluteY, collectors);
    }
}
