using AlnoTo.Layout;
using AlnoTo.Grafik;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// A single flex container (HTML <c>display:flex</c>): lays its children out in a
/// row or column with grow/shrink distribution, justification, cross-axis
/// alignment, gap and optional wrapping. Participates in
/// <see cref="FlowLayout"/> like any other layout object.
/// </summary>
public sealed class FlexFrame : LayoutObject
{
   /// <summary>
   /// Stands in for an unbounded height when measuring children, and caps any measured height.
   /// Keeps the measure pass finite.
   /// </summary>
   private const double MaxExtent = 1_000_000d;

   private FlexDirection direction;
   private FlexJustify justify;
   private FlexAlign alignItems;
   private double gap;
   private bool wrap;

   /// <summary>
   /// items, metrics, orders and alignOverrides are parallel lists. Index i in each describes the
   /// same child, so every change must touch all four in the same order.
   /// </summary>
   private readonly List<LayoutObject> items = new List<LayoutObject>();
   private readonly List<(double Grow, double Shrink, double Basis)> metrics =
      new List<(double Grow, double Shrink, double Basis)>();
   private readonly List<int> orders = new List<int>();
   private readonly List<FlexAlign?> alignOverrides = new List<FlexAlign?>();
   // The extent set from outside, kept apart from the extent this frame writes
   // into FrameSize at the end of a layout pass.
   private Size declaredFrameSize;
   private Size? writtenFrameSize;
   // Whether the last Layout call produced a fitting result. A frame that
   // doesn't fit draws nothing.
   private bool lastLayoutFit = true;
   // (child, x, y, used width, used height) relative to this frame, top-down,
   // computed by the last Layout pass.
   private readonly List<(LayoutObject Child, double X, double Y,
      double UsedWidth, double UsedHeight)> drawPlan =
      new List<(LayoutObject, double, double, double, double)>();

   public FlexFrame()
   {
      Sizing = SizingMode.AutoSize;
   }

   /// <summary>The flex items in DOM order.</summary>
   public IReadOnlyList<LayoutObject> Items => items;

   public override IEnumerable<LayoutObject> Children => items;

   public FlexDirection Direction { get => direction; set => direction = value; }
   public FlexJustify Justify { get => justify; set => justify = value; }
   public FlexAlign AlignItems { get => alignItems; set => alignItems = value; }

   /// <summary>
   /// Gap between items on the main axis and between wrapped lines.
   /// </summary>
   public double Gap { get => gap; set => gap = value; }

   public bool Wrap { get => wrap; set => wrap = value; }

   /// <summary>
   /// Add a child with its grow and shrink factors, basis (negative for the
   /// intrinsic size), order and optional alignment override.
   /// </summary>
   public FlexFrame Add(LayoutObject child, double grow = 0d, double shrink = 1d,
      double basis = -1d, int order = 0, FlexAlign? align = null)
   {
      ArgumentNullException.ThrowIfNull(child);
      if (child == this)
         throw new ArgumentException(errMsg.FlXf, nameof(child));
      if (items.Contains(child))
         throw new ArgumentException(errMsg.FlXg, nameof(child));
      items.Add(child);
      // Negative grow or shrink factors are clamped to zero. A negative basis is kept, because it
      // selects the intrinsic size.
      metrics.Add((Math.Max(0d, grow), Math.Max(0d, shrink), basis));
      orders.Add(order);
      alignOverrides.Add(align);
      return this;
   }

   private FlexAlign EffectiveAlign(int i) =>
      alignOverrides[i] ?? AlignItems;

   /// <summary>Stable sort by the items' order values (CSS <c>order</c>);
   /// a trivial all-zero list is left untouched.</summary>
   private void ApplyOrder()
   {
      bool any = false;
      foreach (int o in orders)
         if (o != 0)
         {
            any = true;
            break;
         }
      if (!any) return;
      // OrderBy is stable, so children with equal order keep their insertion order. The reorder is
      // permanent, and because orders move with their items, repeating it yields the same
      // sequence.
      int[] perm = Enumerable.Range(0, items.Count)
         .OrderBy(i => orders[i]).ToArray();
      List<LayoutObject> newItems = perm.Select(i => items[i]).ToList();
      List<(double Grow, double Shrink, double Basis)> newMetrics =
         perm.Select(i => metrics[i]).ToList();
      List<int> newOrders = perm.Select(i => orders[i]).ToList();
      List<FlexAlign?> newAligns = perm.Select(i => alignOverrides[i]).ToList();
      items.Clear();
      items.AddRange(newItems);
      metrics.Clear();
      metrics.AddRange(newMetrics);
      orders.Clear();
      orders.AddRange(newOrders);
      alignOverrides.Clear();
      alignOverrides.AddRange(newAligns);
   }

   public override LayoutObject Clone()
   {
      FlexFrame copy = new FlexFrame
      {
         Direction = Direction,
         Justify = Justify,
         AlignItems = AlignItems,
         Gap = Gap,
         Wrap = Wrap,
         lastLayoutFit = lastLayoutFit,
         declaredFrameSize = declaredFrameSize,
         writtenFrameSize = writtenFrameSize,
      };
      for (int i = 0; i < items.Count; i++)
         copy.Add(items[i].Clone(), metrics[i].Grow, metrics[i].Shrink,
            metrics[i].Basis, orders[i], alignOverrides[i]);
      CopyBaseTo(copy);
      return copy;
   }

   public override LayoutResult Layout(Size available)
   {
      // The guard is disposed when this method returns, including when LayoutInner throws.
      using var _ = LayoutObject.EnterLayoutRecursion();
      return LayoutInner(available);
   }

   /// <summary>Compute the flex line layout; below is the CSS flex algorithm
   /// minus baseline alignment.</summary>
   private LayoutResult LayoutInner(Size available)
   {
      ApplyOrder();
      bool row = Direction == FlexDirection.Row;
      // A non-finite available width counts as zero main space.
      double main = double.IsFinite(available.Width)
         ? Math.Max(0d, available.Width) : 0d;
      // A positive declared extent is used as is; otherwise the main extent
      // comes from the available width (row) or the content (column), and the
      // cross extent from the tallest/widest child.
      if (!(writtenFrameSize is Size written)
         || FrameSize.Width != written.Width || FrameSize.Height != written.Height)
         declaredFrameSize = FrameSize;
      bool declaredMain = row ? declaredFrameSize.Width > 0d : declaredFrameSize.Height > 0d;
      bool declaredCross = row ? declaredFrameSize.Height > 0d : declaredFrameSize.Width > 0d;

      int n = items.Count;
      // The width offered to children is the declared width if there is one, otherwise the
      // available width, for both directions.
      double definiteMain = declaredFrameSize.Width > 0d
         ? declaredFrameSize.Width : main;

      // Measure each child for the current width (needed for text reflow).
      double[] childMain = new double[n];
      double[] childCross = new double[n];
      for (int i = 0; i < n; i++)
      {
         (double childWidth, double childHeight) =
            MeasureChild(items[i], definiteMain);
         childMain[i] = row ? childWidth : childHeight;
         childCross[i] = row ? childHeight : childWidth;
      }

      // Gaps only go between items. Three items with gap 10 give 20.
      double totalGap = n > 1 ? Gap * (n - 1) : 0d;

      // Flex base sizes: declared basis or intrinsic main size.
      double[] basePreferred = new double[n];
      double sumBase = 0d;
      for (int i = 0; i < n; i++)
      {
         basePreferred[i] = metrics[i].Basis >= 0d
            ? metrics[i].Basis : childMain[i];
         sumBase += basePreferred[i];
      }

      // An undeclared column takes its height from the bases plus gaps, so its free space is zero
      // and nothing grows or shrinks.
      double mainExtent = row
         ? (declaredMain ? declaredFrameSize.Width : main)
         : (declaredMain ? declaredFrameSize.Height : sumBase + totalGap);

      // Wrapping: greedy line breaking by the items' base sizes, each wrapped
      // line then distributed, justified and cross-sized independently.
      if (Wrap && row && n > 0)
      {
         List<List<int>> wrapLines = WrapLines(basePreferred, mainExtent);
         if (wrapLines.Count > 1)
            return LayoutWrappedRows(available, wrapLines, childMain,
               childCross, basePreferred, mainExtent);
      }

      // Main sizes after grow/shrink distribution.
      double[] mainSizes = new double[n];
      double freeSpace = mainExtent - sumBase - totalGap;
      double growTotal = 0d;
      foreach ((double Grow, double _, double __) in metrics)
         growTotal += Grow;

      // Grow example: extent 300, bases 50 and 50, gap 10, grow 1 and 3. Free space is 190, so the
      // items become 97.5 and 192.5.
      if (freeSpace > FitTolerance && growTotal > 0d)
         for (int i = 0; i < n; i++)
            mainSizes[i] = basePreferred[i]
               + freeSpace * metrics[i].Grow / growTotal;
      else if (freeSpace < -0.001)
      {
         // Shrink is weighted by shrink times basis. Bases 100 and 200 in extent 240 with shrink 1
         // give 80 and 160. Sizes never go below zero.
         double shrinkWeight = 0d;
         for (int i = 0; i < n; i++)
            shrinkWeight += metrics[i].Shrink * basePreferred[i];
         if (shrinkWeight > 0d)
         {
            double deficit = -freeSpace;
            for (int i = 0; i < n; i++)
               mainSizes[i] = Math.Max(0d, basePreferred[i]
                  - deficit * metrics[i].Shrink * basePreferred[i]
                  / shrinkWeight);
         }
         else
            Array.Copy(basePreferred, mainSizes, n);
      }
      else
         Array.Copy(basePreferred, mainSizes, n);

      // Re-measure children whose main size changed from the measured one
      // (or that declared a basis): their cross size depends on it.
      double maxCross = 0d;
      for (int i = 0; i < n; i++)
      {
         // A declared basis always forces a re-measure, because the first measurement ignored it.
         bool remeasure = metrics[i].Basis >= 0d
            || Math.Abs(mainSizes[i] - childMain[i]) > FitTolerance;
         if (remeasure)
         {
            childCross[i] = RemeasureOnMainSize(items[i], row, mainSizes[i]);
         }
         maxCross = Math.Max(maxCross, childCross[i]);
      }

      double crossExtent = row
         ? (declaredCross ? declaredFrameSize.Height : maxCross)
         : (declaredCross ? declaredFrameSize.Width : maxCross);
      if (row)
      {
         FrameSize = new Size(mainExtent, crossExtent);
      }
      else
      {
         FrameSize = new Size(crossExtent, mainExtent);
      }
      writtenFrameSize = FrameSize;

      // Read back from FrameSize, so a declared cross extent wins over the tallest or widest
      // child.
      double lineCross = row ? FrameSize.Height : FrameSize.Width;

      // Stretch children fill the line's cross size.
      for (int i = 0; i < n; i++)
         if (EffectiveAlign(i) == FlexAlign.Stretch)
         {
            // Stretch replaces the measured cross size with the line's cross size, after that size
            // is known.
            childCross[i] = lineCross;
            StretchCrossSize(items[i], row, lineCross);
         }

      // Justification: space within the main extent (no wrapping lines).
      double usedMain = 0d;
      foreach (double size in mainSizes)
         usedMain += size;
      // Clamped at zero, so overflowing content gets no negative offsets from End or Center.
      double freeMain = Math.Max(0d, mainExtent - usedMain - totalGap);
      (double leadInset, double extraGap) =
         CalcJustifyOffset(Justify, freeMain, n, Gap);

      drawPlan.Clear();
      double cursor = leadInset;
      for (int i = 0; i < n; i++)
      {
         double align = CalcAlignOffset(EffectiveAlign(i), lineCross,
            childCross[i]);
         double px, py, pw, ph;
         if (row)
         {
            px = cursor;
            py = align;
            pw = mainSizes[i];
            ph = childCross[i];
         }
         else
         {
            px = align;
            py = cursor;
            pw = childCross[i];
            ph = mainSizes[i];
         }
         drawPlan.Add((items[i], px, py, pw, ph));
         // extraGap already contains Gap plus any space added by justification.
         cursor += mainSizes[i] + extraGap;
      }

      // A frame larger than the available rectangle reports the extent it
      // needs but no placement, and draws nothing; the caller decides.
      bool ok = FrameSize.Width <= available.Width + FitTolerance
         && FrameSize.Height <= available.Height + FitTolerance;
      // Draw and EmitLinks check this flag. A non-fitting frame leaves drawPlan without use.
      lastLayoutFit = ok;
      Size needed = new Size(FrameSize.Width, FrameSize.Height);
      if (!ok)
         return new LayoutResult(new Size(0d, 0d), needed, this);
      return new LayoutResult(needed, needed, null);
   }

   /// <summary>Greedy line breaking: a new line starts when adding the next
   /// item (plus gap) would exceed <paramref name="lineMain"/>; the first
   /// item of a line adds no gap.</summary>
   private List<List<int>> WrapLines(double[] preferred, double lineMain)
   {
      List<List<int>> lines = new List<List<int>>();
      List<int> line = new List<int>();
      double lineMainUsed = 0d;
      int n = items.Count;
      for (int i = 0; i < n; i++)
      {
         // Example: line length 100, gap 10, items of 40. The first line holds 40 + 50 = 90. The
         // third item would need 50 more and starts a new line.
         double add = preferred[i] + (line.Count > 0 ? Gap : 0d);
         // A line never starts empty, so an item wider than the line still gets a line of its own.
         if (line.Count > 0 && lineMainUsed + add > lineMain + FitTolerance)
         {
            lines.Add(line);
            line = new List<int>();
            lineMainUsed = 0d;
            add = preferred[i];
         }
         line.Add(i);
         lineMainUsed += add;
      }
      if (line.Count > 0)
         lines.Add(line);
      return lines;
   }

   /// <summary>Main sizes for one wrapped line: per-line grow/shrink over the
   /// line's own free space.</summary>
   private void DistributeLineMainSizes(List<int> line, double[] basePreferred,
      double lineExtent, double[] mainSizes)
   {
      double sumBase = 0d;
      double growTotal = 0d;
      foreach (int i in line)
      {
         sumBase += basePreferred[i];
         growTotal += metrics[i].Grow;
      }
      // Same grow and shrink rules as the single-line path, applied to this line's items and free
      // space only.
      double lineGap = line.Count > 1 ? Gap * (line.Count - 1) : 0d;
      double freeSpace = lineExtent - sumBase - lineGap;
      if (freeSpace > FitTolerance && growTotal > 0d)
         foreach (int i in line)
            mainSizes[i] = basePreferred[i]
               + freeSpace * metrics[i].Grow / growTotal;
      else if (freeSpace < -0.001)
      {
         double shrinkWeight = 0d;
         foreach (int i in line)
            shrinkWeight += metrics[i].Shrink * basePreferred[i];
         if (shrinkWeight > 0d)
         {
            double deficit = -freeSpace;
            foreach (int i in line)
               mainSizes[i] = Math.Max(0d, basePreferred[i]
                  - deficit * metrics[i].Shrink * basePreferred[i]
                  / shrinkWeight);
         }
         else
            foreach (int i in line)
               mainSizes[i] = basePreferred[i];
      }
      else
         foreach (int i in line)
            mainSizes[i] = basePreferred[i];
   }

   /// <summary>Distribute + justify + cross-size every wrapped line, then
   /// stack the lines on the cross axis. The frame's size is derived from the
   /// line width and the stacked line heights.</summary>
   private LayoutResult LayoutWrappedRows(Size available,
      List<List<int>> lines, double[] childMain, double[] childCross,
      double[] basePreferred, double lineWidth)
   {
      int n = items.Count;
      double[] mainSizes = new double[n];
      // Each line's cross size is its tallest child after re-measuring.
      double[] lineCrossSizes = new double[lines.Count];
      for (int li = 0; li < lines.Count; li++)
      {
         List<int> line = lines[li];
         DistributeLineMainSizes(line, basePreferred, lineWidth, mainSizes);
         double maxCross = 0d;
         foreach (int i in line)
         {
            // Same re-measure rule as the single-line path.
            if (metrics[i].Basis >= 0d
               || Math.Abs(mainSizes[i] - childMain[i]) > FitTolerance)
               childCross[i] = RemeasureOnMainSize(items[i], true,
                  mainSizes[i]);
            maxCross = Math.Max(maxCross, childCross[i]);
         }
         lineCrossSizes[li] = maxCross;
         foreach (int i in line)
            if (EffectiveAlign(i) == FlexAlign.Stretch)
            {
               childCross[i] = maxCross;
               StretchCrossSize(items[i], true, maxCross);
            }
      }
      double crossTotal = 0d;
      foreach (double c in lineCrossSizes)
         crossTotal += c;
      crossTotal += lines.Count > 1 ? Gap * (lines.Count - 1) : 0d;
      double frameWidth = lineWidth;
      double frameHeight = crossTotal;
      // The frame is as wide as the line extent even when every line is shorter. Its height is the
      // sum of the line heights plus gaps between lines.
      FrameSize = new Size(frameWidth, frameHeight);
      writtenFrameSize = FrameSize;
      drawPlan.Clear();
      double lineCursor = 0d;
      for (int li = 0; li < lines.Count; li++)
      {
         List<int> line = lines[li];
         double lineCross = lineCrossSizes[li];
         double usedMain = 0d;
         foreach (int i in line)
            usedMain += mainSizes[i];
         double lineGap = line.Count > 1 ? Gap * (line.Count - 1) : 0d;
         double freeMain = Math.Max(0d, lineWidth - usedMain - lineGap);
         (double leadInset, double extraGap) =
            CalcJustifyOffset(Justify, freeMain, line.Count, Gap);
         double cursor = leadInset;
         foreach (int i in line)
         {
            double align = CalcAlignOffset(EffectiveAlign(i),
               lineCross, childCross[i]);
            drawPlan.Add((items[i], cursor, lineCursor + align,
               mainSizes[i], childCross[i]));
            cursor += mainSizes[i] + extraGap;
         }
         // Gap after each line matches the (lines - 1) gaps counted in crossTotal.
         lineCursor += lineCross + Gap;
      }
      bool ok = frameWidth <= available.Width + FitTolerance
         && frameHeight <= available.Height + FitTolerance;
      lastLayoutFit = ok;
      Size needed = new Size(frameWidth, frameHeight);
      if (!ok)
         return new LayoutResult(new Size(0d, 0d), needed, this);
      return new LayoutResult(needed, needed, null);
   }

   /// <summary>Measure a child against the given width. Children that declare
   /// their own extent are measured at it; other children are laid out at
   /// their own or the offered width with an effectively unlimited height,
   /// and their frame is set to the needed size.</summary>
   private static (double Width, double Height) MeasureChild(
      LayoutObject child, double width)
   {
      if (FlowLayout.HasOwnFrameSize(child))
      {
         // A child with its own extent is laid out at that extent. The offered width is ignored.
         child.Layout(child.FrameSize);
         return (child.FrameSize.Width, child.FrameSize.Height);
      }
      // The child's own width wins over the offered width.
      double measureWidth = child.FrameSize.Width > 0d
         ? child.FrameSize.Width : width;
      Size needed = child.Layout(new Size(measureWidth,
         MaxExtent)).NeededSize;
      // A non-finite needed height counts as zero.
      double height = double.IsFinite(needed.Height)
         ? Math.Min(needed.Height, MaxExtent) : 0d;
      double childWidth = double.IsFinite(needed.Width)
         ? needed.Width : measureWidth;
      child.FrameSize = new Size(childWidth, height);
      // Second pass at the final size, so the child's layout matches the frame just assigned.
      child.Layout(new Size(childWidth, height));
      return (childWidth, height);
   }

   /// <summary>Re-measure a child whose main size is fixed: row children get
   /// that width, column children that height, keeping the other extent.
   /// Returns the child's resulting cross size.</summary>
   private static double RemeasureOnMainSize(LayoutObject child, bool row,
      double mainSize)
   {
      Size size = row
         ? new Size(mainSize, child.FrameSize.Height)
         : new Size(child.FrameSize.Width, mainSize);
      child.FrameSize = size;
      child.Layout(size);
      // The cross size is read back from FrameSize after Layout, so whatever extent the child sets
      // there counts.
      return row ? child.FrameSize.Height : child.FrameSize.Width;
   }

   /// <summary>Give a child its final cross size for stretch alignment (only
   /// the cross axis changes, so main-size-driven reflow is unaffected).</summary>
   private static void StretchCrossSize(LayoutObject child, bool row,
      double crossSize)
   {
      Size size = row
         ? new Size(child.FrameSize.Width, crossSize)
         : new Size(crossSize, child.FrameSize.Height);
      child.FrameSize = size;
      child.Layout(size);
   }

   /// <summary>(leading main-axis inset, extra gap between items) for the
   /// justify mode, given the main space free after sizing and the gap.</summary>
   private static (double LeadInset, double ExtraGap) CalcJustifyOffset(
      FlexJustify justify, double freeMain, int count, double gap)
   {
      // With no items, nothing is offset.
      if (count <= 0) return (0d, gap);
      switch (justify)
      {
         case FlexJustify.End:
            return (freeMain, gap);
         case FlexJustify.Center:
            return (freeMain / 2d, gap);
         case FlexJustify.SpaceBetween:
         {
            (double lead, double g) = count > 1
               ? (0d, gap + freeMain / (count - 1)) : (0d, gap);
            return (lead, g);
         }
         case FlexJustify.SpaceAround:
            // Free 60 over three items gives a lead of 10 and gaps plus 20, leaving 10 at the end.
            return (freeMain / (2 * count), gap + freeMain / count);
         case FlexJustify.SpaceEvenly:
            // Free 60 over three items gives 15 before, between and after the items.
            return (freeMain / (count + 1), gap + freeMain / (count + 1));
         default:
            return (0d, gap);
      }
   }

   /// <summary>Cross-axis offset of an aligned child within its line;
   /// start and stretch alignment get no offset.</summary>
   private static double CalcAlignOffset(FlexAlign align, double lineCross,
      double childCross) =>
      align switch
      {
         FlexAlign.End => Math.Max(0d, lineCross - childCross),
         FlexAlign.Center => Math.Max(0d, (lineCross - childCross) / 2d),
         _ => 0d,
      };

   /// <summary>Convert a planned child position (top-down, relative to this
   /// frame) into the absolute, bottom-up position the child is drawn at.</summary>
   private (double X, double Y) EffectiveToMember(double originX,
      double originY, double x, double y, double height)
   {
      // Example: origin 100, frame height 200, child at y 20 with height 50. Top is 300, so the
      // child's bottom sits at 230.
      double top = originY + FrameSize.Height;
      double memberX = originX + x;
      double memberY = top - y - height;
      return (memberX, memberY);
   }

   public override void Draw(IZeichenflaeche canvas, double originX,
      double originY)
   {
      ArgumentNullException.ThrowIfNull(canvas);
      // A frame that did not fit draws nothing, whatever drawPlan holds.
      if (!lastLayoutFit) return;
      double drawX = originX + X;
      double drawY = originY + Y;
      if (!double.IsFinite(drawX) || !double.IsFinite(drawY)
         || !double.IsFinite(FrameSize.Width)
         || !double.IsFinite(FrameSize.Height))
         return;
      foreach ((LayoutObject child, double effX, double effY,
         double usedW, double usedH) in drawPlan)
      {
         // Planned positions are top-down within the frame; the canvas
         // coordinates run bottom-up.
         var (memberX, memberY) = EffectiveToMember(drawX, drawY, effX, effY,
            usedH);
         // Children are positioned absolutely by overwriting X and Y, then drawn at a zero origin.
         child.X = memberX;
         child.Y = memberY;
         child.Draw(canvas, 0d, 0d);
      }
   }

   public override void EmitLinks(IZeichenflaeche canvas, ISprungziele ziele,
      int pageIndex, double originX, double originY,
      DrawCollectors collectors = null)
   {
      if (!lastLayoutFit) return;
      // The frame's own links are emitted before its children's.
      base.EmitLinks(canvas, ziele, pageIndex, originX, originY, collectors);
      double drawX = originX + X;
      double drawY = originY + Y;
      // Nothing to place at a non-finite origin.
      if (!double.IsFinite(drawX) || !double.IsFinite(drawY))
         return;
      foreach ((LayoutObject child, double effX, double effY,
         double usedW, double usedH) in drawPlan)
      {
         var (memberX, memberY) = EffectiveToMember(drawX, drawY, effX, effY,
            usedH);
         // Children are repositioned here too, so links match the drawn positions.
         child.X = memberX;
         child.Y = memberY;
         child.EmitLinks(canvas, ziele, pageIndex, 0d, 0d, collectors);
      }
   }
}
