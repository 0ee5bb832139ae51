namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// IDML-import-only page information. Values are null when the
/// document didn't originate from IDML, or the source IDML doesn't carry the
/// underlying attribute.
/// </summary>
public sealed class KdocIdmlPageInfo
{
    /// <summary>
    /// IDML <c>Self</c> id of this page (e.g. <c>u190</c>), null when the
    /// source IDML lacks a <c>Self</c> attribute on the <c>Page</c> element.
    /// </summary>
    public String? Self { get; set; }

    /// <summary>
    /// IDML <c>Self</c> id of the enclosing <c>Spread</c>. Null when the page
    /// has no spread association.
    /// </summary>
    public String? SpreadId { get; set; }

    /// <summary>
    /// IDML <c>Name</c> attribute on the page (user-set label). Null when absent or empty.
    /// </summary>
    public String? Name { get; set; }

    /// <summary>
    /// IDML <c>AppliedMaster</c> reference (e.g. <c>u197</c>, or
    /// <c>n</c> for "none"), null when no master is applied.
    /// </summary>
    public String? AppliedMaster { get; set; }
}

/// <summary>
/// IDML-import-only information about a content object, so that a
/// content object can be resolved back to its original IDML <c>Self</c> id
/// and to its applied <c>ObjectStyle</c> name.
/// </summary>
public sealed class KdocIdmlObjectInfo
{
    /// <summary>
    /// IDML <c>Self</c> id of this item (e.g. <c>"top190"</c>, <c>"u1f5"</c>),
    /// null when the source IDML lacks a <c>Self</c> attribute on the
    /// TextFrame / Rectangle / Group / etc. element.
    /// </summary>
    public String? Self { get; set; }

    /// <summary>
    /// IDML <c>ParentStory</c> id (TextFrames only), null for non-text frames.
    /// </summary>
    public String? StoryId { get; set; }

    /// <summary>IDML <c>PreviousTextFrame</c> id.</summary>
    public String? PreviousTextFrame { get; set; }

    /// <summary>IDML <c>NextTextFrame</c> id.</summary>
    public String? NextTextFrame { get; set; }

    /// <summary>IDML <c>AppliedObjectStyle</c> reference, e.g. <c>ObjectStyle/T1:1</c>, when present.</summary>
    public String? ObjectStyle { get; set; }

    /// <summary>IDML <c>ParagraphStyle</c> reference (TextFrames only), when present.</summary>
    public String? ParagraphStyle { get; set; }

    /// <summary>IDML text wrap mode name (e.g. <c>TextFlowsAroundShape</c>), when present.</summary>
    public String? TextWrapModeName { get; set; }

    /// <summary>IDML text wrap side name (e.g. <c>LeftSide</c>), when present.</summary>
    public String? TextWrapSideName { get; set; }

    /// <summary>IDML <c>AppliedConditions</c> entries. Empty when absent.</summary>
    public List<String> AppliedConditions { get; } = new();

    /// <summary>IDML <c>TextColumnCount</c> (defaults to 1).</summary>
    public Int32 TextColumnCount { get; set; } = 1;

    /// <summary>Link URI of the item, when present.</summary>
    public String? LinkUri { get; set; }
}
