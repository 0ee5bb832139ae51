/*
 * Lays out a block box and its child boxes one page at a time, then paints the result. Layout
 * works out the border-box width from Width, MinWidth, MaxWidth and Alignment, and packs the
 * children top to bottom through PackChildren. When the children overflow, Layout returns a
 * continuation BoxFrame that carries the rest. Commit stores the resulting geometry in fields that
 * Draw, EmitLinks and LastLineBaselineFromTop read later, so Layout must run before any of them.
 * Draw paints either flat, optionally under a 2D matrix, or through the BoxProjection, and for
 * preserve-3d groups it sorts the projected child rectangles before painting them. Page
 * coordinates have y pointing up, while projected contours are built relative to the transform
 * pivot with y pointing down.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// A block box (<c>&lt;div&gt;</c>, <c>&lt;section&gt;</c>, <c>&lt;article&gt;</c>, <c>&lt;header&gt;</c>):
/// it stacks its children <b>vertically</b> inside <see cref="Padding"/>, the border sides,
/// <see cref="Background"/>, <see cref="Shadow"/> and <see cref="Margin"/>. A box that does not fit
/// is split, and the rest is returned as a continuation fragment.
/// </summary>
public sealed class BoxFrame : LayoutObject
{
  /// <summary>Tolerance for height comparisons while packing and splitting.</summary>
  private const double GapEpsilon = 0.01;

  /// <summary>
  /// Normal-flow children in document order. Add keeps out the frame itself and duplicate
  /// instances, while CreateContinuation fills this list directly.
  /// </summary>
  private readonly List<LayoutObject> items = new();
  /// <summary>
  /// Absolutely positioned children. They are laid out and placed only while drawing and are never
  /// split across pages.
  /// </summary>
  private readonly List<Overlay> overlays = new();
  /// <summary>
  /// Children placed by the last Layout, each with its offset below the content top and its painted
  /// height. Commit replaces the whole list on every layout.
  /// </summary>
  private readonly List<(LayoutObject Child, double Top, double Height)> placed = new();
  /// <summary>
  /// isContinuation marks a fragment after the first, which has no top margin, border or padding.
  /// isFinalFragment marks the fragment that owns the bottom margin and bottom border; it stays
  /// true for a box that fits whole.
  /// </summary>
  private bool isContinuation, isFinalFragment = true;
  /// <summary>
  /// Values from the last Commit: usedHeight is the fragment's full height including its margins,
  /// contentTop is the distance from its top to the first child, contentOffsetX is the left margin
  /// plus the alignment offset, and usedWidth is the border-box width. continuationHeight is the
  /// remaining fixed height that a childless continuation paints.
  /// </summary>
  private double continuationHeight, usedHeight, contentTop, contentOffsetX, usedWidth, usedBorderLeft;
  private TableLineStyle borderTop, borderRight, borderBottom, borderLeft;
  private TableAreaFill background;
  private ClipShape clipPathShape;
  private TableShadow shadow;
  private bool collapseChildMargins;
  private double width, minWidth, maxWidth, minHeight, height, maxHeight, cornerRadius, outlineOffset;
  private double[] cornerRadiiPoints, cornerRadiiPercent;
  private TableLineStyle outline;
  private BoxTransform? transform;
  private BoxProjection projective;
  private List<(double X, double Y)> sceneClip;
  private bool preserve3dChildren, clipOverflow;
  private BoxAlignment alignment;
  /// <summary>
  /// By default the transform origin is the centre of the border box, and spacing is the gap used
  /// between children that set none.
  /// </summary>
  private double transformOriginX = 0.5, transformOriginY = 0.5, spacing;
  private BoxInsets padding = BoxInsets.Zero, margin = BoxInsets.Zero;

  public BoxFrame()
  {
    // Sizing stays Fixed, so a parent's PackChildren takes the atomic path for a nested box only
    // when FlowLayout.HasOwnFrameSize holds; otherwise the nested box flows and may split.
    this.Sizing = SizingMode.Fixed;
  }

  /// <summary>The direct child boxes, in document order.</summary>
  public IReadOnlyList<LayoutObject> Items => this.items;

  /// <summary>Collapses two adjoining margins: the largest positive plus the most negative one.</summary>
  private static double CollapseMargins(double first, double second)
  {
    // Example: 20 and 30 give 30; 20 and -5 give 15; -10 and -4 give -10. Callers subtract first +
    // second - result from the space already reserved for both margins.
    return Math.Max(Math.Max(first, second), 0.0) + Math.Min(Math.Min(first, second), 0.0);
  }

  /// <summary>The normal-flow children followed by the overlay children.</summary>
  public override IEnumerable<LayoutObject> Children
  {
    get
    {
      // Overlay children come after the flow children, which matches the order in which Draw
      // paints them.
      return this.items.Concat(this.overlays.Select(static overlay => overlay.Child));
    }
  }

  /// <summary>
  /// Adds an absolutely positioned child relative to the frame's border box. It does not take part in
  /// the vertical packing and is painted after the normal-flow children. <paramref name="top"/> is
  /// measured down from the top edge, <paramref name="bottom"/> up from the bottom edge.
  /// </summary>
  public void AddRelativeOverlay(LayoutObject child, double? left, double? top, double? right, double? bottom,
    double width)
  {
    ArgumentNullException.ThrowIfNull(child, nameof(child));
    // The overlay keeps the offsets exactly as given. Draw and FlattenPreserve3dChildren resolve
    // them later, preferring Left over Right and Top over Bottom.
    this.overlays.Add(new Overlay(child, left, top, right, bottom, width));
  }

  /// <summary>Padding (inset between border box and content box). Independent per edge.</summary>
  public BoxInsets Padding
  {
    get
    {
      return this.padding;
    }

    set
    {
      this.padding = value;
    }
  }

  /// <summary>Outer margin of the box.</summary>
  public BoxInsets Margin
  {
    get
    {
      return this.margin;
    }

    set
    {
      this.margin = value;
    }
  }

  /// <summary>Own border per side.</summary>
  public TableLineStyle BorderTop
  {
    get
    {
      return this.borderTop;
    }

    set
    {
      this.borderTop = value;
    }
  }

  public TableLineStyle BorderRight
  {
    get
    {
      return this.borderRight;
    }

    set
    {
      this.borderRight = value;
    }
  }

  public TableLineStyle BorderBottom
  {
    get
    {
      return this.borderBottom;
    }

    set
    {
      this.borderBottom = value;
    }
  }

  public TableLineStyle BorderLeft
  {
    get
    {
      return this.borderLeft;
    }

    set
    {
      this.borderLeft = value;
    }
  }

  /// <summary>
  /// <c>background</c> of the box; fills the border box. Null = transparent.
  /// </summary>
  public TableAreaFill Background
  {
    get
    {
      return this.background;
    }

    set
    {
      this.background = value;
    }
  }

  /// <summary>
  /// <c>clip-path</c> shape (inset, circle or polygon); clips the own painting (background, border,
  /// content). Null = no clip.
  /// </summary>
  public ClipShape ClipPathShape
  {
    get
    {
      return this.clipPathShape;
    }

    set
    {
      this.clipPathShape = value;
    }
  }

  /// <summary>
  /// Own box shadow, drawn behind the background with the same corner radii as the border box.
  /// </summary>
  public TableShadow Shadow
  {
    get
    {
      return this.shadow;
    }

    set
    {
      this.shadow = value;
    }
  }

  /// <summary>
  /// Collapses vertical margins with adjoining child boxes: the own top margin with the first child's
  /// top margin, the own bottom margin with the last child's bottom margin (each only without border
  /// and padding on that side), and the margins between neighbouring child boxes.
  /// </summary>
  public bool CollapseChildMargins
  {
    get
    {
      return this.collapseChildMargins;
    }

    set
    {
      this.collapseChildMargins = value;
    }
  }

  /// <summary>
  /// CSS <c>width</c>: fixed width in points. Values &lt;= 0 use the available width.
  /// </summary>
  public double Width
  {
    get
    {
      return this.width;
    }

    set
    {
      this.width = value;
    }
  }

  /// <summary>
  /// CSS <c>min-width</c> in points; a fixed <see cref="Width"/> cannot become narrower than
  /// <see cref="MinWidth"/>.
  /// </summary>
  public double MinWidth
  {
    get
    {
      return this.minWidth;
    }

    set
    {
      this.minWidth = value;
    }
  }

  /// <summary>
  /// CSS <c>max-width</c> in points; too wide a <see cref="Width"/> is limited by
  /// <see cref="MaxWidth"/>.
  /// </summary>
  public double MaxWidth
  {
    get
    {
      return this.maxWidth;
    }

    set
    {
      this.maxWidth = value;
    }
  }

  /// <summary>
  /// CSS <c>min-height</c> in points of the border box.
  /// </summary>
  public double MinHeight
  {
    get
    {
      return this.minHeight;
    }

    set
    {
      this.minHeight = value;
    }
  }

  /// <summary>
  /// CSS <c>height</c>: fixed height of the border box. If it does not fit the available height, the
  /// rest is continued on the next page.
  /// </summary>
  public double Height
  {
    get
    {
      return this.height;
    }

    set
    {
      this.height = value;
    }
  }

  /// <summary>
  /// CSS <c>max-height</c> in points of the border box.
  /// </summary>
  public double MaxHeight
  {
    get
    {
      return this.maxHeight;
    }

    set
    {
      this.maxHeight = value;
    }
  }

  /// <summary>
  /// CSS <c>border-radius</c> of the own border in points; used for corners without their own entry
  /// in <see cref="CornerRadiiPoints"/> or <see cref="CornerRadiiPercent"/>.
  /// </summary>
  public double CornerRadius
  {
    get
    {
      return this.cornerRadius;
    }

    set
    {
      this.cornerRadius = value;
    }
  }

  /// <summary>
  /// Per-corner radii in points; negative entries fall back to <see cref="CornerRadius"/> for that
  /// corner.
  /// </summary>
  public double[] CornerRadiiPoints
  {
    get
    {
      return this.cornerRadiiPoints;
    }

    set
    {
      this.cornerRadiiPoints = value;
    }
  }

  /// <summary>
  /// <c>border-radius</c> per corner as a fraction of the shorter box side.
  /// </summary>
  public double[] CornerRadiiPercent
  {
    get
    {
      return this.cornerRadiiPercent;
    }

    set
    {
      this.cornerRadiiPercent = value;
    }
  }

  /// <summary>
  /// CSS <c>outline</c>: a rectangular line outside the border box. Null or invisible = no outline.
  /// </summary>
  public TableLineStyle Outline
  {
    get
    {
      return this.outline;
    }

    set
    {
      this.outline = value;
    }
  }

  /// <summary>
  /// <c>outline-offset</c>: gap between the border box and the outline (positive = outwards).
  /// </summary>
  public double OutlineOffset
  {
    get
    {
      return this.outlineOffset;
    }

    set
    {
      this.outlineOffset = value;
    }
  }

  /// <summary>
  /// CSS <c>transform</c> of the box, applied as a matrix around the <c>transform-origin</c>.
  /// </summary>
  public BoxTransform? Transform
  {
    get
    {
      return this.transform;
    }

    set
    {
      this.transform = value;
    }
  }

  /// <summary>
  /// Perspective projection of the box. Null keeps the box flat.
  /// </summary>
  public BoxProjection Projective
  {
    get
    {
      return this.projective;
    }

    set
    {
      this.projective = value;
    }
  }

  /// <summary>
  /// 3D scene clip polygon, relative to the transform pivot. Fewer than 3 points mean no clip.
  /// </summary>
  public List<(double X, double Y)> SceneClip
  {
    get
    {
      return this.sceneClip;
    }

    set
    {
      this.sceneClip = value;
    }
  }

  /// <summary>
  /// Whether the box is projected as a <c>transform-style: preserve-3d</c> group whose projected
  /// children are depth-sorted together.
  /// </summary>
  public bool Preserve3dChildren
  {
    get
    {
      return this.preserve3dChildren;
    }

    set
    {
      this.preserve3dChildren = value;
    }
  }

  /// <summary>
  /// Horizontal <c>transform-origin</c> as a fraction of the width; default <c>0.5</c> (<c>center</c>).
  /// </summary>
  public double TransformOriginX
  {
    get
    {
      return this.transformOriginX;
    }

    set
    {
      this.transformOriginX = value;
    }
  }

  /// <summary>
  /// Vertical <c>transform-origin</c> counted from the top as a fraction of the height; default <c>0.5</c>.
  /// </summary>
  public double TransformOriginY
  {
    get
    {
      return this.transformOriginY;
    }

    set
    {
      this.transformOriginY = value;
    }
  }

  /// <summary>
  /// <c>overflow: hidden</c>: clips the children to the border box. Default <c>false</c>
  /// corresponds to <c>overflow: visible</c>.
  /// </summary>
  public bool ClipOverflow
  {
    get
    {
      return this.clipOverflow;
    }

    set
    {
      this.clipOverflow = value;
    }
  }

  /// <summary>
  /// Horizontal alignment of a box that is narrower than the available width.
  /// </summary>
  public BoxAlignment Alignment
  {
    get
    {
      return this.alignment;
    }

    set
    {
      this.alignment = value;
    }
  }

  /// <summary>
  /// Gap in points between direct children, used when the previous child has no own spacing after it.
  /// </summary>
  public double Spacing
  {
    get
    {
      return this.spacing;
    }

    set
    {
      this.spacing = value;
    }
  }

  /// <summary>Sets all four own borders to the same style.</summary>
  public BoxFrame SetBorder(TableLineStyle style)
  {
    TableLineStyle sameStyle;
    // All four sides get the same instance, which is what TryGetUniformSolidBorder and
    // TryGetUniformDoubleBorder test by reference.
    this.BorderBottom = sameStyle = this.BorderLeft = style;
    this.BorderRight = sameStyle;
    this.BorderTop = sameStyle;
    return this;
  }

  /// <summary>Solid background color of the border box.</summary>
  public BoxFrame SetBackground(IReadOnlyList<double> color)
  {
    this.Background = TableAreaFill.Solid(color);
    return this;
  }

  /// <summary>The last direct child, or <c>null</c> without children.</summary>
  public LayoutObject LetztesKind
  {
    get
    {
      return this.items.Count > 0 ? this.items[^1] : null;
    }
  }

  public BoxFrame Add(LayoutObject child)
  {
    ArgumentNullException.ThrowIfNull(child, nameof(child));
    // Only the frame itself is rejected here. The duplicate check compares instances, so two
    // clones of one child are both accepted.
    if (ReferenceEquals(child, this))
    {
      throw new ArgumentException("A LayoutObject cannot contain itself.", nameof(child));
    }

    if (this.items.Contains(child))
    {
      throw new ArgumentException("The same child instance cannot be added more than once.", nameof(child));
    }

    this.items.Add(child);
    return this;
  }

  /// <summary>Border width of a side; 0 when the border is not visible.</summary>
  private static double BorderWidth(TableLineStyle style)
  {
    // A null or invisible side counts as zero width in layout, although HasAnyBorder still counts
    // a non-null invisible side.
    return style?.IsVisible == true ? style.Width : 0.0;
  }

  public override LayoutObject Clone()
  {
    // Borders, fills and shadows are shared with the clone, while arrays and the scene clip are
    // copied and children and overlays are cloned deeply. The placed children and used sizes are
    // not carried over, so a clone must be laid out before it is drawn.
    BoxFrame clone = new BoxFrame
    {
      Padding = this.Padding,
      Margin = this.Margin,
      BorderTop = this.BorderTop,
      BorderRight = this.BorderRight,
      BorderBottom = this.BorderBottom,
      BorderLeft = this.BorderLeft,
      Background = this.Background,
      Shadow = this.Shadow,
      ClipPathShape = this.ClipPathShape,
      CollapseChildMargins = this.CollapseChildMargins,
      Width = this.Width,
      MinWidth = this.MinWidth,
      MaxWidth = this.MaxWidth,
      MinHeight = this.MinHeight,
      Height = this.Height,
      MaxHeight = this.MaxHeight,
      CornerRadius = this.CornerRadius,
      CornerRadiiPoints = this.CornerRadiiPoints == null ? null : (double[])this.CornerRadiiPoints.Clone(),
      CornerRadiiPercent = this.CornerRadiiPercent == null ? null : (double[])this.CornerRadiiPercent.Clone(),
      Outline = this.Outline,
      OutlineOffset = this.OutlineOffset,
      Transform = this.Transform,
      Projective = this.Projective,
      SceneClip = this.SceneClip?.ToList(),
      Preserve3dChildren = this.Preserve3dChildren,
      TransformOriginX = this.TransformOriginX,
      TransformOriginY = this.TransformOriginY,
      ClipOverflow = this.ClipOverflow,
      Alignment = this.Alignment,
      Spacing = this.Spacing,
      isContinuation = this.isContinuation,
      continuationHeight = this.continuationHeight,
    };
    foreach (LayoutObject child in this.items)
    {
      // Going through Add applies its checks to the cloned children as well.
      clone.Add(child.Clone());
    }

    foreach (Overlay entry in this.overlays)
    {
      // The record copy keeps the offsets and width and swaps in a cloned child.
      clone.overlays.Add(entry with { Child = entry.Child.Clone() });
    }

    this.CopyBaseTo(clone);
    return clone;
  }

  public override LayoutResult Layout(Size available)
  {
    // Guards against too deep nesting of boxes.
    using (LayoutObject.EnterLayoutRecursion())
    {
      return this.LayoutCore(available);
    }
  }

  private LayoutResult LayoutCore(Size available)
  {
    // A non-finite or negative width becomes 0. A non-finite height, NaN included, is treated as
    // unlimited.
    double availableWidth = double.IsFinite(available.Width) ? Math.Max(0.0, available.Width) : 0.0;
    double availableHeight = double.IsFinite(available.Height) ? available.Height : double.PositiveInfinity;
    // A continuation fragment reserves nothing for the top edge, because the first fragment
    // already painted it. The bottom edge is always reserved at first, in case this fragment turns
    // out to be final.
    double marginTop = this.isContinuation ? 0.0 : this.Margin.Top;
    double borderTopWidth = this.isContinuation ? 0.0 : BorderWidth(this.BorderTop);
    double paddingTopWidth = this.isContinuation ? 0.0 : this.Padding.Top;
    double borderLeftWidth = BorderWidth(this.BorderLeft);
    double borderRightWidth = BorderWidth(this.BorderRight);
    double borderBottomWidth = BorderWidth(this.BorderBottom);
    double paddingBottomWidth = this.Padding.Bottom;
    double preFramePadding = marginTop + borderTopWidth + paddingTopWidth;
    double postFramePadding = this.Margin.Bottom + borderBottomWidth + paddingBottomWidth;
    // Collapsing only shrinks pre- and postFramePadding. A child's own margins stay inside its
    // layout, so any margin that adjoins a child box is reduced from the parent side.
    if (this.CollapseChildMargins)
    {
      if (this.items.Count == 0)
      {
        // Empty box without border and padding: its own top and bottom margins collapse.
        if (!(this.isContinuation) && borderTopWidth == 0.0 && borderBottomWidth == 0.0 && paddingTopWidth == 0.0 &&
            paddingBottomWidth == 0.0)
        {
          // Example: a top margin of 10 and a bottom margin of 20 collapse to 20, so 10 is taken
          // off the bottom and the box reserves 20 in all instead of 30.
          postFramePadding = postFramePadding - (this.Margin.Top + this.Margin.Bottom -
                                                 BoxFrame.CollapseMargins(this.Margin.Top, this.Margin.Bottom));
        }
      }
      else
      {
        // Top: the own top margin collapses with the first child's top margin.
        if (!(this.isContinuation) && borderTopWidth == 0.0 && paddingTopWidth == 0.0 &&
            this.items[0] is BoxFrame firstBox)
        {
          // Only a first child that is a BoxFrame exposes its margin; any other child leaves the
          // top margin uncollapsed. Example: an own margin of 12 and a child margin of 20 collapse
          // to 20, so 12 is removed from the top frame.
          preFramePadding = preFramePadding - (this.Margin.Top + firstBox.Margin.Top -
                                               BoxFrame.CollapseMargins(this.Margin.Top, firstBox.Margin.Top));
        }

        // Bottom: the own bottom margin collapses with the last child's bottom margin.
        List<LayoutObject> children = this.items;
        // The last child must also be a BoxFrame. Unlike the top side, this collapse also applies
        // to continuation fragments.
        if (borderBottomWidth == 0.0 && paddingBottomWidth == 0.0 && children[children.Count - 1] is BoxFrame lastBox)
        {
          postFramePadding = postFramePadding -
                             (this.Margin.Bottom + lastBox.Margin.Bottom -
                              BoxFrame.CollapseMargins(this.Margin.Bottom, lastBox.Margin.Bottom));
        }
      }
    }

    // CSS width: width, then max-width and min-width, never wider than the space inside the margins.
    double hostContentWidth = Math.Max(0.0, availableWidth - this.Margin.Left - this.Margin.Right);
    // Width is a border-box width: childInnerWidth below subtracts borders and padding from it.
    // Example: with 500 available and side margins of 20 each, the host is 460, and Width 300 with
    // MaxWidth 250 gives 250.
    double usedContentWidth = this.Width > 0.0 ? this.Width : hostContentWidth;
    if (this.MaxWidth > 0.0)
    {
      usedContentWidth = Math.Min(usedContentWidth, this.MaxWidth);
    }

    if (this.MinWidth > 0.0)
    {
      usedContentWidth = Math.Max(usedContentWidth, this.MinWidth);
    }

    // MinWidth may exceed the space, but the rendered width is clamped back to the host width. In
    // the example, 210 is left free, so Center shifts the box by 105 and Right by 210.
    double renderedContentWidth = Math.Min(usedContentWidth, hostContentWidth);
    double freeAlignmentWidth = Math.Max(0.0, hostContentWidth - renderedContentWidth);
    double alignmentOffsetX;
    switch (Alignment)
    {
      case BoxAlignment.Center:
        alignmentOffsetX = freeAlignmentWidth / 2.0;
        break;
      case BoxAlignment.Right:
        alignmentOffsetX = freeAlignmentWidth;
        break;
      default:
        alignmentOffsetX = 0.0;
        break;
    }

    // contentOriginX is the border box's left edge relative to the fragment; Commit stores it as
    // contentOffsetX.
    double contentOriginX = this.Margin.Left + alignmentOffsetX;
    // Children get the border-box width minus both borders and both paddings, never less than 0.
    double childInnerWidth = Math.Max(0.0,
      renderedContentWidth - borderLeftWidth - borderRightWidth - this.Padding.Left - this.Padding.Right);

    // This branch is reached only by fragments made with CreateOverflowContinuation, which have no
    // children and a positive continuationHeight.
    if (this.isContinuation && this.continuationHeight > BoxFrame.GapEpsilon && this.items.Count == 0)
    {
      // Childless continuation of a box with a fixed height: paints the remaining height.
      if (this.continuationHeight <= availableHeight + BoxFrame.GapEpsilon)
      {
        // When it fits, the continuation is final and its size is just the remaining height. For
        // example, 220 remaining with 300 available ends here.
        this.Commit(new List<(LayoutObject Child, double Top, double Height)>(), this.continuationHeight, 0.0,
          contentOriginX, renderedContentWidth, borderLeftWidth, true);
        Size markerOnly = new Size(renderedContentWidth, this.continuationHeight);
        return new LayoutResult(markerOnly, markerOnly, null);
      }

      // When it is still too tall, this page takes the whole available height and a new childless
      // continuation carries the difference. For example, 500 remaining with 300 available leaves
      // 200.
      BoxFrame visibleRest = this.CreateOverflowContinuation(this.continuationHeight - availableHeight);
      this.Commit(new List<(LayoutObject Child, double Top, double Height)>(), availableHeight, 0.0, contentOriginX,
        renderedContentWidth, borderLeftWidth, false);
      Size constrainedPart = new Size(renderedContentWidth, availableHeight);
      return new LayoutResult(constrainedPart, constrainedPart, visibleRest);
    }

    // The first attempt reserves both the top and the bottom frame, as if everything fits on this
    // page.
    double availableInnerHeight = availableHeight - preFramePadding - postFramePadding;

    FlowPage firstPack = this.PackChildren(childInnerWidth, availableInnerHeight);

    // Everything fits, so the content height comes from the children and is then adjusted by
    // min-height, height and max-height in that order, each measured without borders and padding.
    if (!(firstPack.Overflowed))
    {
      double desiredLength = firstPack.Height;
      double frameVert = borderTopWidth + paddingTopWidth + paddingBottomWidth + borderBottomWidth;

      if (this.MinHeight > 0.0 && !this.isContinuation)
      {
        // MinHeight, Height and MaxHeight apply only to the first fragment; continuations size
        // themselves to their children.
        desiredLength = Math.Max(desiredLength, this.MinHeight - frameVert);
      }

      if (this.Height > 0.0 && double.IsFinite(this.Height) && !this.isContinuation)
      {
        // A fixed Height replaces the packed height outright, even when the children are taller.
        // Example: Height 200 with 20 of borders and padding leaves 180 for the content.
        desiredLength = Math.Max(0.0, this.Height - frameVert);
      }

      if (this.MaxHeight > 0.0 && double.IsFinite(this.MaxHeight) && !this.isContinuation)
      {
        // MaxHeight is applied last and wins over both. For example, MaxHeight 150 with the same
        // frame caps the content at 130.
        desiredLength = Math.Min(desiredLength, Math.Max(0.0, this.MaxHeight - frameVert));
      }

      double totalNeededHeight = preFramePadding + desiredLength + postFramePadding;
      if (this.Height > 0.0 && double.IsFinite(this.Height) && !this.isContinuation &&
          double.IsFinite(availableHeight) && totalNeededHeight > availableHeight + BoxFrame.GapEpsilon)
      {
        // A fixed height that does not fit: the rest of the height continues on the next page.
        BoxFrame rest = this.CreateOverflowContinuation(totalNeededHeight - availableHeight);
        // This fragment takes all of the available height and is not final, so its bottom margin
        // and bottom border are left to the continuation. The children packed above are kept,
        // because they already fit the reduced inner height.
        this.Commit(firstPack.Placed, availableHeight, preFramePadding, contentOriginX, renderedContentWidth,
          borderLeftWidth, false);
        Size constrained = new Size(availableWidth, availableHeight);
        return new LayoutResult(constrained, constrained, rest);
      }

      this.Commit(firstPack.Placed, totalNeededHeight, preFramePadding, contentOriginX, renderedContentWidth,
        borderLeftWidth, true);
      // The result reports the full available width, margins included, while the base FrameSize
      // set by Commit holds only the border-box width.
      Size complete = new Size(availableWidth, totalNeededHeight);
      return new LayoutResult(complete, complete, null);
    }

    // Split: this fragment has no bottom edge, so only the top frame is reserved.
    double innerHeight = availableHeight - preFramePadding;
    // Packing again without reserving the bottom frame gives the children that extra room. If this
    // pass fits everything, its remainder is empty and the continuation carries only the bottom
    // edge.
    FlowPage secondPack = this.PackChildren(childInnerWidth, innerHeight);

    // Nothing of the content fits, so the box reports a zero placed size with no remainder. A
    // parent's PackChildren then defers the whole box to the next page whenever the reported
    // needed size exceeds its space.
    if (secondPack.Height <= BoxFrame.GapEpsilon || secondPack.Placed.Count == 0)
    {
      this.Commit(new List<(LayoutObject Child, double Top, double Height)>(), 0.0, preFramePadding, contentOriginX,
        renderedContentWidth, borderLeftWidth, true);
      double unplacedHeight = secondPack.Remainder.Count > 0
        ? secondPack.Remainder[0].Layout(new Size(childInnerWidth, double.PositiveInfinity)).NeededSize.Height
        : 0.0;
      Size blank = new Size(availableWidth, preFramePadding + secondPack.Height + unplacedHeight + postFramePadding);
      return new LayoutResult(new Size(0.0, 0.0), blank, null);
    }

    // The continuation starts with the split child's remainder, followed by the siblings that were
    // not placed.
    BoxFrame restLayout = this.CreateContinuation(secondPack.Remainder);
    // The fragment ends right after its last child; no bottom padding, border or margin is
    // counted.
    double fullNeededHeight = preFramePadding + secondPack.Height;
    this.Commit(secondPack.Placed, fullNeededHeight, preFramePadding, contentOriginX, renderedContentWidth,
      borderLeftWidth, false);
    Size complete2 = new Size(availableWidth, fullNeededHeight);
    return new LayoutResult(complete2, complete2, restLayout);
  }

  /// <summary>
  /// Packs the children from top to bottom into the available height. A child that does not fit
  /// ends the page; a child that splits contributes its placed part, and its remainder starts the
  /// rest.
  /// </summary>
  private FlowPage PackChildren(double innerWidth, double inner)
  {
    List<(LayoutObject Child, double Top, double Height)> packed = new List<(LayoutObject Child, double Top, double Height)>();
    // drawn is the height used so far below the content top. Every placed child's Top is the drawn
    // height plus its gap.
    double drawn = 0.0;
    for (int i = 0; i < this.items.Count; i++)
    {
      LayoutObject child = this.items[i];

      double gap;
      // The first placed child gets no gap. Any later child gets the previous item's
      // AbstandDanach, or Spacing when that is null.
      if (packed.Count <= 0)
      {
        gap = 0.0;
      }
      else
      {
        double? childGap = this.items[i - 1].AbstandDanach;
        gap = childGap ?? this.Spacing;
      }

      // Margin collapse between neighbouring block boxes.
      if (this.CollapseChildMargins && i > 0)
      {
        if (this.items[i - 1] is BoxFrame prevBox && child is BoxFrame curBox)
        {
          double prevBottomMargin = prevBox.Margin.Bottom;
          double curTopMargin = curBox.Margin.Top;
          // Margins of neighbouring boxes sit inside their own heights, so their overlap is taken
          // out of the gap. Example: a bottom margin of 20 above a top margin of 30 collapses to
          // 30, so the gap shrinks by 20, possibly below zero.
          gap += BoxFrame.CollapseMargins(prevBottomMargin, curTopMargin) - prevBottomMargin - curTopMargin;
        }
      }

      // When no space is left and something is already placed, the page ends, and this child and
      // all later ones form the remainder. With nothing placed yet the loop goes on, so the first
      // child is always tried.
      double innerAvail = inner - drawn - gap;
      if (innerAvail <= BoxFrame.GapEpsilon && packed.Count > 0)
      {
        return new FlowPage(packed, drawn, true, this.items.GetRange(i, this.items.Count - i));
      }

      // Atomic children: laid out at their own size and moved to the next page as a whole.
      if (child.Sizing == SizingMode.Fit || FlowLayout.HasOwnFrameSize(child))
      {
        double childHeight;
        if (child.Sizing == SizingMode.Fit)
        {
          // A Fit child uses its own frame width when one is set, and the inner width otherwise.
          // It is measured with unlimited height, and the needed size becomes its frame size.
          double childWidth = child.FrameSize.Width > 0.0 ? child.FrameSize.Width : innerWidth;
          LayoutResult childLayout = child.Layout(new Size(childWidth, double.PositiveInfinity));
          child.FrameSize = childLayout.NeededSize;
          childHeight = childLayout.NeededSize.Height;
        }
        else
        {
          // A child with its own frame size is laid out at exactly that size.
          child.Layout(child.FrameSize);
          childHeight = child.FrameSize.Height;
        }

        // The first child on a page is placed even when it is taller than the space, so an
        // oversized atomic child cannot keep every page empty.
        if (childHeight <= innerAvail + BoxFrame.GapEpsilon || packed.Count == 0)
        {
          packed.Add((child, drawn + gap, childHeight));
          drawn += gap + childHeight;
        }
        else
        {
          return new FlowPage(packed, drawn, true, this.items.GetRange(i, this.items.Count - i));
        }
      }
      else
      {
        // Flowing children take the full inner width and may split.
        child.FrameSize = new Size(innerWidth, 0.0);
        // The frame width is set before layout and the height is reset to 0. The child gets at
        // most the space left, never a negative height.
        LayoutResult lr = child.Layout(new Size(innerWidth, Math.Max(0.0, innerAvail)));

        // The height actually painted on this page.
        double childHeight = lr.PlacedSize.Height;
        if (lr.Remainder == null)
        {
          // An unsplit child that placed almost nothing is deferred only when there was no room or
          // it needs more than the room. An empty child that fits is still placed, with height 0.
          if (childHeight <= 0.01 && (innerAvail <= BoxFrame.GapEpsilon || lr.NeededSize.Height > innerAvail + BoxFrame.GapEpsilon))
          {
            // Nothing of the child fits here: continue with it on the next page.
            return new FlowPage(packed, drawn, true, this.items.GetRange(i, this.items.Count - i));
          }

          // A child that used less than the space is laid out once more at its own height plus a
          // small slack. This way the state it keeps from its last Layout call matches the height
          // recorded here.
          if (childHeight < innerAvail - BoxFrame.GapEpsilon)
          {
            child.Layout(new Size(innerWidth, childHeight + 0.005));
          }

          packed.Add((child, drawn + gap, childHeight));
          drawn += gap + childHeight;
          continue;
        }

        // The child was split: its remainder inherits the spacing after the child.
        if (childHeight > 0.01)
        {
          // A split child that placed almost nothing is left off this page, and only its remainder
          // moves on.
          packed.Add((child, drawn + gap, childHeight));
          drawn += gap + childHeight;
        }

        LayoutObject outlet = lr.Remainder;
        double? aboveFromOutlet = outlet.AbstandDanach;
        if (!aboveFromOutlet.HasValue)
        {
          // The last fragment gets the child's spacing after it, so the gap before the next
          // sibling stays as specified. A remainder that has its own value keeps it.
          outlet.AbstandDanach = child.AbstandDanach;
        }

        List<LayoutObject> childRest = new List<LayoutObject> { lr.Remainder };
        // Siblings after the split child follow its remainder unchanged.
        childRest.AddRange(this.items.GetRange(i + 1, this.items.Count - i - 1));
        return new FlowPage(packed, drawn, true, childRest);
      }
    }

    // Every child fitted: the page is not overflowed and the remainder is empty.
    return new FlowPage(packed, drawn, false, new List<LayoutObject>());
  }

  /// <summary>
  /// The continuation fragment of this box on the next page, holding the given children. It has the
  /// same style but no top margin, border and padding.
  /// </summary>
  private BoxFrame CreateContinuation(List<LayoutObject> children)
  {
    // MinWidth, MaxWidth, MinHeight, Height, MaxHeight, the corner radii and the outline are not
    // passed on. The continuation therefore sizes to its children, and since Draw resolves radii
    // only for a whole box, it has square corners.
    BoxFrame clone = new BoxFrame
    {
      Padding = this.Padding,
      Margin = this.Margin,
      BorderTop = this.BorderTop,
      BorderRight = this.BorderRight,
      BorderBottom = this.BorderBottom,
      BorderLeft = this.BorderLeft,
      Background = this.Background,
      Shadow = this.Shadow,
      ClipPathShape = this.ClipPathShape,
      CollapseChildMargins = this.CollapseChildMargins,
      Width = this.Width,
      Transform = this.Transform,
      Projective = this.Projective,
      SceneClip = this.SceneClip?.ToList(),
      Preserve3dChildren = this.Preserve3dChildren,
      TransformOriginX = this.TransformOriginX,
      TransformOriginY = this.TransformOriginY,
      ClipOverflow = this.ClipOverflow,
      Alignment = this.Alignment,
      Spacing = this.Spacing,
      isContinuation = true,
    };
    foreach (LayoutObject child in children)
    {
      // Children are moved, not cloned. The same instances, including a split child's remainder,
      // go into the continuation without Add's checks.
      clone.items.Add(child);
    }

    return clone;
  }

  /// <summary>
  /// A childless continuation fragment that paints the remaining part of a fixed height.
  /// </summary>
  private BoxFrame CreateOverflowContinuation(double remainingHeight)
  {
    BoxFrame clone = this.CreateContinuation(new List<LayoutObject>());
    // Only its continuationHeight differs from a plain continuation, and that value selects the
    // childless branch at the start of LayoutCore.
    clone.continuationHeight = remainingHeight;
    return clone;
  }

  /// <summary>
  /// Stores the used geometry and the placed children of the finished layout.
  /// </summary>
  private void Commit(List<(LayoutObject Child, double Top, double Height)> children, double neededHeight,
    double preFramePadding, double contentX, double totalWidth, double borderLeftWidth, bool isFinal)
  {
    // The previous layout's children are dropped; only this fragment's placement counts for
    // drawing and links.
    this.placed.Clear();
    this.placed.AddRange(children);
    this.usedHeight = neededHeight;
    this.contentTop = preFramePadding;
    this.contentOffsetX = contentX;
    this.usedWidth = totalWidth;
    this.usedBorderLeft = borderLeftWidth;
    this.isFinalFragment = isFinal;
    // The base frame size is the border-box width by the full fragment height, vertical margins
    // included.
    base.FrameSize = new Size(totalWidth, neededHeight);
  }

  /// <summary>
  /// Baseline of the last text line in this fragment, measured from its top; descends into child
  /// boxes. Null when the box clips its overflow or contains no text line.
  /// </summary>
  public double? LastLineBaselineFromTop()
  {
    // A clipped box reports no baseline, even when it holds text.
    if (this.ClipOverflow)
    {
      return null;
    }

    // Searches from the last placed child upwards and takes the first finite baseline, descending
    // through nested boxes.
    for (int i = this.placed.Count - 1; i >= 0; i--)
    {
      (LayoutObject child, double childTop, double _) = this.placed[i];
      double? inner = child is TextFrame text
        ? text.LastBaselineFromTop
        : child is BoxFrame box ? box.LastLineBaselineFromTop() : null;
      if (inner is double innerBaseline && double.IsFinite(innerBaseline))
      {
        // Example: contentTop 12, a child at offset 40 and its baseline 9 below its own top give
        // 61.
        return this.contentTop + childTop + innerBaseline;
      }
    }

    return null;
  }

  /// <summary>Page position of a placed child from its offset below the content top and its height.</summary>
  private (double X, double Y) ChildOrigin(double originX, double originY, double childTop, double childHeight)
  {
    // Converts the top-down child offsets to page y pointing up. Example: originY 100, usedHeight
    // 200 and contentTop 30 put the content top at 270, so a child at offset 10 with height 50 has
    // its bottom at 210.
    double contentTopY = originY + this.usedHeight - this.contentTop;
    // Every child starts inside the left border and left padding, at the same x.
    double absoluteX = originX + this.contentOffsetX + this.usedBorderLeft + this.Padding.Left;
    double absoluteY = contentTopY - childTop - childHeight;
    return (absoluteX, absoluteY);
  }

  /// <summary>Transform pivot and size of the border box for a box placed at the given position.</summary>
  private (double PivotX, double PivotY, double Width, double Height) TransformPivot(double relativeX, double relativeY)
  {
    double topMargin = this.isContinuation ? 0.0 : this.Margin.Top;
    double bottomMargin = this.isFinalFragment ? this.Margin.Bottom : 0.0;
    double borderBottom = relativeY + bottomMargin;
    // Because borderBottom already includes relativeY, the border-box height reduces to usedHeight
    // minus the margins this fragment owns.
    double borderBoxHeight = relativeY + this.usedHeight - topMargin - borderBottom;

    // Origin fractions are clamped to [-10, 10] before scaling. With 0.5 and a width of 200, the
    // pivot sits 100 to the right of the border box's left edge.
    double pivotX = relativeX + this.contentOffsetX + Math.Clamp(this.TransformOriginX, -10.0, 10.0) * this.usedWidth;
    // The vertical origin is counted from the top, so it is flipped into a distance from the
    // bottom edge.
    double pivotYFromBottom = borderBottom + (1.0 - Math.Clamp(this.TransformOriginY, -10.0, 10.0)) * borderBoxHeight;
    return (pivotX, pivotYFromBottom, this.usedWidth, borderBoxHeight);
  }

  /// <summary>
  /// For a preserve-3d group whose children are all projected boxes: sorts the projected child
  /// rectangles back to front and splits intersecting ones into clipped copies. Returns null when the
  /// children can be painted in their normal order.
  /// </summary>
  private List<(BoxFrame Child, double X, double Y)> FlattenPreserve3dChildren(double relativeX, double relativeY)
  {
    // A box that is not a preserve-3d group returns at once, and its children are painted in
    // placement order.
    if (!this.Preserve3dChildren)
    {
      return null;
    }

    List<(BoxFrame Child, double X, double Y, double PivotX, double PivotY, double Width, double Height)> entries =
      new List<(BoxFrame Child, double X, double Y, double PivotX, double PivotY, double Width, double Height)>();
    foreach ((LayoutObject layoutChild, double childTop, double childHeight) in this.placed)
    {
      // A single flat child disables the sort for the whole group.
      if (layoutChild is not BoxFrame childBox || childBox.Projective == null)
      {
        return null;
      }

      (double absoluteX, double absoluteY) = this.ChildOrigin(relativeX, relativeY, childTop, childHeight);
      (double pivotX, double pivotY, double pivotWidth, double pivotHeight) =
        childBox.TransformPivot(absoluteX, absoluteY);
      entries.Add((childBox, absoluteX, absoluteY, pivotX, pivotY, pivotWidth, pivotHeight));
    }

    // Overlays join the sort only on the first fragment, where Draw would otherwise paint them;
    // any overlay that is not projected cancels the sort.
    if (this.overlays.Count > 0 && !this.isContinuation && this.usedWidth > 0.0)
    {
      double topMargin = this.isContinuation ? 0.0 : this.Margin.Top;
      double bottomMargin = this.isFinalFragment ? this.Margin.Bottom : 0.0;
      double bottomEdge = relativeY + bottomMargin;
      // These are the same border-box edges Draw computes, taken at the group's own position.
      double topEdge = relativeY + this.usedHeight - topMargin;
      double borderLeft = relativeX + this.contentOffsetX;
      foreach (Overlay overlay in this.overlays)
      {
        if (overlay.Child is not BoxFrame overlayBox || overlayBox.Projective == null)
        {
          return null;
        }

        // Each overlay is measured at unlimited height and then laid out again at the measured
        // height, or 0 if that is infinite, which matches the overlay placement in Draw.
        Size overlaySize = overlayBox.Layout(new Size(overlay.Width, double.PositiveInfinity)).NeededSize;
        double overlayHeight = overlaySize.Height;
        double useHeight = double.IsFinite(overlayHeight) ? overlayHeight : 0.0;
        overlayBox.Layout(new Size(overlay.Width, useHeight));
        // Left wins over Right. With only Right set, for example a width of 300, Right 20 and an
        // overlay width of 100, the overlay starts 180 from the border box's left edge.
        double x = borderLeft + (overlay.Left ?? this.usedWidth - overlay.Right.GetValueOrDefault() - overlay.Width);
        // y is the overlay's bottom. Top measures down from the top edge and Bottom up from the
        // bottom edge; with neither set, the overlay hangs from the top edge.
        double y = overlay.Top is double topOffset
          ? topEdge - topOffset - useHeight
          : overlay.Bottom is double bottomOffset
            ? bottomEdge + bottomOffset
            : topEdge - useHeight;
        (double pivotXOverlay, double pivotYOverlay, double pivotWidthOverlay,
          double pivotHeightOverlay) = overlayBox.TransformPivot(x, y);
        entries.Add((overlayBox, x, y, pivotXOverlay, pivotYOverlay, pivotWidthOverlay, pivotHeightOverlay));
      }
    }

    // With fewer than two projected rectangles nothing can overlap, so the normal order is kept.
    if (entries.Count < 2)
    {
      return null;
    }

    List<ScenePolygon> polygons = new List<ScenePolygon>(entries.Count);
    foreach ((BoxFrame owner, double _, double _, double pivotX, double pivotY,
             double pivotWidth, double pivotHeight) in entries)
    {
      // The four corners start at the bottom-left, in the same pivot-relative frame with y
      // pointing down that BorderBoxContour uses.
      double pivotOffsetX = Math.Clamp(owner.TransformOriginX, -10.0, 10.0) * pivotWidth;
      double pivotOffsetY = (1.0 - Math.Clamp(owner.TransformOriginY, -10.0, 10.0)) * pivotHeight;
      (double X, double Y)[] local =
      {
        (-pivotOffsetX, pivotOffsetY),
        (pivotWidth - pivotOffsetX, pivotOffsetY),
        (pivotWidth - pivotOffsetX, pivotOffsetY - pivotHeight),
        (-pivotOffsetX, pivotOffsetY - pivotHeight)
      };
      ScenePoint3[] vertices = new ScenePoint3[4];
      for (int i = 0; i < 4; i++)
      {
        (double x, double y, double z) =
          owner.Projective.ProjectHomogeneous(local[i].X, local[i].Y, pivotWidth, pivotHeight);
        // Any corner that cannot be projected, or whose homogeneous weight is near zero, cancels
        // the sort.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z) || Math.Abs(z) < 1e-9)
        {
          return null;
        }

        // Vertices stay homogeneous: dividing by z gives the page point (pivotX + x/z, pivotY -
        // y/z). The sort therefore works on projected positions while z is kept.
        vertices[i] = new ScenePoint3(x + pivotX * z, pivotY * z - y, z);
      }

      polygons.Add(new ScenePolygon(vertices, owner));
    }

    List<ScenePoint3> sceneVertices = polygons.SelectMany(static polygon => polygon.Vertices).ToList();
    // The camera sits over the centroid of all vertices, 1000 units before the smallest z.
    ScenePoint3 camera = new ScenePoint3(
      sceneVertices.Average(static vertex => vertex.X),
      sceneVertices.Average(static vertex => vertex.Y),
      sceneVertices.Min(static vertex => vertex.Z) - 1000.0);
    // The list returned may hold more polygons than went in; the extra pieces are new ScenePolygon
    // instances tagged with their box.
    IReadOnlyList<ScenePolygon> ordered = SceneBsp.BackToFront(polygons, camera, 1e-06);
    // If the polygons come back the same and in the same order, the sort changed nothing and the
    // normal painting is kept.
    if (ordered.Count == polygons.Count)
    {
      bool sameOrder = true;
      for (int i = 0; i < ordered.Count; i++)
      {
        if (!ReferenceEquals(ordered[i], polygons[i]))
        {
          sameOrder = false;
          break;
        }
      }

      if (sameOrder)
      {
        return null;
      }
    }

    // Polygons from the input are told apart from pieces by reference.
    HashSet<ScenePolygon> originalPolygons = new HashSet<ScenePolygon>(polygons);
    Dictionary<BoxFrame, (BoxFrame Child, double X, double Y, double PivotX, double PivotY, double Width,
      double Height)> byChild = entries.ToDictionary(static e => e.Child, static e => e);
    List<(BoxFrame Child, double X, double Y)> result = new List<(BoxFrame Child, double X, double Y)>(ordered.Count);
    foreach (ScenePolygon polygon in ordered)
    {
      BoxFrame origin = (BoxFrame)polygon.Tag;
      (BoxFrame Child, double X, double Y, double PivotX, double PivotY, double Width, double Height) entry =
        byChild[origin];
      if (originalPolygons.Contains(polygon))
      {
        // An unsplit polygon paints the box itself at its computed position.
        result.Add((origin, entry.X, entry.Y));
        continue;
      }

      // A polygon split by the sort: paint a copy of the box clipped to its piece.
      BoxFrame slice = (BoxFrame)origin.Clone();
      // The clone is laid out fresh, because clones carry no layout state. The piece's vertices,
      // divided by z, become a pivot-relative scene clip in the same frame that Draw uses when it
      // applies SceneClip.
      slice.Layout(new Size(entry.Width + origin.Margin.Left + origin.Margin.Right
        + (origin.Alignment == BoxAlignment.Center ? 2.0 : 1.0) * (origin.contentOffsetX - origin.Margin.Left),
        origin.usedHeight));
      slice.SceneClip = polygon.Vertices
        .Select(vertex => (vertex.X / vertex.Z - entry.PivotX, entry.PivotY - vertex.Y / vertex.Z))
        .ToList();
      result.Add((slice, entry.X, entry.Y));
    }

    return result;
  }

  public override void Draw(IZeichenflaeche canvas, double originX, double originY)
  {
    ArgumentNullException.ThrowIfNull(canvas, nameof(canvas));
    // A parent BoxFrame sets X and Y to the page position of this fragment's bottom edge and then
    // draws it with origin 0.
    double absoluteX = originX + base.X;
    double absoluteY = originY + base.Y;
    // A fragment without a finite position or size paints nothing.
    if (!(double.IsFinite(absoluteX) && double.IsFinite(absoluteY) &&
          double.IsFinite(this.usedHeight) && double.IsFinite(this.usedWidth)))
    {
      return;
    }

    // Border box of this fragment.
    double topMargin = this.isContinuation ? 0.0 : this.Margin.Top;
    // The margins lie outside the border box: the top one only on the first fragment, the bottom
    // one only on the final fragment.
    double bottomMargin = this.isFinalFragment ? this.Margin.Bottom : 0.0;
    double boxBottom = absoluteY + bottomMargin;
    double boxTop = absoluteY + this.usedHeight - topMargin;
    double boxHeight = boxTop - boxBottom;
    double x = absoluteX + this.contentOffsetX;

    // The flat matrix is used for ordinary transformed boxes. Preserve-3d boxes take the
    // projective path instead and never get the matrix.
    bool staticMatrixTransform = !this.Preserve3dChildren && this.Transform is BoxTransform boxTransform &&
                                 boxTransform.IsFinite && this.usedWidth > 0.0 && boxHeight > 0.0;
    bool projectiveTransform = this.Preserve3dChildren && this.Projective != null &&
                               this.usedWidth > 0.0 && boxHeight > 0.0;
    // A blend mode rules out projection and is set inside the outer save.
    bool blendMode = this.BlendMode != null;
    // For an empty border box these flags stay false, so nothing is transformed, projected or
    // clipped.
    bool clipShapeBox = this.ClipPathShape is not null && this.usedWidth > 0.0 && boxHeight > 0.0;
    double transformPivotX = x + Math.Clamp(this.TransformOriginX, -10.0, 10.0) * this.usedWidth;
    double transformPivotY = boxBottom + (1.0 - Math.Clamp(this.TransformOriginY, -10.0, 10.0)) * boxHeight;

    // Radii are resolved only for a box that is both the first and the final fragment, so split
    // fragments keep square corners.
    double[] radii = !this.isContinuation && this.isFinalFragment
      ? this.ResolveCornerRadii(this.usedWidth, boxHeight)
      : null;
    // roundedOwn holds only when at least one corner radius is positive after clamping.
    bool roundedOwn = radii != null && Array.Exists(radii, static radius => radius > 0.0);

    TableAreaFill fill = this.Background;
    // An image background counts as projectable only when it has no gradient, SVG or conic part.
    bool imagePass = fill is not null &&
                     fill.Image.HasValue &&
                     fill.Gradient == null &&
                     !fill.Svg.HasValue &&
                     fill.Conic is null;

    // The box is painted through its projection when everything it draws can be projected.
    bool projected = (staticMatrixTransform || projectiveTransform) && this.Projective != null && !blendMode &&
                     (this.Shadow is null || this.Shadow.Blur <= 0.0) &&
                     (this.Background is null || BoxFrame.IsPlainFill(this.Background) || imagePass) &&
                     (!this.HasAnyBorder() || this.TryGetUniformSolidBorder(out _));

    // Once the box is projected, its shadow, background, borders and outline are painted only
    // along projected contours, and the flat steps below skip them.
    List<(double X, double Y)> pathClip = null;
    if (projected && clipShapeBox)
    {
      // A clip shape that cannot be projected sends the whole box back to flat painting.
      pathClip = this.ProjectClipShape(this.ClipPathShape, x, boxBottom, this.usedWidth, boxHeight,
        transformPivotX, transformPivotY);
      if (pathClip == null)
      {
        projected = false;
      }
    }

    // This is the border-box contour, with rounded corners when there are any, relative to the
    // pivot; the background, image clip and border all share it.
    List<(double X, double Y)> outer = projected
      ? this.BorderBoxContour(x, boxBottom, this.usedWidth, boxHeight, roundedOwn ? radii : null,
          transformPivotX, transformPivotY, this.usedWidth, boxHeight)
      : null;

    // Only a matrix-transformed box whose single placed child is text tries projected glyphs.
    TextFrame singleText = staticMatrixTransform && projected &&
                           this.placed.Count == 1 && this.placed[0].Child is TextFrame singleTextFrame
      ? singleTextFrame
      : null;
    bool projectiveTextPainted = false;

    if (projected)
    {
      // Everything in this block shares one save and restore, so the clip shape and scene clip end
      // before the flat painting below.
      canvas.Save();
      if (pathClip != null)
      {
        BoxFrame.ClipPolygon(canvas, pathClip);
      }

      List<(double X, double Y)> sceneClipPoints = this.SceneClip;
      // The scene clip is stored relative to the pivot with y pointing down and is mapped back
      // into page space here.
      if (sceneClipPoints != null && sceneClipPoints.Count >= 3)
      {
        BoxFrame.ClipPolygon(canvas,
          sceneClipPoints.Select(p => (transformPivotX + p.X, transformPivotY - p.Y)).ToList());
      }

      // Shadow first, then the background on top of it.
      TableShadow boxShadow = this.Shadow;
      if (boxShadow is not null)
      {
        // The shadow contour is the border box moved by the shadow offset and projected around the
        // box's own pivot. Only unblurred shadows reach this path.
        List<(double X, double Y)> shadowPoints = this.BorderBoxContour(x + boxShadow.OffsetX,
          boxBottom + boxShadow.OffsetY, this.usedWidth, boxHeight, roundedOwn ? radii : null,
          transformPivotX, transformPivotY, this.usedWidth, boxHeight);
        List<(double X, double Y)> flatShadowPoints = this.ProjectContour(shadowPoints,
          this.usedWidth, boxHeight, transformPivotX, transformPivotY);
        if (flatShadowPoints != null)
        {
          canvas.Save();
          // Opacity is set only when it is below 1, and the inner restore ends it.
          if (boxShadow.Opacity < 1.0)
          {
            canvas.SetOpacity(boxShadow.Opacity);
          }

          canvas.SetFillColor(boxShadow.Color);
          BoxFrame.FillPolygon(canvas, flatShadowPoints);
          canvas.Restore();
        }
      }

      bool backgroundPainted = false;
      TableAreaFill colorFill = this.Background;
      // A colour background is filled as one polygon. If that polygon cannot be projected, the
      // image branch may still run.
      if (colorFill is not null && colorFill.Color is IReadOnlyList<double> backgroundColor && outer != null)
      {
        List<(double X, double Y)> fillPoints = this.ProjectContour(outer, this.usedWidth, boxHeight,
          transformPivotX, transformPivotY);
        if (fillPoints != null)
        {
          canvas.SetFillColor(backgroundColor);
          BoxFrame.FillPolygon(canvas, fillPoints);
          backgroundPainted = true;
        }
      }

      TableAreaFill imageFill = this.Background;
      // An image background is drawn only when no colour was painted, and it is clipped to the
      // projected contour when the corners are rounded.
      if (!backgroundPainted && imageFill is not null && imageFill.Image is ReadOnlyMemory<byte> image)
      {
        List<(double X, double Y)> imageClip = roundedOwn && outer != null
          ? this.ProjectContour(outer, this.usedWidth, boxHeight, transformPivotX, transformPivotY)
          : null;
        bool clipped = imageClip != null;
        if (clipped)
        {
          canvas.Save();
          BoxFrame.ClipPolygon(canvas, imageClip);
        }

        // A set Repeat tiles the image; otherwise Fit and Anchor place a single copy.
        if (imageFill.Repeat != default)
        {
          ProjectedImagePainter.TryDrawRepeated(canvas, image, imageFill.Repeat, x, boxBottom, this.usedWidth,
            boxHeight, this.Projective, transformPivotX, transformPivotY, this.usedWidth, boxHeight);
        }
        else
        {
          ProjectedImagePainter.TryDraw(canvas, image, imageFill.Fit, imageFill.Anchor, x, boxBottom,
            this.usedWidth, boxHeight, this.Projective, transformPivotX, transformPivotY, this.usedWidth, boxHeight);
        }

        if (clipped)
        {
          canvas.Restore();
        }
      }

      // A single text child is drawn with projected glyphs instead of the flat matrix.
      if (singleText != null)
      {
        (double textX, double textY) = this.ChildOrigin(absoluteX, absoluteY, this.placed[0].Top,
          this.placed[0].Height);
        // If the projected glyphs fail, the text is drawn flat under the matrix together with the
        // other children below.
        projectiveTextPainted = ProjectedTextPainter.TryDrawExact(canvas, singleText, textX, textY,
          singleText.FrameSize.Width, this.placed[0].Height, this.Projective, transformPivotX, transformPivotY,
          this.usedWidth, boxHeight);
      }

      canvas.Restore();
    }

    // One outer save covers the matrix, the blend mode and the clip shape. It is restored after
    // the overlays and before the projected borders.
    bool outerTransform = staticMatrixTransform || blendMode || clipShapeBox;
    if (outerTransform)
    {
      canvas.Save();
    }

    if (blendMode)
    {
      canvas.SetBlendMode(this.BlendMode);
    }

    if (staticMatrixTransform)
    {
      BoxTransform transform = this.Transform.Value;
      // The translation parts may depend on the box size, so they are resolved against the border
      // box.
      double e = transform.ResolveE(this.usedWidth, boxHeight);
      double f = transform.ResolveF(this.usedWidth, boxHeight);
      double a = transform.A;
      // B, C and F change sign to turn a matrix given with y pointing down into the page's y-up
      // space.
      double b = -transform.B;
      double c = -transform.C;
      double d = transform.D;
      double yTop = -f;
      // The translation keeps the pivot fixed: it is the pivot, minus the matrix applied to the
      // pivot, plus e. Example: a = d = 2 around the pivot (100, 50) gives newX -100 and newY -50,
      // and (100, 50) maps to itself.
      double newX = e + transformPivotX * (1.0 - a) - c * transformPivotY;
      double newY = yTop + transformPivotY * (1.0 - d) - b * transformPivotX;
      canvas.ConcatMatrix(a, b, c, d, newX, newY);
    }

    if (clipShapeBox)
    {
      // The flat clip shape is applied after the matrix, so it transforms together with the box.
      BoxFrame.ApplyClipShape(canvas, this.ClipPathShape, x, boxBottom, this.usedWidth, boxHeight);
    }

    TableShadow flatShadow = this.Shadow;
    if (flatShadow is not null && this.usedWidth > 0.0 && boxHeight > 0.0 && !projected)
    {
      // The flat shadow and background follow the rounded corners when there are any.
      TableFrame.DrawShadowRect(canvas, flatShadow, x, boxBottom, this.usedWidth, boxHeight,
        roundedOwn ? radii : null);
    }

    TableAreaFill flatFill = this.Background;
    if (flatFill is not null && this.usedWidth > 0.0 && boxHeight > 0.0 && !projected)
    {
      // A plain colour with rounded corners is filled directly as a path. Any other fill is
      // clipped to the rounded path, which needs its own save and restore.
      if (roundedOwn && flatFill.Color is IReadOnlyList<double> bgColor && flatFill.Gradient == null &&
          !flatFill.Image.HasValue)
      {
        canvas.SetFillColor(bgColor);
        BoxFrame.RoundedRectPath(canvas, x, boxBottom, this.usedWidth, boxHeight, radii);
        canvas.FillPath();
      }
      else if (roundedOwn)
      {
        canvas.Save();
        BoxFrame.RoundedRectPath(canvas, x, boxBottom, this.usedWidth, boxHeight, radii);
        canvas.ClipPath();
        TableFrame.FillArea(canvas, flatFill, x, boxBottom, this.usedWidth, boxHeight);
        canvas.Restore();
      }
      else
      {
        TableFrame.FillArea(canvas, flatFill, x, boxBottom, this.usedWidth, boxHeight);
      }
    }

    // Children, clipped to the border box with ClipOverflow.
    bool clipChildren = this.ClipOverflow && this.usedWidth > 0.0 && boxHeight > 0.0;
    // overflow: hidden clips only the children. The background is painted before this clip and the
    // borders after it, so neither is affected.
    if (clipChildren)
    {
      canvas.Save();
      if (roundedOwn)
      {
        BoxFrame.RoundedRectPath(canvas, x, boxBottom, this.usedWidth, boxHeight, radii);
        canvas.ClipPath();
      }
      else
      {
        canvas.ClipRectangle(x, boxBottom, this.usedWidth, boxHeight);
      }
    }

    // A non-null list is the depth-sorted paint order of a preserve-3d group, overlays included.
    List<(BoxFrame Child, double X, double Y)> flatChildren = this.FlattenPreserve3dChildren(absoluteX, absoluteY);
    if (flatChildren != null)
    {
      foreach ((BoxFrame childFlat, double childFlatX, double childFlatY) in flatChildren)
      {
        // Positions are absolute, so each child draws with origin 0. Split pieces are clones
        // positioned like their box.
        childFlat.X = childFlatX;
        childFlat.Y = childFlatY;
        childFlat.Draw(canvas, 0.0, 0.0);
      }
    }
    else
    {
      foreach ((LayoutObject childDraw, double childTop, double childHeight) in this.placed)
      {
        (double childAbsoluteX, double childAbsoluteY) = this.ChildOrigin(absoluteX, absoluteY, childTop, childHeight);
        childDraw.X = childAbsoluteX;
        childDraw.Y = childAbsoluteY;
        // The single text child is skipped only when it was already painted with projected glyphs.
        if (!(projectiveTextPainted) || !ReferenceEquals(childDraw, singleText))
        {
          childDraw.Draw(canvas, 0.0, 0.0);
        }
      }
    }

    if (clipChildren)
    {
      canvas.Restore();
    }

    if (!projected)
    {
      // A uniform double border wins even over rounded corners and is drawn as square rectangles.
      // A uniform solid border follows the rounded path, and every other case strokes the sides
      // one by one.
      if (this.usedWidth > 0.0 && boxHeight > 0.0 && this.TryGetUniformDoubleBorder(out TableLineStyle doubleBorder))
      {
        BoxFrame.DrawDoubleBorder(canvas, doubleBorder, x, boxBottom, this.usedWidth, boxHeight);
      }
      else if (roundedOwn && this.TryGetUniformSolidBorder(out TableLineStyle roundBorder))
      {
        BoxFrame.DrawRoundedBorder(canvas, roundBorder, x, boxBottom, this.usedWidth, boxHeight, radii);
      }
      else
      {
        this.DrawSideBorders(canvas, x, boxBottom, this.usedWidth, boxHeight);
      }
    }

    // Outline: a rectangle outside the border box.
    TableLineStyle flatOutline = this.Outline;
    if (flatOutline is not null && flatOutline.IsVisible && this.usedWidth > 0.0 && boxHeight > 0.0 && !projected)
    {
      // The stroke is centred on the path, so half its width is added. Example: offset 2 and width
      // 4 expand the rectangle by 4, and the stroke covers 2 to 6 outside the border box.
      double off = this.OutlineOffset + flatOutline.Width / 2.0;
      canvas.SetStrokeColor(flatOutline.Color ?? new GrayscaleColor<double>(0.0));
      canvas.SetLineWidth(flatOutline.Width);
      canvas.DrawRectangle(x - off, boxBottom - off, this.usedWidth + 2.0 * off, boxHeight + 2.0 * off, false,
        true);
    }

    // Positioned overlay children, painted after the normal flow.
    if (this.overlays.Count > 0 && !this.isContinuation && this.usedWidth > 0.0 && boxHeight > 0.0 &&
        flatChildren == null)
    {
      // Overlays are skipped on continuations, and also when the preserve-3d sort has already
      // drawn them.
      foreach (Overlay overlay in this.overlays)
      {
        // Each overlay is measured at unlimited height and then laid out at that height; an
        // infinite measure becomes 0.
        double h = overlay.Child.Layout(new Size(overlay.Width, double.PositiveInfinity)).NeededSize.Height;
        double useHeight = double.IsFinite(h) ? h : 0.0;
        overlay.Child.Layout(new Size(overlay.Width, useHeight));
        double overlayX = x + (overlay.Left ?? this.usedWidth - overlay.Right.GetValueOrDefault() - overlay.Width);
        double overlayY;
        if (overlay.Top is double top)
        {
          overlayY = boxTop - top - useHeight;
        }
        else if (overlay.Bottom is double bottom)
        {
          overlayY = boxBottom + bottom;
        }
        else
        {
          overlayY = boxTop - useHeight;
        }

        // The overlay's own X and Y are reset so that the computed position alone places it.
        overlay.Child.X = 0.0;
        overlay.Child.Y = 0.0;
        overlay.Child.Draw(canvas, overlayX, overlayY);
      }
    }

    if (outerTransform)
    {
      canvas.Restore();
    }

    // Projected border and outline are stroked along their projected contours.
    if (projected && (outer != null || (this.Outline is not null && this.Outline.IsVisible)))
    {
      // Projected borders and the outline are painted last, outside the matrix, with the same clip
      // shape and scene clip as the projected background.
      canvas.Save();
      if (pathClip != null)
      {
        BoxFrame.ClipPolygon(canvas, pathClip);
      }

      List<(double X, double Y)> borderSceneClip = this.SceneClip;
      if (borderSceneClip != null && borderSceneClip.Count >= 3)
      {
        BoxFrame.ClipPolygon(canvas,
          borderSceneClip.Select(p => (transformPivotX + p.X, transformPivotY - p.Y)).ToList());
      }

      // A non-uniform border never reaches this point, because projection requires either no
      // border or a uniform solid one.
      if (this.TryGetUniformSolidBorder(out TableLineStyle border) && outer != null)
      {
        List<(double X, double Y)> borderPoints = this.ProjectContour(outer, this.usedWidth, boxHeight,
          transformPivotX, transformPivotY);
        if (borderPoints != null)
        {
          canvas.SetStrokeColor(border.Color ?? new GrayscaleColor<double>(0.0));
          canvas.SetLineWidth(border.Width);
          BoxFrame.StrokePolygon(canvas, borderPoints);
        }
      }

      TableLineStyle projectedOutline = this.Outline;
      if (projectedOutline is not null && projectedOutline.IsVisible)
      {
        // The outline rectangle grows as in flat painting but keeps square corners, and it is
        // projected with the border box's size.
        double off = this.OutlineOffset + projectedOutline.Width / 2.0;
        List<(double X, double Y)> outlineContour = this.BorderBoxContour(x - off, boxBottom - off,
          this.usedWidth + 2.0 * off, boxHeight + 2.0 * off, null, transformPivotX, transformPivotY,
          this.usedWidth, boxHeight);
        List<(double X, double Y)> outlinePoints = this.ProjectContour(outlineContour, this.usedWidth, boxHeight,
          transformPivotX, transformPivotY);
        if (outlinePoints != null)
        {
          canvas.SetStrokeColor(projectedOutline.Color ?? new GrayscaleColor<double>(0.0));
          canvas.SetLineWidth(projectedOutline.Width);
          BoxFrame.StrokePolygon(canvas, outlinePoints);
        }
      }

      canvas.Restore();
    }
  }

  private bool HasAnyBorder()
  {
    // Any non-null side counts, even an invisible one, so such a box still needs a uniform solid
    // border to be projected.
    return this.BorderTop is not null || this.BorderRight is not null || this.BorderBottom is not null ||
           this.BorderLeft is not null;
  }

  private static bool IsPlainFill(TableAreaFill fill)
  {
    // Plain means a colour or nothing: no gradient, image, SVG or conic fill.
    return fill.Gradient == null && fill.Image == null && fill.Svg == null && fill.Conic is null;
  }

  /// <summary>
  /// The border box contour relative to the transform pivot (y pointing down): a rectangle without
  /// radii, otherwise with rounded corners flattened for the projection.
  /// </summary>
  private List<(double X, double Y)> BorderBoxContour(double left, double bottom, double boxWidth, double boxHeight,
    double[] radii, double pivotX, double pivotY, double projectionWidth, double projectionHeight)
  {
    List<(double X, double Y)> points;
    double right = left + boxWidth;
    double top = bottom + boxHeight;
    // Without positive radii, the four corners are returned directly, starting at the bottom-left.
    if (radii == null || !Array.Exists(radii, static radius => radius > 0.0))
    {
      return new List<(double X, double Y)>(4)
      {
        ToLocal(left, bottom), ToLocal(right, bottom), ToLocal(right, top), ToLocal(left, top)
      };
    }

    // Going by the points, radii[0] rounds the top-left corner, radii[1] the top-right, radii[2]
    // the bottom-right and radii[3] the bottom-left.
    double radiusLeft = radii[0];
    double radiusBottom = radii[1];
    double radiusRight = radii[2];
    double radiusTop = radii[3];
    // The contour starts on the bottom edge just after the bottom-left corner and runs
    // counter-clockwise on the page: bottom-right, top-right, top-left, then back through
    // bottom-left.
    points = new List<(double X, double Y)>
    {
      ToLocal(left + radiusTop, bottom)
    };
    points.Add(ToLocal(right - radiusRight, bottom));
    // 0.5522847498307936 is the cubic Bézier control-point factor for a quarter circle, the same
    // one RoundedRectPath uses.
    CurveTo(ToLocal(right - radiusRight + 0.5522847498307936 * radiusRight, bottom),
      ToLocal(right, bottom + radiusRight - 0.5522847498307936 * radiusRight),
      ToLocal(right, bottom + radiusRight));
    points.Add(ToLocal(right, top - radiusBottom));
    CurveTo(ToLocal(right, top - radiusBottom + 0.5522847498307936 * radiusBottom),
      ToLocal(right - radiusBottom + 0.5522847498307936 * radiusBottom, top),
      ToLocal(right - radiusBottom, top));
    points.Add(ToLocal(left + radiusLeft, top));
    CurveTo(ToLocal(left + radiusLeft - 0.5522847498307936 * radiusLeft, top),
      ToLocal(left, top - radiusLeft + 0.5522847498307936 * radiusLeft),
      ToLocal(left, top - radiusLeft));
    points.Add(ToLocal(left, bottom + radiusTop));
    CurveTo(ToLocal(left, bottom + radiusTop - 0.5522847498307936 * radiusTop),
      ToLocal(left + radiusTop - 0.5522847498307936 * radiusTop, bottom),
      ToLocal(left + radiusTop, bottom));

    return points;

    (double X, double Y) ToLocal(double px, double py) => (px - pivotX, -(py - pivotY));

    // Each curve is flattened by the projection starting from the last point, so the contour
    // becomes a polyline. This requires Projective to be set.
    void CurveTo((double X, double Y) c1, (double X, double Y) c2, (double X, double Y) end) =>
      points.AddRange(this.Projective.FlattenCubicForProjection(points[^1], c1, c2, end, projectionWidth,
        projectionHeight, 0.1, 10));
  }

  /// <summary>Projects a pivot-relative contour and converts it to page coordinates.</summary>
  private List<(double X, double Y)> ProjectContour(IReadOnlyList<(double X, double Y)> relativePoints, double w, double h,
    double cx, double cy)
  {
    // The projection clips and maps the contour. If fewer than three points are left, nothing can
    // be painted and callers skip that step.
    List<(double X, double Y)> projected = this.Projective.ProjectClippedPolygon(relativePoints, w, h);
    if (projected == null || projected.Count < 3)
    {
      return null;
    }

    List<(double X, double Y)> result = new List<(double X, double Y)>(projected.Count);
    foreach ((double u, double v) in projected)
    {
      // Maps from pivot-relative coordinates with y down back to page space with y up.
      result.Add((cx + u, cy - v));
    }

    return result;
  }

  private static void TracePolygon(IZeichenflaeche canvas, List<(double X, double Y)> points)
  {
    // This needs at least one point; the callers pass contours already checked to have three.
    canvas.MoveTo(points[0].X, points[0].Y);
    for (int i = 1; i < points.Count; i++)
    {
      canvas.LineTo(points[i].X, points[i].Y);
    }

    canvas.ClosePath();
  }

  private static void FillPolygon(IZeichenflaeche canvas, List<(double X, double Y)> points)
  {
    BoxFrame.TracePolygon(canvas, points);
    canvas.FillPath();
  }

  private static void StrokePolygon(IZeichenflaeche canvas, List<(double X, double Y)> points)
  {
    BoxFrame.TracePolygon(canvas, points);
    canvas.StrokePath();
  }

  private static void ClipPolygon(IZeichenflaeche canvas, List<(double X, double Y)> points)
  {
    BoxFrame.TracePolygon(canvas, points);
    canvas.ClipPath();
  }

  private static void ApplyClipShape(IZeichenflaeche canvas, ClipShape shape, double x, double bottom, double w,
    double totalHeight)
  {
    ClipShapeRenderer.Apply(canvas, shape, x, bottom, w, totalHeight);
  }

  /// <summary>The clip-path shape as a projected contour in page coordinates.</summary>
  private List<(double X, double Y)> ProjectClipShape(ClipShape shape, double left, double bottom, double boxWidth,
    double boxHeight, double pivotX, double pivotY)
  {
    List<(double X, double Y)> result = null;
    switch (shape.Kind)
    {
      case ClipShapeKind.Inset:
        if (shape.Values.Count >= 4)
        {
          // Inset values are top, right, bottom, left. Percentages for top and bottom use the
          // height, those for left and right the width. Example: a 200 by 100 box with 10% top and
          // 10% left is inset by 10 from the top and 20 from the left.
          double insetTop = shape.IsPercent[0] ? shape.Values[0] * boxHeight : shape.Values[0];
          double insetRight = shape.IsPercent[1] ? shape.Values[1] * boxWidth : shape.Values[1];
          double insetBottom = shape.IsPercent[2] ? shape.Values[2] * boxHeight : shape.Values[2];
          double insetLeft = shape.IsPercent[3] ? shape.Values[3] * boxWidth : shape.Values[3];
          double x = left + insetLeft;
          double y = bottom + insetBottom;
          // Insets larger than the box leave an empty rectangle.
          double w = Math.Max(0.0, boxWidth - insetLeft - insetRight);
          double h = Math.Max(0.0, boxHeight - insetTop - insetBottom);
          result = new List<(double X, double Y)>(4)
          {
            ToLocal(x, y), ToLocal(x + w, y), ToLocal(x + w, y + h), ToLocal(x, y + h)
          };
        }

        break;
      case ClipShapeKind.Circle:
        if (shape.Values.Count >= 3)
        {
          // A percentage radius uses the shorter side. The centre's y is given from the top and is
          // turned into a page y.
          double r = shape.IsPercent[0] ? shape.Values[0] * Math.Min(boxWidth, boxHeight) : shape.Values[0];
          double cx = left + (shape.IsPercent[1] ? shape.Values[1] * boxWidth : shape.Values[1]);
          double top = shape.IsPercent[2] ? shape.Values[2] * boxHeight : shape.Values[2];
          double cy = bottom + (boxHeight - top);
          List<(double X, double Y)> circle = new List<(double X, double Y)>
          {
            ToLocal(cx + r, cy)
          };
          // The circle is built from four Bézier quarters starting at its rightmost point, each
          // flattened by the projection.
          CircleCurveTo(ToLocal(cx + r, cy + 0.5522847498307936 * r),
            ToLocal(cx + 0.5522847498307936 * r, cy + r),
            ToLocal(cx, cy + r));
          CircleCurveTo(ToLocal(cx - 0.5522847498307936 * r, cy + r),
            ToLocal(cx - r, cy + 0.5522847498307936 * r),
            ToLocal(cx - r, cy));
          CircleCurveTo(ToLocal(cx - r, cy - 0.5522847498307936 * r),
            ToLocal(cx - 0.5522847498307936 * r, cy - r),
            ToLocal(cx, cy - r));
          CircleCurveTo(ToLocal(cx + 0.5522847498307936 * r, cy - r),
            ToLocal(cx + r, cy - 0.5522847498307936 * r),
            ToLocal(cx + r, cy));
          result = circle;

          void CircleCurveTo((double X, double Y) c1, (double X, double Y) c2, (double X, double Y) end) =>
            circle.AddRange(this.Projective.FlattenCubicForProjection(circle[^1], c1, c2, end, boxWidth, boxHeight,
              0.1, 10));
        }

        break;
      case ClipShapeKind.Polygon:
        // Polygon values are pairs of x and top, and at least three points are needed.
        if (shape.Values.Count >= 6 && shape.Values.Count % 2 == 0)
        {
          List<(double X, double Y)> pts = new List<(double X, double Y)>();
          for (int i = 0; i + 1 < shape.Values.Count; i += 2)
          {
            double x = left + (shape.IsPercent[i] ? shape.Values[i] * boxWidth : shape.Values[i]);
            double top = shape.IsPercent[i + 1] ? shape.Values[i + 1] * boxHeight : shape.Values[i + 1];
            double cy = bottom + (boxHeight - top);
            pts.Add(ToLocal(x, cy));
          }

          result = pts;
        }

        break;
    }

    // An unknown kind or too few values leaves the result null, which makes Draw paint the box
    // flat.
    if (result != null)
    {
      return this.ProjectContour(result, boxWidth, boxHeight, pivotX, pivotY);
    }

    return null;

    (double X, double Y) ToLocal(double px, double py) => (px - pivotX, -(py - pivotY));
  }

  /// <summary>True when all four borders are the same visible solid line.</summary>
  private bool TryGetUniformSolidBorder(out TableLineStyle style)
  {
    // A match needs the same instance on all four sides, as SetBorder sets it. Equal but separate
    // styles fall back to drawing the sides one by one.
    style = this.BorderTop ?? TableLineStyle.None;
    TableLineStyle own = this.BorderTop;
    return own is not null && own.IsVisible && own.ColorSpace is null && own.Dash == TableLineDash.Solid &&
           ReferenceEquals(this.BorderTop, this.BorderRight) && ReferenceEquals(this.BorderTop, this.BorderBottom) &&
           ReferenceEquals(this.BorderTop, this.BorderLeft);
  }

  /// <summary>True when all four borders are the same visible double line.</summary>
  private bool TryGetUniformDoubleBorder(out TableLineStyle style)
  {
    style = this.BorderTop ?? TableLineStyle.None;
    TableLineStyle own = this.BorderTop;
    // This is the same test as TryGetUniformSolidBorder, made for the Double dash.
    return own is not null && own.IsVisible && own.ColorSpace is null && own.Dash == TableLineDash.Double &&
           ReferenceEquals(this.BorderTop, this.BorderRight) && ReferenceEquals(this.BorderTop, this.BorderBottom) &&
           ReferenceEquals(this.BorderTop, this.BorderLeft);
  }

  private static void DrawDoubleBorder(IZeichenflaeche canvas, TableLineStyle style, double x, double bottom, double w,
    double totalHeight)
  {
    double outerW = style.Width;
    // The width is split into thirds: two strokes of a third each, centred at one sixth and five
    // sixths inside the edge. Example: width 6 gives strokes of 2 covering 0 to 2 and 4 to 6, with
    // a gap of 2 between them.
    double lineWidth = outerW / 3.0;
    canvas.SetStrokeColor(style.Color ?? new GrayscaleColor<double>(0.0));
    canvas.SetLineWidth(lineWidth);
    double inset0 = outerW / 6.0;
    canvas.DrawRectangle(x + inset0, bottom + inset0, w - 2.0 * inset0,
      totalHeight - 2.0 * inset0, false, true);
    double inset1 = 5.0 * outerW / 6.0;
    // The inner rectangle is drawn only while it keeps a positive size.
    if (w - 2.0 * inset1 > 0.0 && totalHeight - 2.0 * inset1 > 0.0)
    {
      canvas.DrawRectangle(x + inset1, bottom + inset1, w - 2.0 * inset1,
        totalHeight - 2.0 * inset1, false, true);
    }
  }

  private static void DrawRoundedBorder(IZeichenflaeche canvas, TableLineStyle style, double x, double bottom, double w,
    double totalHeight, double[] radii)
  {
    // Without a colour the stroke uses gray level 0, as the other borders do. The stroke is
    // centred on the border-box edge.
    IReadOnlyList<double> color = style.Color;
    if (color != null)
    {
      canvas.SetStrokeColor(color);
    }
    else
    {
      canvas.SetStrokeColor((IReadOnlyList<double>)new GrayscaleColor<double>(0.0));
    }

    canvas.SetLineWidth(style.Width);
    BoxFrame.RoundedRectPath(canvas, x, bottom, w, totalHeight, radii);
    canvas.StrokePath();
  }

  /// <summary>
  /// Corner radii in points for a box of the given size: percentages first, then per-corner points,
  /// then <see cref="CornerRadius"/>; each limited to half the shorter side.
  /// </summary>
  private double[] ResolveCornerRadii(double w, double totalHeight)
  {
    // cube is the shorter side: percentages are taken from it, and every radius is capped at half
    // of it.
    double cube = Math.Min(w, totalHeight);
    double half = cube / 2.0;
    double[] @out = new double[4];
    for (int i = 0; i < 4; i++)
    {
      double pct;
      double[] bp = this.CornerRadiiPercent;
      pct = bp is not null && i < bp.Length ? bp[i] : 0.0;
      double bpoints;
      double[] b = this.CornerRadiiPoints;
      // A negative or missing per-corner point value falls back to CornerRadius.
      bpoints = b is not null && i < b.Length && b[i] >= 0.0 ? b[i] : this.CornerRadius;
      double radius = pct > 0.0 ? pct * cube : bpoints;
      // Example: on a 200 by 80 box, 25% gives 20 and a 50-point radius is capped at 40.
      // Non-finite or non-positive radii become 0.
      @out[i] = double.IsFinite(radius) && radius > 0.0 ? Math.Min(radius, half) : 0.0;
    }

    return @out;
  }

  /// <summary>
  /// Traces a rectangle with rounded corners as one closed path; each corner is a cubic Bézier
  /// quarter circle.
  /// </summary>
  public static void RoundedRectPath(IZeichenflaeche canvas, double left, double bottom, double width, double height, double[] radii)
  {
    double right = left + width;
    double top = bottom + height;
    double radiusLeft = radii[0];
    double radiusBottom = radii[1];
    double radiusRight = radii[2];
    double radiusTop = radii[3];

    // This path uses the same start and corner order as BorderBoxContour, but it is drawn with
    // real Bézier curves in page space.
    canvas.MoveTo(left + radiusTop, bottom);
    canvas.LineTo(right - radiusRight, bottom);
    canvas.CurveTo(right - radiusRight + 0.5522847498307936 * radiusRight, bottom,
      right, bottom + radiusRight - 0.5522847498307936 * radiusRight,
      right, bottom + radiusRight);
    canvas.LineTo(right, top - radiusBottom);
    canvas.CurveTo(right, top - radiusBottom + 0.5522847498307936 * radiusBottom,
      right - radiusBottom + 0.5522847498307936 * radiusBottom, top, right - radiusBottom, top);
    canvas.LineTo(left + radiusLeft, top);
    canvas.CurveTo(left + radiusLeft - 0.5522847498307936 * radiusLeft, top,
      left, top - radiusLeft + 0.5522847498307936 * radiusLeft, left, top - radiusLeft);
    canvas.LineTo(left, bottom + radiusTop);
    canvas.CurveTo(left, bottom + radiusTop - 0.5522847498307936 * radiusTop,
      left + radiusTop - 0.5522847498307936 * radiusTop, bottom, left + radiusTop, bottom);
    canvas.ClosePath();
  }

  /// <summary>
  /// Draws the four border sides separately; the top side is left out on continuation fragments and
  /// the bottom side on fragments that continue on the next page.
  /// </summary>
  private void DrawSideBorders(IZeichenflaeche canvas, double left, double bottom, double w, double h)
  {
    // An empty box draws no sides.
    if (w <= 0.0 || h <= 0.0)
    {
      return;
    }

    double right = left + w;
    double top = bottom + h;
    TableLinePainter painter = new TableLinePainter();
    // The top side is drawn only on the first fragment and the bottom side only on the final one;
    // the left and right sides are drawn on every fragment.
    if (!(this.isContinuation))
    {
      painter.Add(left, top, right, top, 1, this.BorderTop);
    }

    if (this.isFinalFragment)
    {
      painter.Add(left, bottom, right, bottom, 1, this.BorderBottom);
    }

    painter.Add(left, bottom, left, top, 1, this.BorderLeft);
    painter.Add(right, bottom, right, top, 1, this.BorderRight);
    painter.Paint(canvas);
  }

  public override void EmitLinks(IZeichenflaeche canvas, ISprungziele ziele, int pageIndex, double originX, double originY,
    DrawCollectors collectors = null)
  {
    // The box's own links come first, then the placed children, positioned exactly as Draw
    // positions them. Overlays are not visited.
    base.EmitLinks(canvas, ziele, pageIndex, originX, originY, collectors);
    double absoluteX = originX + base.X;
    double absoluteY = originY + base.Y;
    if (!(double.IsFinite(absoluteX) && double.IsFinite(absoluteY)))
    {
      return;
    }

    foreach ((LayoutObject child, double childTop, double childHeight) in this.placed)
    {
      (double childAbsoluteX, double childAbsoluteY) = this.ChildOrigin(absoluteX, absoluteY, childTop, childHeight);
      // Setting X and Y here, as Draw does, means the child links get their positions even when
      // EmitLinks runs without a prior Draw.
      child.X = childAbsoluteX;
      child.Y = childAbsoluteY;
      child.EmitLinks(canvas, ziele, pageIndex, 0.0, 0.0, collectors);
    }
  }

  /// <summary>An absolutely positioned child added with <see cref="AddRelativeOverlay"/>.</summary>
  private sealed record Overlay(LayoutObject Child, double? Left, double? Top, double? Right, double? Bottom,
    double Width);

  /// <summary>
  /// Result of packing children into one page: the placed children with their offset and height, the
  /// used height, whether the children overflowed, and the children left for the continuation.
  /// </summary>
  private readonly record struct FlowPage(List<(LayoutObject Child, double Top, double Height)> Placed, double Height,
    bool Overflowed, List<LayoutObject> Remainder);
}
