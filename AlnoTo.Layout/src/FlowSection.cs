using System;

namespace AlnoTo.Layout;

/// <summary>
/// A section of a page-flow layout: a page size, margins, a column count, gutter,
/// and optionally its own running header and footer texts and page-number restart.
/// </summary>
/// <remarks>
/// Every field is <c>init</c>-only, defaulted to sensible body-page values, and
/// set through an object initializer.
/// </remarks>
public sealed record FlowSection : IEquatable<FlowSection>
{
    /// <summary>
    /// Gets the section's name.
    /// </summary>
    public string Name
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Gets the page size.
    /// </summary>
    public PageSize PageSize
    {
        get;
        init;
    } = PageSize.A4;

    /// <summary>
    /// Gets the top margin, in points.
    /// </summary>
    public double MarginTop
    {
        get;
        init;
    } = 56d;

    /// <summary>
    /// Gets the right margin, in points.
    /// </summary>
    public double MarginRight
    {
        get;
        init;
    } = 56d;

    /// <summary>
    /// Gets the bottom margin, in points.
    /// </summary>
    public double MarginBottom
    {
        get;
        init;
    } = 56d;

    /// <summary>
    /// Gets the left margin, in points.
    /// </summary>
    public double MarginLeft
    {
        get;
        init;
    } = 56d;

    /// <summary>
    /// Gets the number of columns.
    /// </summary>
    public int ColumnCount
    {
        get;
        init;
    } = 1;

    /// <summary>
    /// Gets the gap between columns, in points.
    /// </summary>
    public double ColumnGutter
    {
        get;
        init;
    } = 12d;

    /// <summary>
    /// Gets the running header and footer text, used on every page that
    /// neither <see cref="FirstPageRunningText"/> nor
    /// <see cref="EvenPageRunningText"/> overrides.
    /// </summary>
    public FlowSectionRunningText? RunningText
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the running header and footer text for the section's first page,
    /// taking the place of <see cref="RunningText"/> there.
    /// </summary>
    public FlowSectionRunningText? FirstPageRunningText
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the running header and footer text for even-numbered pages,
    /// taking the place of <see cref="RunningText"/> there.
    /// </summary>
    public FlowSectionRunningText? EvenPageRunningText
    {
        get;
        init;
    }

    /// <summary>
    /// Gets a value indicating whether the page number restarts from
    /// <see cref="StartPageNumber"/> on this section's first page instead of
    /// continuing from wherever the previous page left off.
    /// </summary>
    public bool RestartPageNumbering
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the number the page number restarts from on this section's first
    /// page when <see cref="RestartPageNumbering"/> is set; ignored otherwise.
    /// </summary>
    public int StartPageNumber
    {
        get;
        init;
    } = 1;

    /// <summary>
    /// Gets the running text for the page at a given zero-based page index:
    /// <see cref="FirstPageRunningText"/> on the section's first page,
    /// <see cref="EvenPageRunningText"/> on an even-numbered page, each only
    /// when set, and <see cref="RunningText"/> otherwise.
    /// </summary>
    /// <param name="documentPageIndex">The zero-based document page index.</param>
    /// <param name="firstPageIndex">The zero-based page index this section's run begins at.</param>
    /// <returns>The running text to use for that page.</returns>
    public FlowSectionRunningText? RunningTextFor(int documentPageIndex, int firstPageIndex)
    {
        // The first-page override is tested first. When the section begins on an even-numbered
        // page and both overrides are set, the first-page text wins.
        if (documentPageIndex == firstPageIndex && this.FirstPageRunningText is { } first)
        {
            return first;
        }

        // Parity comes from the document page index alone, regardless of the section's start,
        // RestartPageNumbering or StartPageNumber. Index 1 is page 2 and counts as even, and so
        // does index 5 in a section starting at index 4.
        if ((documentPageIndex + 1) % 2 == 0 && this.EvenPageRunningText is { } even)
        {
            return even;
        }

        // Also reached when the matching override is unset. Returns null when RunningText itself
        // is unset.
        return this.RunningText;
    }
}
