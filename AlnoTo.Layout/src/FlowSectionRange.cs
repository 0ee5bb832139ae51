using System;

namespace AlnoTo.Layout;

/// <summary>
/// Pairs a <see cref="FlowSection"/> with the number of pages it is to occupy.
/// </summary>
/// <param name="Section">
/// The section to apply.
/// </param>
/// <param name="PageCount">
/// The number of pages the section is to occupy.
/// </param>
public sealed record FlowSectionRange(FlowSection Section, int PageCount) : IEquatable<FlowSectionRange>
{
    /// <summary>
    /// Gets the section to apply.
    /// </summary>
    public FlowSection Section
    {
        get;
        init;
    } = Section;

    /// <summary>
    /// Gets the number of pages the section is to occupy.
    /// </summary>
    public int PageCount
    {
        get;
        init;
    } = PageCount;

    /// <summary>
    /// Gets the number of flow containers the section consumed.
    /// </summary>
    public int ContainerCount
    {
        // This is not a positional parameter, so the primary constructor leaves it at 0. It can
        // only be set through an object initializer or a with expression, and it takes part in
        // record equality.
        get;
        init;
    } = 0;
}
