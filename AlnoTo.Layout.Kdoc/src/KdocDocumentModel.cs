/*
 * Holds a mutable per-page model plus immutable records for PPTX slide data. A KdocPage gathers
 * page settings, content lists and master-item overrides, and can carry separate Visio, PPTX or
 * IDML info objects.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

using AlnoTo.Layout;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Record equality compares SlideIndices by list reference, not by its contents.
/// </summary>
public sealed record KdocPptxSection(string Name, System.Collections.Generic.IReadOnlyList<int> SlideIndices);public sealed record KdocMasterItem(string Name, KdocObject Object);
/// <summary>
/// Each list property is get-only and initialized, so it is never null and callers add to it rather
/// than replace it; unassigned reference properties stay null.
/// </summary>
public sealed class KdocPage
{
    public bool Spread { get; set; }
    public int? Rotation { get; set; }
    public KdocBleed Bleed { get; set; }
    public KdocBleed Pasteboard { get; set; }
    public string MasterPage { get; set; }
    public List<string> HiddenMasterItems { get; } = new();
    public List<KdocMasterItem> MasterItemOverrides { get; } = new();
    public KdocVisioPageInfo VisioInfo { get; set; }
    public KdocPptxSlideInfo PptxInfo { get; set; }
    public KdocIdmlPageInfo IdmlInfo { get; set; }
    public List<KdocObject> Objects { get; } = new();
    public List<KdocAnnotation> Annotations { get; } = new();
    public List<KdocRedactionMark> RedactionMarks { get; } = new();
    public List<KdocSignatureField> SignatureFields { get; } = new();
    public List<KdocGuide> Guides { get; } = new();
    /// <summary>
    /// A page whose Size is never assigned is A4.
    /// </summary>
    public PageSize Size { get; set; } = PageSize.A4;
}
/// <summary>
/// Comments is always an empty list to start; the other members start as null, false or 0.
/// </summary>
public sealed class KdocPptxSlideInfo
{
    public List<KdocPptxComment> Comments { get; } = new();

    // PPTX slideshow semantics
    public string Notes { get; set; }
    public bool Hidden { get; set; }
    public int LayoutIndex { get; set; }
    public string TransitionXml { get; set; }
    public string TimingXml { get; set; }
    public string BackgroundFillHex { get; set; }
}
// PPTX layout/placeholder types as value-semantic records.
public sealed record KdocPptxLayout(string Name, string LayoutType, List<KdocPptxPlaceholder> Placeholders);
public sealed record KdocPptxComment(string Author, string Text);
public sealed record KdocPptxShapeInfo(string PlaceholderType, int PlaceholderIndex, bool InheritsFrame);
/// <summary>
/// All fields are strings or numbers, so placeholders with equal fields compare equal.
/// </summary>
public sealed record KdocPptxPlaceholder(string Type, int Index, double XPt, double YPt, double WidthPt, double HeightPt);
