using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// An arbitrary rectangular region of the page usable as a text-flow column.
/// </summary>
public sealed class FlowRegion : IFlowContainer
{
    private readonly PageSize pageSize;
    private double x;
    private double y;
    private double width;
    private double height;
    private bool mirrorOnEvenPages;
    private int? insertBeforePage;
    private bool pageFootnotes;
    private double spacing;
    private readonly List<LayoutObject> objects = new();
    private readonly List<(LayoutObject Object, int PageOffset)> floatingObjects = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="FlowRegion"/> class.
    /// </summary>
    /// <param name="pageSize">The page size the region belongs to.</param>
    /// <param name="x">The horizontal offset of the left edge, in points.</param>
    /// <param name="y">The vertical offset of the top edge, in points.</param>
    /// <param name="width">The width, in points.</param>
    /// <param name="height">The height, in points.</param>
    public FlowRegion(PageSize pageSize, double x, double y, double width, double height)
    {
        this.pageSize = pageSize;
        this.X = x;
        this.Y = y;
        this.Width = width;
        this.Height = height;
    }

    /// <inheritdoc/>
    void IFlowContainer.AddObject(LayoutObject obj)
    {
        // Explicit interface forwarding to Add, so callers going through IFlowContainer get the
        // same null and anchor checks. The chaining return value is dropped.
        this.Add(obj);
    }

    /// <inheritdoc/>
    void IFlowContainer.AddFloatingObject(LayoutObject obj, int pageOffset)
    {
        // Forwards to AddFloating, so a negative page offset is rejected on this path too.
        this.AddFloating(obj, pageOffset);
    }

    /// <summary>
    /// Gets the page size the region belongs to.
    /// </summary>
    public PageSize PageSize => this.pageSize;

    /// <summary>
    /// Gets the horizontal offset of the region's left edge, in points from the
    /// left edge of the page.
    /// </summary>
    public double X
    {
        get => this.x;
        private set => this.x = value;
    }

    /// <summary>
    /// Gets the vertical offset of the region's top edge, in points from the top
    /// edge of the page.
    /// </summary>
    public double Y
    {
        get => this.y;
        private set => this.y = value;
    }

    /// <summary>
    /// Gets the region's width, in points.
    /// </summary>
    public double Width
    {
        get => this.width;
        private set => this.width = value;
    }

    /// <summary>
    /// Gets the region's height, in points.
    /// </summary>
    public double Height
    {
        get => this.height;
        private set => this.height = value;
    }

    /// <summary>
    /// Re-positions and re-sizes the region.
    /// </summary>
    /// <remarks>
    /// The objects already added to the region are kept. If a bound is rejected,
    /// nothing changes.
    /// </remarks>
    /// <param name="x">The horizontal offset of the left edge, in points.</param>
    /// <param name="y">The vertical offset of the top edge, in points.</param>
    /// <param name="width">The width, in points.</param>
    /// <param name="height">The height, in points.</param>
    public void SetBounds(double x, double y, double width, double height)
    {
        // Every argument is checked before any field is written, in the order x, y, width, height.
        // The exception names the first argument that fails.
        if (!double.IsFinite(x))
        {
            throw new ArgumentOutOfRangeException(nameof(x), x, "X must be a finite number.");
        }

        if (!double.IsFinite(y))
        {
            throw new ArgumentOutOfRangeException(nameof(y), y, "Y must be a finite number.");
        }

        // Zero is rejected along with negatives. IsFinite also catches NaN, which would otherwise
        // pass this test because NaN <= 0 is false.
        if (!double.IsFinite(width) || width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), width, "Width must be a finite number greater than zero.");
        }

        if (!double.IsFinite(height) || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height), height, "Height must be a finite number greater than zero.");
        }

        double newX = x;
        double newY = y;
        double newWidth = width;
        double newHeight = height;

        // Only now commit: nothing above mutated state, so a rejected bound
        // leaves the region exactly as it was.
        this.X = newX;
        this.Y = newY;
        this.Width = newWidth;
        this.Height = newHeight;
    }

    /// <summary>
    /// Gets or sets a value indicating that this region's horizontal position is
    /// mirrored on even-numbered pages: placed as if its left and right margins
    /// were swapped.
    /// </summary>
    public bool MirrorOnEvenPages
    {
        get => this.mirrorOnEvenPages;
        set => this.mirrorOnEvenPages = value;
    }

    /// <summary>
    /// Gets the effective horizontal offset of this region's left edge on the
    /// page at the given zero-based page index, applying
    /// <see cref="MirrorOnEvenPages"/> when set and <paramref name="pageIndex"/>
    /// is an even-numbered page (one-based even).
    /// </summary>
    /// <remarks>
    /// Because the page index starts at zero, the zero-based index is odd exactly
    /// when the one-based page number is even.
    /// </remarks>
    /// <param name="pageIndex">The zero-based index of the page the region is on.</param>
    /// <returns>The horizontal offset of the left edge, in points.</returns>
    public double XOnPage(int pageIndex)
    {
        // Only odd zero-based indices, which are one-based even pages, are mirrored. For a
        // negative index the remainder is 0 or -1 and never 1, so a negative index is never
        // mirrored.
        if (!this.MirrorOnEvenPages || pageIndex % 2 != 1)
        {
            return this.X;
        }

        // Reflects the region across the page's vertical centre line. Example: on a page 600
        // points wide, X 50 and Width 200 give 350, so the right edge sits 50 points from the
        // page's right edge, as the left edge did from the left.
        return this.PageSize.WidthPoints - this.X - this.Width;
    }

    /// <summary>
    /// Gets or sets a zero-based page index before which the flow, once it
    /// overflows this region, is to break to a fresh page.
    /// </summary>
    public int? InsertBeforePage
    {
        get => this.insertBeforePage;
        set => this.insertBeforePage = value;
    }

    /// <summary>
    /// Gets or sets a value indicating whether a footnote referenced from this
    /// region is stacked at this region's own foot rather than in the
    /// page-level footnote area.
    /// </summary>
    public bool PageFootnotes
    {
        get => this.pageFootnotes;
        set => this.pageFootnotes = value;
    }

    /// <summary>
    /// Gets or sets additional vertical spacing between flowed blocks within this
    /// region.
    /// </summary>
    public double Spacing
    {
        get => this.spacing;
        set => this.spacing = value;
    }

    /// <summary>
    /// Gets the objects flowed into this region, in order.
    /// </summary>
    public IReadOnlyList<LayoutObject> Objects => this.objects;

    /// <summary>
    /// Adds an object to the end of the region, after anything added before it.
    /// </summary>
    /// <param name="obj">The object to add.</param>
    /// <returns>This region, to support chained calls.</returns>
    public FlowRegion Add(LayoutObject obj)
    {
        // Must run before the wrap test below, which reads obj.TextWrap.
        ArgumentNullException.ThrowIfNull(obj);

        // A wrapping block cannot be placed without an anchor placement. The check runs before the
        // list is touched, so a rejected object is never stored.
        if (obj.TextWrap.IsActive && obj.AnchorPlacement is null)
        {
            throw new ArgumentException(
                "An anchored block needs an anchor placement - call WithAnchor to construct the block with one.",
                nameof(obj));
        }

        // Duplicates are allowed, so adding the same object twice stores two entries.
        this.objects.Add(obj);
        return this;
    }

    /// <summary>
    /// Adds a float-clear marker to the end of the region, after anything added
    /// before it.
    /// </summary>
    /// <returns>This region, to support chained calls.</returns>
    public FlowRegion ClearFloats()
    {
        // The marker goes into the same ordered list as the content. It takes effect at this exact
        // point in the flow and shows up in Objects.
        this.objects.Add(new FloatClearMarker());
        return this;
    }

    /// <summary>
    /// Gets the floating objects placed against this region, in the order they
    /// were added.
    /// </summary>
    public IReadOnlyList<(LayoutObject Object, int PageOffset)> FloatingObjects => this.floatingObjects;

    /// <summary>
    /// Adds a floating object to the region rather than flowing text into it,
    /// to be placed on the page <paramref name="pageOffset"/> pages after the
    /// one the region lands on.
    /// </summary>
    /// <param name="obj">The object to float.</param>
    /// <param name="pageOffset">
    /// How many pages after the region's own page this object is placed;
    /// <c>0</c> puts it on the same page as the region itself.
    /// </param>
    /// <returns>This region, to support chained calls.</returns>
    public FlowRegion AddFloating(LayoutObject obj, int pageOffset = 0)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // Zero is allowed and means the region's own page.
        ArgumentOutOfRangeException.ThrowIfNegative(pageOffset);

        // Kept apart from Objects, so floating objects take no part in the order of flowed content
        // or float-clear markers.
        this.floatingObjects.Add((obj, pageOffset));
        return this;
    }
}
