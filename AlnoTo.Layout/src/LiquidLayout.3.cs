/*
 * Re-lays out a page for a new page size under one of four rules and builds a new page from cloned
 * objects and moved guides, leaving the source page alone. For the guide-based rule, Apply first
 * gathers the sorted liquid guide positions ("seams") for each orientation, and objects and guides
 * share those seams so that growth is spread across them. ApplyToDocument runs Apply for each
 * non-spread page, puts a freshly inserted page of the target size in its place, copies page
 * settings and master references, and moves the original objects onto it. Only position and frame
 * are taken from the recomputed copies. Annotations, redaction marks and signature fields are
 * carried over unconverted and reported.
 */
using System.Globalization;

namespace AlnoTo.Layout;

/// <summary>
/// Berechnet das Layout einer Seite neu, wenn diese auf eine anders grosse Seite umgestellt
/// wird. Es gilt eine der vier Regeln <c>Skalieren</c>, <c>Zentrieren</c>, <c>Objektbasiert</c>
/// oder <c>Hilfslinienbasiert</c>.
/// </summary>
public static class LiquidLayout
{
    /// <summary>
    /// Stellt <paramref name="page"/> nach <paramref name="rule"/> auf
    /// <paramref name="targetSize"/> um und gibt die neu aufgebaute Seite zurueck. Objekte und
    /// Hilfslinien werden dabei umgerechnet; die Quellseite bleibt unveraendert.
    /// </summary>
    public static LayoutPage Apply(
        LayoutPage page,
        PageSize targetSize,
        LiquidLayoutRule rule,
        IReadOnlyDictionary<string, LiquidPinEdges>? objectPins = null)
    {
        ArgumentNullException.ThrowIfNull(page);

        double oldWidth = page.Size.WidthPoints;
        double oldHeight = page.Size.HeightPoints;
        // The old extents are divisors in the Scale rule, so a zero side would give infinite or
        // NaN positions; the guard applies to every rule. The target size is not checked.
        if (oldWidth <= 0 || oldHeight <= 0)
        {
            throw new ArgumentException(
                "Die Quellseite muss eine positive Breite und Hoehe haben — sonst liesse sich "
                + "kein Skalierungsfaktor bilden.",
                nameof(page));
        }

        // Checked up front because the guide loop's fallback arm would otherwise recenter guides
        // silently when an undefined rule meets a page without objects.
        if (!Enum.IsDefined(rule))
        {
            throw new ArgumentOutOfRangeException(nameof(rule), rule, "Unbekannte Liquid-Layout-Regel.");
        }

        double newWidth = targetSize.WidthPoints;
        double newHeight = targetSize.HeightPoints;

        // Die Liquid-Hilfslinien werden vor der Umrechnung aufgenommen.
        double[] vSeams = SeamsOf(page, GuideOrientation.Vertical);
        // Seams are read from the source page before anything moves. Vertical seams drive the X
        // axis and horizontal seams drive the Y axis.
        double[] hSeams = SeamsOf(page, GuideOrientation.Horizontal);

        var result = new LayoutPage(targetSize);

        foreach (var source in page.Objects)
        {
            // Each rule reads geometry from source and writes only to the clone, so the source
            // page keeps its values.
            var layoutObject = source.Clone();

            switch (rule)
            {
                case LiquidLayoutRule.Scale:
                    ApplyScale(layoutObject, source, oldWidth, oldHeight, newWidth, newHeight);
                    break;
                case LiquidLayoutRule.Recenter:
                    ApplyRecenter(layoutObject, source, oldWidth, oldHeight, newWidth, newHeight);
                    break;
                case LiquidLayoutRule.ObjectBased:
                    LiquidPinEdges pins = ResolvePins(source, objectPins);
                    ApplyObjectBased(layoutObject, source, pins, oldWidth, oldHeight, newWidth, newHeight);
                    break;
                // Example with width 600 to 800 and seams at 200 and 400, giving 100 per seam: a
                // frame at 250 with width 100 moves to 350 with width 100, while a frame spanning
                // 150 to 450 stays at 150 and widens to 500.
                case LiquidLayoutRule.GuideBased:
                    (double x, double width) = SeamAxis(source.X, source.FrameSize.Width, vSeams, newWidth - oldWidth);
                    (double y, double height) = SeamAxis(source.Y, source.FrameSize.Height, hSeams, newHeight - oldHeight);
                    layoutObject.X = x;
                    layoutObject.Y = y;
                    layoutObject.FrameSize = new Size(width, height);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(rule), rule, "Unbekannte Liquid-Layout-Regel.");
            }

            result.Add(layoutObject);
        }

        foreach (var guide in page.Guides)
        {
            bool vertical = guide.Orientation == GuideOrientation.Vertical;
            double oldExtent = vertical ? oldWidth : oldHeight;
            double newExtent = vertical ? newWidth : newHeight;

            // Scale moves guides proportionally, GuideBased uses the seam shares, and Recenter and
            // ObjectBased both shift by half the size difference. A vertical guide at 100 on 600
            // to 800 lands at 133.3 or 200.
            double position = rule switch
            {
                LiquidLayoutRule.Scale => guide.Position * (newExtent / oldExtent),
                LiquidLayoutRule.GuideBased
                    => guide.Position + GuideShift(guide, vertical ? vSeams : hSeams, newExtent - oldExtent),
                _ => guide.Position + ((newExtent - oldExtent) / 2.0),
            };

            result.AddGuide(guide with {Position = position});
        }

        return result;
    }

    /// <summary>
    /// Stellt jede Seite eines Dokuments auf <paramref name="targetSize"/> um. Doppelseiten
    /// (<see cref="LayoutPage.IsSpread"/>) bleiben unveraendert. Die Rueckgabe enthaelt je
    /// uebersprungener Seite und je Seite mit mitgenommenen Anmerkungen eine Meldung.
    /// </summary>
    public static IReadOnlyList<string> ApplyToDocument(
        LayoutDocument document,
        PageSize targetSize,
        LiquidLayoutRule rule,
        IReadOnlyDictionary<string, LiquidPinEdges>? objectPins = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        var report = new List<string>();

        for (int index = 0; index < document.Pages.Count; index++)
        {
            LayoutPage source = document.Pages[index];
            // The page number is 1-based and formatted culture-independently for the report.
            string title = "Seite " + (index + 1).ToString(CultureInfo.InvariantCulture);

            if (source.IsSpread)
            {
                report.Add(title + " ist eine Doppelseite und bleibt unveraendert.");
                continue;
            }

            // Apply runs on the untouched source before the page is replaced.
            LayoutPage rechanged = Apply(source, targetSize, rule, objectPins);

            // Inserting at index pushes the source to index + 1, which is then removed, so the
            // page count stays the same and the loop index stays valid.
            LayoutPage inserted = document.InsertPage(index, targetSize);
            document.RemovePage(index + 1);

            inserted.Rotation = source.Rotation;
            inserted.Bleed = source.Bleed;
            inserted.Pasteboard = source.Pasteboard;
            inserted.MasterPageName = source.MasterPageName;
            foreach (string itemName in source.HiddenMasterItems)
            {
                inserted.HideMasterItem(itemName);
            }

            foreach (string itemName in source.MasterOverrides.OverriddenItems)
            {
                // Override values are looked up by each name listed in
                // MasterOverrides.OverriddenItems.
                inserted.OverrideMasterItem(itemName, source.MasterItemOverrides[itemName]);
            }

            // Objects are paired by index, which works because Apply adds exactly one clone per
            // source object in the same order.
            for (int objectIndex = 0; objectIndex < source.Objects.Count; objectIndex++)
            {
                LayoutObject layoutObject = source.Objects[objectIndex];
                LayoutObject recreated = rechanged.Objects[objectIndex];

                // Nur Lage und Rahmen uebernehmen.
                layoutObject.X = recreated.X;
                layoutObject.Y = recreated.Y;
                layoutObject.FrameSize = recreated.FrameSize;
                // The original object instance moves to the new page, so all its properties other
                // than position and frame are kept.
                inserted.Add(layoutObject);
            }

            foreach (LayoutGuide guide in rechanged.Guides)
            {
                inserted.AddGuide(guide);
            }

            // Anmerkungen, Markierungen und Signaturfelder werden *nicht* umgerechnet.
            int kept = source.Annotations.Count + source.RedactionMarks.Count + source.SignatureFields.Count;
            // The count is taken before copying and drives the report entry below.
            foreach (LayoutAnnotation annotation in source.Annotations)
            {
                inserted.Annotations.Add(annotation);
            }

            foreach (LayoutRedactionMark mark in source.RedactionMarks)
            {
                inserted.RedactionMarks.Add(mark);
            }

            foreach (LayoutSignatureField field in source.SignatureFields)
            {
                inserted.SignatureFields.Add(field);
            }

            if (kept > 0)
            {
                report.Add(
                    title + ": " + kept.ToString(CultureInfo.InvariantCulture)
                    + " Anmerkung(en)/Markierung(en)/Signaturfeld(er) wurden mitgenommen, aber nicht umgerechnet.");
            }
        }

        return report;
    }

    // Positionen der Liquid-Hilfslinien einer Ausrichtung, aufsteigend sortiert.
    private static double[] SeamsOf(LayoutPage page, GuideOrientation orientation)
    {
        var seams = new List<double>();
        foreach (LayoutGuide guide in page.Guides)
        {
            if (guide.IsLiquid && guide.Orientation == orientation)
            {
                seams.Add(guide.Position);
            }
        }

        // Sorting is ascending. Duplicate liquid guides at the same position each count as a
        // separate seam.
        seams.Sort();
        return seams.ToArray();
    }

    // Anzahl der Nahtstellen vor <paramref name="at"/> (inklusiv oder strikt).
    private static int SeamsBefore(double[] seams, double at, bool inclusive)
    {
        int count = 0;
        foreach (double seam in seams)
        {
            // Inclusive counts a seam lying exactly on the edge, while strict leaves it out.
            if (inclusive ? seam <= at : seam < at)
            {
                count++;
            }
        }

        return count;
    }

    // Neue Lage und Ausdehnung eines Streifens ab <paramref name="position"/> mit der Laenge
    // <paramref name="size"/>, wenn die Achse um <paramref name="delta"/> waechst.
    private static (double Position, double Size) SeamAxis(
        double position, double size, double[] seams, double delta)
    {
        if (seams.Length == 0)
        {
            // Without seams the strip is centered by half the growth and its size is unchanged.
            return (position + (delta / 2), size);
        }

        // Der Zuwachs verteilt sich gleichmaessig auf die Liquid-Hilfslinien.
        double per = delta / seams.Length;

        // Low and high are normalized so that a negative size is handled as the same strip.
        double low = Math.Min(position, position + size);
        double high = Math.Max(position, position + size);

        // A seam exactly at the low edge moves the strip, but one exactly at the high edge does
        // not stretch it. A frame from 200 to 300 with a seam at 200 therefore shifts by one share
        // and keeps its width. A zero size collapses both edges onto newLow.
        double newLow = low + (per * SeamsBefore(seams, low, true));
        double newHigh = size == 0
            ? newLow
            : high + (per * SeamsBefore(seams, high, false));

        // Die obere Kante liegt nie vor der unteren.
        if (newHigh < newLow)
        {
            // When the page shrinks, the share is negative, and a strip crossing seams can invert.
            // For example, width 50 across two seams with a share of -100 would give -150, so it
            // is clamped to 0.
            newHigh = newLow;
        }

        // A negative source size keeps its sign, with the position at the new high edge.
        return size >= 0
            ? (Position: newLow, Size: newHigh - newLow)
            : (Position: newHigh, Size: newLow - newHigh);
    }

    // Verschiebung einer einzelnen Hilfslinie; eine Liquid-Hilfslinie erhaelt zusaetzlich den
    // halben Anteil ihrer eigenen Naht.
    private static double GuideShift(LayoutGuide guide, double[] seams, double delta)
    {
        if (seams.Length == 0)
        {
            return delta / 2;
        }

        double per = delta / seams.Length;
        // The strict count keeps a liquid guide from counting itself; it then gets half its own
        // seam's share. With a share of 100 and one seam before it, a liquid guide moves 150 and a
        // plain guide moves 100.
        int before = SeamsBefore(seams, guide.Position, false);
        return guide.IsLiquid ? per * before + per / 2 : per * before;
    }

    private static LiquidPinEdges ResolvePins(
        LayoutObject source, IReadOnlyDictionary<string, LiquidPinEdges>? objectPins)
    {
        if (objectPins is null)
        {
            return LiquidPinEdges.None;
        }

        // Pins are keyed by FrameName. A null or empty name, a missing entry or a null map all
        // mean no pins.
        string? key = source.FrameName;
        return key is { Length: > 0 } && objectPins.TryGetValue(key, out var pins)
            ? pins
            : LiquidPinEdges.None;
    }

    private static void ApplyScale(
        LayoutObject clone, LayoutObject source,
        double oldWidth, double oldHeight, double newWidth, double newHeight)
    {
        // The factors are independent per axis, so scaling is non-uniform when the aspect ratio
        // changes.
        double horizontal = newWidth / oldWidth;
        double vertical = newHeight / oldHeight;

        clone.X = source.X * horizontal;
        clone.Y = source.Y * vertical;
        clone.FrameSize = new Size(source.FrameSize.Width * horizontal, source.FrameSize.Height * vertical);
    }

    private static void ApplyRecenter(
        LayoutObject clone, LayoutObject source,
        double oldWidth, double oldHeight, double newWidth, double newHeight)
    {
        // Recenter only shifts; the clone keeps its frame size.
        clone.X = source.X + ((newWidth - oldWidth) / 2);
        clone.Y = source.Y + ((newHeight - oldHeight) / 2);
    }

    // Ein angehefteter Rand behaelt seinen Abstand; sind beide Raender angeheftet, waechst der
    // Rahmen mit. Ohne Anheften wird um die halbe Seitendifferenz verschoben.
    private static void ApplyObjectBased(
        LayoutObject clone,
        LayoutObject source,
        LiquidPinEdges pins,
        double oldWidth, double oldHeight,
        double newWidth, double newHeight)
    {
        (double x, double width) = ApplyAxis(
            source.X, source.FrameSize.Width, oldWidth, newWidth,
            pinLow: (pins & LiquidPinEdges.Left) != 0, pinHigh: (pins & LiquidPinEdges.Right) != 0);

        (double y, double height) = ApplyAxis(
            source.Y, source.FrameSize.Height, oldHeight, newHeight,
            pinLow: (pins & LiquidPinEdges.Bottom) != 0, pinHigh: (pins & LiquidPinEdges.Top) != 0);

        // Bottom is passed as the low Y end and Top as the high end, so Y increases upward.
        clone.X = x;
        clone.Y = y;
        clone.FrameSize = new Size(width, height);
    }

    private static (double Position, double Size) ApplyAxis(
        double position, double size, double oldExtent, double newExtent, bool pinLow, bool pinHigh)
    {
        double low = position;
        // This is the distance from the frame's far edge to the page's far edge, which a high pin
        // preserves.
        double trailingDistance = oldExtent - (position + size);

        if (pinLow && pinHigh)
        {
            // Example with position 50, size 100 and width 600 to 800: the trailing distance is
            // 450, so the frame stays at 50 and widens to 300.
            return (low, newExtent - low - trailingDistance);
        }

        if (pinLow)
        {
            return (low, size);
        }

        if (pinHigh)
        {
            // With the same numbers the frame moves to 250 and keeps size 100.
            return (newExtent - trailingDistance - size, size);
        }

        // Without pins the same frame moves to 150.
        return (position + ((newExtent - oldExtent) / 2), size);
    }
}
