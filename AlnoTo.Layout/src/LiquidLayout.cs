using System;
using System.Collections.Generic;
using System.Globalization;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>
/// Re-adapts a page's laid-out objects to a different target size; the parent
/// transform, evolved into:
/// <list type="bullet">
/// <item><description><see cref="LiquidLayoutRule.Scale"/> — per-axis scale (stretches).</description></item>
/// <item><description><see cref="LiquidLayoutRule.Recenter"/> — sizes kept, centered on the target.</description></item>
/// <item><description><see cref="LiquidLayoutRule.GuideBased"/> — liquid-elastic: guides are
/// pins that keep their ordinal cell after a resize, not a fixed waterfall position.</description></item>
/// <item><description><see cref="LiquidLayoutRule.ObjectBased"/> — per-object pin edges anchor
/// individual objects instead.</description></item>
/// </list>
/// Pure function, no save. Guides are re-laid with the same rule.
/// </summary>
public static class LiquidLayout
{
    /// <summary>
    /// Returns a new <see cref="LayoutPage"/> of <paramref name="targetSize"/> with every
    /// object of <paramref name="page"/> re-laid per <paramref name="rule"/>.
    /// </summary>
    /// <param name="page">Source; never mutated.</param>
    /// <param name="targetSize">The re-laid page's size.</param>
    /// <param name="rule">The re-layout rule.</param>
    /// <param name="objectPins">Per-frame pin edges for
    /// <see cref="LiquidLayoutRule.ObjectBased"/>, keyed by
    /// <see cref="LayoutObject.FrameName"/>; typically
    /// <see cref="LayoutDocument.FramePins"/>. Frames without an entry (or without a
    /// name) behave as <see cref="LiquidPinEdges.None"/>.</param>
    /// <returns>The new page; never disposes objects (images are shared).</returns>
    /// <exception cref="ArgumentNullException"><paramref name="page"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="page"/>'s size is not positive.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="rule"/> is not defined.</exception>
    public static LayoutPage Apply(LayoutPage page, PageSize targetSize, LiquidLayoutRule rule,
        IReadOnlyDictionary<string, LiquidPinEdges>? objectPins = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        // Both source dimensions must be positive, because Scale divides by them and guide scaling
        // divides by the old length.
        double W = page.Size.WidthPoints, H = page.Size.HeightPoints;
        if (W <= 0 || H <= 0)
        {
            throw new ArgumentException("Source page size must be positive.", nameof(page));
        }

        if (!Enum.IsDefined(rule))
        {
            throw new ArgumentOutOfRangeException(nameof(rule), rule, "Unknown liquid layout rule.");
        }

        double W2 = targetSize.WidthPoints, H2 = targetSize.HeightPoints;
        // Seams come only from the source's liquid guides and are shared by every object and guide
        // on the page.
        double[] seamsV = Seams(page, GuideOrientation.Vertical);
        double[] seamsH = Seams(page, GuideOrientation.Horizontal);

        LayoutPage result = new(targetSize);
        foreach (LayoutObject source in page.Objects)
        {
            // The clone keeps the source frame size unless a rule reassigns it.
            LayoutObject clone = source.Clone();
            // WHY: Scale = per-axis 拡縮 (ストレッチ可)。Recenter = サイズを保って中央配置。
            //   GuideBased = ガイドをギャップ列の pin として使うリキッドアルゴリズム (下記)。
            switch (rule)
            {
                case LiquidLayoutRule.Scale:
                    ApplyScale(clone, source, W, H, W2, H2);
                    break;
                case LiquidLayoutRule.Recenter:
                    ApplyCenter(clone, source, W, H, W2, H2);
                    break;
                case LiquidLayoutRule.ObjectBased:
                {
                    // WHY: "ガイド方式を補うオブジェクト方式 (フレーム右端固定)"。
                    //   ピンエッジ (Left/Right/Bottom/Top) がフレームを元の側面距離へ貼り付ける。
                    //   ピン無しはページ中央のまま (= Recenter)。
                    LiquidPinEdges pins = ResolvePins(source, objectPins);
                    ApplyObjectBased(clone, source, pins, W, H, W2, H2);
                    break;
                }
                case LiquidLayoutRule.GuideBased:
                {
                    // WHY: ガイドが列の切れ目 — 列にピンされたオブジェクトはリサイズ後もその
                    //   序数位置にとどまり、拡大/縮小する列セルの中を移動する。
                    (double x, double w) = Resolve(source.X, source.FrameSize.Width, seamsV, W2 - W);
                    (double y, double h) = Resolve(source.Y, source.FrameSize.Height, seamsH, H2 - H);
                    clone.X = x;
                    clone.Y = y;
                    clone.FrameSize = new Size(w, h);
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException(nameof(rule), rule, "Unknown liquid layout rule.");
            }

            result.Add(clone);
        }

        // WHY: GuideBased — guides are pins: they move with the workspace so a guide
        //   that separated a group of objects stays between that group after the resize.
        foreach (LayoutGuide source in page.Guides)
        {
            bool vertical = source.Orientation == GuideOrientation.Vertical;
            double oldLength = vertical ? W : H;
            double newLength = vertical ? W2 : H2;
            // Scale keeps the guide's proportion and GuideBased shifts it by its seam cell.
            // Recenter and ObjectBased both shift it by half the size change.
            double position = rule switch
            {
                LiquidLayoutRule.Scale => source.Position * (newLength / oldLength),
                LiquidLayoutRule.GuideBased => source.Position + GuideShift(source, vertical ? seamsV : seamsH, newLength - oldLength),
                _ => source.Position + (newLength - oldLength) / 2d,
            };

            result.AddGuide(source with { Position = position });
        }

        return result;
    }

    /// <summary>
    /// Re-lays an entire <see cref="LayoutDocument"/> — every page of it — to
    /// <paramref name="targetSize"/> with <paramref name="rule"/>, in place.
    /// A non-spread page is replaced by a page of the target size that takes the
    /// old page's rotation, bleed, pasteboard, master page, hidden and overridden
    /// master items, objects (re-laid via <see cref="Apply"/>), guides, annotations,
    /// redaction marks and signature fields; a spread page is skipped
    /// and reported.
    /// </summary>
    /// <param name="document">The document to mutate; page identity not preserved.</param>
    /// <param name="targetSize">The re-laid pages' size.</param>
    /// <param name="rule">The re-layout rule.</param>
    /// <param name="objectPins">Per-frame pin edges for
    /// <see cref="LiquidLayoutRule.ObjectBased"/>;
    /// typically <see cref="LayoutDocument.FramePins"/>.</param>
    /// <returns>Report lines (spread pages skipped; pages carrying PDF-only annotations).</returns>
    public static IReadOnlyList<string> ApplyToDocument(
        LayoutDocument document, PageSize targetSize, LiquidLayoutRule rule,
        IReadOnlyDictionary<string, LiquidPinEdges>? objectPins = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        const string _pagePrefix = "ページ ";
        List<string> skipped = [];
        // Count stays constant because each new page is inserted and the old one removed, so each
        // original page is visited once.
        for (int index = 0; index < document.Pages.Count; index++)
        {
            LayoutPage source = document.Pages[index];
            string label = _pagePrefix + (index + 1).ToString(CultureInfo.InvariantCulture);
            // WHY: 見開きページは再レイアウトしない。報告行へ計上する。
            if (source.IsSpread)
            {
                skipped.Add(label + " は見開きのため、このレイアウトでは再レイアウトしませんでした。(見開きページは再レイアウトしない (#42)。)");
                continue;
            }
            LayoutPage laid = Apply(source, targetSize, rule, objectPins);
            // Inserting at index pushes the source to index + 1, which the removal then targets.
            LayoutPage dest = document.InsertPage(index, targetSize);
            document.RemovePage(index + 1);

            dest.Rotation = source.Rotation;
            dest.Bleed = source.Bleed;
            dest.Pasteboard = source.Pasteboard;
            dest.MasterPageName = source.MasterPageName;
            foreach (string hidden in source.HiddenMasterItems)
            {
                dest.HideMasterItem(hidden);
            }

            foreach (string override_ in source.MasterOverrides.OverriddenItems)
            {
                dest.OverrideMasterItem(override_, source.MasterItemOverrides[override_]);
            }

            // Apply adds one clone per object in order, so the lists match by index. The original
            // objects move to dest and take only the new position and size.
            for (int i = 0; i < source.Objects.Count; i++)
            {
                LayoutObject kept = source.Objects[i];
                LayoutObject moved = laid.Objects[i];
                kept.X = moved.X;
                kept.Y = moved.Y;
                kept.FrameSize = moved.FrameSize;
                dest.Add(kept);
            }

            // WHY: 再レイアウト済みのガイドと、注釈・墨消し・署名フィールドを移動先 dest へ引き継ぐ。
            foreach (LayoutGuide guide in laid.Guides)
            {
                dest.AddGuide(guide);
            }

            // This is counted from the source before copying, so a page is reported once with its
            // total of annotations, redaction marks and signature fields.
            int annotationCount = source.Annotations.Count + source.RedactionMarks.Count + source.SignatureFields.Count;
            foreach (LayoutAnnotation annotation in source.Annotations)
            {
                dest.Annotations.Add(annotation);
            }

            foreach (LayoutRedactionMark redaction in source.RedactionMarks)
            {
                dest.RedactionMarks.Add(redaction);
            }

            foreach (LayoutSignatureField signature in source.SignatureFields)
            {
                dest.SignatureFields.Add(signature);
            }

            if (annotationCount > 0)
            {
                skipped.Add(label + " に PDF 専用の注釈が " + annotationCount.ToString(CultureInfo.InvariantCulture) + " 個あるため、引き継がれません。(PDF 専用の注釈は再レイアウト文書境界を越えない (#48/#49)。)");
            }
        }

        return skipped;
    }

    private static double[] Seams(LayoutPage page, GuideOrientation orientation)
    {
        List<double> seams = [];
        foreach (LayoutGuide guide in page.Guides)
        {
            if (guide.IsLiquid && guide.Orientation == orientation)
            {
                seams.Add(guide.Position);
            }
        }

        seams.Sort();
        return [.. seams];
    }

    // Guides whose position falls in a cell before the element's gap: `<=` on the low
    // end is the cell-boundary convention, `<` on the high end keeps a guide on the
    // right/top edge seam out of the last gap.
    private static int SeamsBefore(double[] seams, double position, bool inclusive)
    {
        int count = 0;
        foreach (double s in seams)
        {
            if (inclusive ? s <= position : s < position)
            {
                count++;
            }
        }

        return count;
    }

    private static (double Position, double Length) Resolve(double position, double length, double[] seams, double delta)
    {
        if (seams.Length == 0)
        {
            // Without liquid seams the element moves by half the change and keeps its length, as
            // with Recenter.
            return (position + (delta / 2d), length);
        }

        // The size change is split evenly among the seams, and each seam before an edge shifts it
        // one cell. With delta 90 and seams at 100 and 300 (cell 45), X 150 width 100 moves to
        // 195. X 250 width 100 straddles 300 and becomes X 295 width 145.
        double cell = delta / seams.Length;
        // A negative length is normalised to low and high edges here, and its sign is restored on
        // return.
        double lo = Math.Min(position, position + length);
        double hi = Math.Max(position, position + length);
        double newLo = lo + (cell * SeamsBefore(seams, lo, inclusive: true));
        // A zero length stays zero. Otherwise a point lying on a seam would count it at its low
        // end but not at its high end.
        double newHi = length == 0 ? newLo : hi + (cell * SeamsBefore(seams, hi, inclusive: false));
        // When shrinking, the high edge can pass the low one (length 10 across a seam with cell
        // -45 ends at -35), so the length is clamped to zero.
        if (newHi < newLo)
        {
            newHi = newLo;
        }

        return length >= 0 ? (newLo, newHi - newLo) : (newHi, newLo - newHi);
    }

    private static double GuideShift(LayoutGuide guide, double[] seams, double delta)
    {
        if (seams.Length == 0)
        {
            return delta / 2d;
        }

        double cell = delta / seams.Length;
        // This is exclusive, so a liquid guide does not count its own seam.
        int before = SeamsBefore(seams, guide.Position, inclusive: false);
        // A liquid guide gets an extra half cell and lands mid-gap. With cell 45 the seam at 100
        // moves to 122.5, between objects ending there (shift 0) and objects starting there (shift
        // 45).
        return guide.IsLiquid ? (cell * before) + (cell / 2d) : cell * before;
    }

    private static LiquidPinEdges ResolvePins(
        LayoutObject source, IReadOnlyDictionary<string, LiquidPinEdges>? objectPins)
        // WHY: 名前付きオブジェクトのピンエッジを解決する。無名フレームはキーを
        //   持ち得ないため None (= センタリング)。
        => source.FrameName is { Length: > 0 } name && objectPins is not null
           && objectPins.TryGetValue(name, out LiquidPinEdges pins)
           ? pins
           : LiquidPinEdges.None;

    private static void ApplyScale(LayoutObject clone, LayoutObject source, double w, double h, double w2, double h2)
    {
        // WHY: per-axis scale of position and frame size.
        double sx = w2 / w, sy = h2 / h;
        // A page 600 wide re-laid to 900 gives sx 1.5, so X 100 width 200 becomes X 150 width 300.
        clone.X = source.X * sx;
        clone.Y = source.Y * sy;
        clone.FrameSize = new Size(source.FrameSize.Width * sx, source.FrameSize.Height * sy);
    }

    private static void ApplyCenter(LayoutObject clone, LayoutObject source, double w, double h, double w2, double h2)
    {
        // WHY: centered on the target, sizes kept; applied per object (pages have no single frame).
        clone.X = source.X + ((w2 - w) / 2d);
        clone.Y = source.Y + ((h2 - h) / 2d);
    }

    private static void ApplyObjectBased(
        LayoutObject clone, LayoutObject source, LiquidPinEdges pins, double w, double h, double w2, double h2)
    {
        // WHY: ピンエッジが対応する側面距離を元の値に保つ。両エッジ = 幅が変わり、
        //   単一エッジ = サイズを保って移動、どちらでもない = ページ中央。
        (double x, double width) = ResolveAxis(source.X, source.FrameSize.Width, w, w2,
            pins.HasFlag(LiquidPinEdges.Left), pins.HasFlag(LiquidPinEdges.Right));
        (double y, double height) = ResolveAxis(source.Y, source.FrameSize.Height, h, h2,
            pins.HasFlag(LiquidPinEdges.Bottom), pins.HasFlag(LiquidPinEdges.Top));
        clone.X = x;
        clone.Y = y;
        clone.FrameSize = new Size(width, height);
    }

    private static (double Position, double Length) ResolveAxis(
        double position, double length, double oldSize, double newSize, bool pinStart, bool pinEnd)
    {
        // dStart and dEnd are the gaps to the page's start and end edges on this axis.
        double dStart = position;
        double dEnd = oldSize - (position + length);
        if (pinStart && pinEnd)
        {
            // With both edges pinned, the length absorbs the size change: old 600, new 800, X 50
            // length 100 keeps both gaps and gets length 300.
            return (dStart, newSize - dStart - dEnd);
        }

        if (pinStart)
        {
            return (dStart, length);
        }

        if (pinEnd)
        {
            // With only the end pinned, the same example gives X 250 with length 100.
            return (newSize - dEnd - length, length);
        }

        return (position + ((newSize - oldSize) / 2d), length);
    }
}
