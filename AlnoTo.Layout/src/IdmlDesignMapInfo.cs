using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>Design-map stage information extracted from IDML spread and page parts.</summary>
public sealed class IdmlObjectInfo
{
    /// <summary>Gets or sets the page item identifier owning the structured text object.</summary>
    public string? Self { get; set; }

    /// <summary>Gets or sets the referenced story identifier.</summary>
    public string? StoryId { get; set; }

    /// <summary>Gets or sets the previous linked text frame identifier.</summary>
    public string? PreviousTextFrame { get; set; }

    /// <summary>Gets or sets the next linked text frame identifier.</summary>
    public string? NextTextFrame { get; set; }

    /// <summary>Gets or sets the paragraph style identifier applied to the object.</summary>
    public string? ParagraphStyle { get; set; }

    /// <summary>Gets the structured condition identifiers applied to the object.</summary>
    public List<string> AppliedConditions { get; } = [];

    /// <summary>Gets or sets the object style identifier applied to the page item.</summary>
    public string? ObjectStyle { get; set; }

    /// <summary>Gets or sets the declared text frame column count.</summary>
    public int TextColumnCount { get; set; } = 1;

    /// <summary>Gets or sets the IDML text-wrap mode identifier.</summary>
    public string? TextWrapModeName { get; set; }

    /// <summary>Gets or sets the IDML text-wrap side identifier.</summary>
    public string? TextWrapSideName { get; set; }

    /// <summary>Gets or sets the linked resource URI associated with the page item.</summary>
    public string? LinkUri { get; set; }

    /// <summary>Gets a value indicating whether the structured text object entry contributes no design-map information.</summary>
    public bool IsEmpty => Self is null
        && StoryId is null
        && PreviousTextFrame is null
        && NextTextFrame is null
        && ParagraphStyle is null
        && TextColumnCount <= 1
        && AppliedConditions.Count == 0
        && ObjectStyle is null
        && TextWrapModeName is null
        && TextWrapSideName is null
        && LinkUri is null;
}

/// <summary>Structured page information extracted from an IDML spread.</summary>
public sealed class IdmlPageInfo
{
    /// <summary>Gets or sets the page identifier.</summary>
    public string? Self { get; set; }

    /// <summary>Gets or sets the spread identifier owning the page.</summary>
    public string? SpreadId { get; set; }

    /// <summary>Gets or sets the authored page name.</summary>
    public string? Name { get; set; }

    /// <summary>Gets or sets the applied master spread identifier.</summary>
    public string? AppliedMaster { get; set; }

    /// <summary>Gets a value indicating whether the structured page entry contributes no design-map information.</summary>
    public bool IsEmpty => Self is null
        && SpreadId is null
        && Name is null
        && AppliedMaster is null;
}
