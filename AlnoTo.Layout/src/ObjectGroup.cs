using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Layout;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>
/// Gruppe von Layout-Objekten (<c>pdf:group</c>).
/// </summary>
public sealed class ObjectGroup : LayoutObject
{
    private readonly List<LayoutObject> items = new List<LayoutObject>();
    /// <summary>
    /// This starts true and every layout pass overwrites it. While it is false, Draw and EmitLinks
    /// output nothing.
    /// </summary>
    private bool fits = true;

    /// <summary>
    /// Gruppe ohne Kinder anlegen — Kinder kommen später per <see cref="Add"/>.
    /// </summary>
    public ObjectGroup()
    {
    }

    /// <summary>Kinder in Reihenfolge der Aufnahme.</summary>
    public IReadOnlyList<LayoutObject> Items
    {
        get { return items; }
    }

    /// <summary>Direkte Kinder in Reihenfolge der Aufnahme (für den Zeichenkollektor).</summary>
    public override IEnumerable<LayoutObject> Children => Items;

    /// <summary>
    /// Kind ergänzen (chain-fähig) — die Gruppe selbst und bereits
    /// enthaltene Kinder werden abgewiesen.
    /// </summary>
    public ObjectGroup Add(LayoutObject child)
    {
        if (child == null)
        {
            throw new ArgumentNullException(nameof(child));
        }
        if (ReferenceEquals(child, this))
        {
            throw new ArgumentException(LayoutStringTable.NW(), nameof(child));
        }
        // The same child cannot be held twice.
        if (items.Contains(child))
        {
            throw new ArgumentException(LayoutStringTable.Nw(), nameof(child));
        }
        items.Add(child);
        return this;
    }

    /// <summary>
    /// Kind an gegebener Position einfügen (die Position wird auf den
    /// gültigen Bereich begrenzt).
    /// </summary>
    public void Insert(int index, LayoutObject child)
    {
        // Going through Add applies its null, self and duplicate checks. The appended child is
        // then moved to the requested position.
        Add(child);
        items.RemoveAt(items.Count - 1);
        // The clamp uses the count after removal, so with 3 children index 10 appends at 3 and -1
        // inserts at 0.
        items.Insert(Math.Clamp(index, 0, items.Count), child);
    }

    /// <summary>
    /// Kind aus der Gruppe lösen — das entfernte Objekt kommt zurück; bei
    /// ungültiger Position null.
    /// </summary>
    public LayoutObject RemoveAt(int index)
    {
        // An out-of-range index returns null instead of throwing.
        if (index < 0 || index >= items.Count)
        {
            return null;
        }
        LayoutObject removed = items[index];
        items.RemoveAt(index);
        return removed;
    }

    /// <summary>
    /// Kind an gegebener Position ersetzen; ungültige Positionen werden ignoriert.
    /// </summary>
    public void ReplaceAt(int index, LayoutObject child)
    {
        if (child == null)
        {
            throw new ArgumentNullException(nameof(child));
        }
        if (ReferenceEquals(child, this))
        {
            throw new ArgumentException(LayoutStringTable.NW(), nameof(child));
        }
        // An out-of-range index is ignored without an error.
        if (index >= 0 && index < items.Count)
        {
            int existing = items.IndexOf(child);
            if (existing >= 0 && existing != index)
            {
                throw new ArgumentException(LayoutStringTable.Nw(), nameof(child));
            }
            items[index] = child;
        }
    }

    /// <summary>
    /// Anordnung aller Kinder — Ausdehnung = Begrenzungsrahmen aller Kinder.
    /// </summary>
    public override LayoutResult Layout(Size available)
    {
        // The using block releases the recursion guard even if layout throws.
        using (LayoutObject.EnterLayoutRecursion())
        {
            return this.LayoutCore(available);
        }
    }

    /// <summary>Tiefkopie durch alle Kinder.</summary>
    public override LayoutObject Clone()
    {
        ObjectGroup copy = new ObjectGroup();
        foreach (LayoutObject child in items)
        {
            copy.Add(child.Clone());
        }
        CopyBaseTo(copy);
        return copy;
    }

    /// <summary>
    /// Legt alle Kinder und prüft, ob der Begrenzungsrahmen in den verfügbaren
    /// Platz passt; sonst bleibt die ganze Gruppe als Rest.
    /// </summary>
    private LayoutResult LayoutCore(Size available)
    {
        double width = 0;
        double height = 0;
        foreach (LayoutObject obj in items)
        {
            // Natural-size children get their own width if it is positive, else the available
            // width, and unbounded height. Other children are laid out at their fixed frame size.
            Size size = obj.Sizing == SizingMode.Natural ? new Size(obj.FrameSize.Width > 0 ? obj.FrameSize.Width : available.Width, double.PositiveInfinity) : obj.FrameSize;
            LayoutResult layoutResult = obj.Layout(size);
            if (obj.Sizing == SizingMode.Natural)
            {
                obj.FrameSize = layoutResult.NeededSize;
            }
            // The extent is measured from the group's origin. A child at X=10 with width 50 makes
            // the group 60 wide, and negative positions never widen it.
            width = Math.Max(width, obj.X + obj.FrameSize.Width);
            height = Math.Max(height, obj.Y + obj.FrameSize.Height);
        }
        Size extent = new Size(width, height);
        this.FrameSize = extent;
        // FitTolerance allows the extent to exceed the available space slightly without failing.
        bool fitsAvailable = extent.Width <= available.Width + LayoutObject.FitTolerance && extent.Height <= available.Height + LayoutObject.FitTolerance;
        this.fits = fitsAvailable;
        if (fitsAvailable)
        {
            return new LayoutResult(extent, extent, null);
        }
        // A group that does not fit places nothing and returns itself as the remainder, so it
        // moves on whole and is never split.
        return new LayoutResult(new Size(0, 0), extent, this);
    }

    /// <summary>
    /// Zeichnet die Gruppe — Transformation auf das Gruppenfeld, danach jedes
    /// Kind mit versetztem Ursprung.
    /// </summary>
    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        if (canvas == null)
        {
            throw new ArgumentNullException(nameof(canvas));
        }
        if (!this.fits)
        {
            return;
        }
        if (!double.IsFinite(this.X) || !double.IsFinite(this.Y) || !double.IsFinite(this.FrameSize.Width) || !double.IsFinite(this.FrameSize.Height))
        {
            return;
        }
        double left = originX + this.X;
        double top = originY + this.Y;
        if (double.IsFinite(left) && double.IsFinite(top))
        {
            double rotation = (double.IsFinite(this.Rotation) ? this.Rotation : 0);
            double opacity = (double.IsFinite(this.Opacity) ? this.Opacity : 1);
            // Canvas state is saved only when something changes it, and the Restore below is
            // guarded by the same flag.
            bool needsState = rotation != 0 || opacity != 1 || this.BlendMode != null || this.FlipH || this.FlipV;
            if (needsState)
            {
                canvas.Save();
                // Rotation turns around the centre of the group's frame.
                double centerX = left + this.FrameSize.Width / 2;
                double centerY = top + this.FrameSize.Height / 2;
                LayoutObject.ApplyObjectTransform(canvas, rotation, centerX, centerY);
                if (opacity != 1)
                {
                    canvas.SetOpacity(opacity);
                }
                if (this.BlendMode != null)
                {
                    canvas.SetBlendMode(this.BlendMode);
                }
            }
            // The group's top-left corner becomes the origin for every child, and layer-suppressed
            // children are skipped.
            foreach (LayoutObject item in items)
            {
                if (!item.LayerSuppressed)
                {
                    item.Draw(canvas, left, top);
                }
            }
            if (needsState)
            {
                canvas.Restore();
            }
        }
    }

    /// <summary>
    /// Verknüpfungen der Gruppe (base) und aller Kinder — mit dem Ursprung an
    /// der Gruppenstelle; eine nicht passende Gruppe gibt nichts aus.
    /// </summary>
    public override void EmitLinks(IZeichenflaeche canvas, ISprungziele ziele, int pageIndex, double originX, double originY, DrawCollectors collectors = null)
    {
        if (!this.fits)
        {
            return;
        }
        // The group's own links use the caller's origin, while the children use the group's
        // position.
        base.EmitLinks(canvas, ziele, pageIndex, originX, originY, collectors);
        double left = originX + this.X;
        double top = originY + this.Y;
        if (double.IsFinite(left) && double.IsFinite(top))
        {
            foreach (LayoutObject item in items)
            {
                item.EmitLinks(canvas, ziele, pageIndex, left, top, collectors);
            }
        }
    }
}
