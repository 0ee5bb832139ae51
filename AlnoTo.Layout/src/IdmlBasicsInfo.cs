using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>Structured project-wide IDML information that belongs to the resources layer.</summary>
public sealed record IdmlSwatchInfo(string Self, string Name, string? Space, string? Model, IReadOnlyList<double> Values);

/// <summary>Structured style metadata extracted from one IDML style part.</summary>
public sealed record IdmlStyleInfo(string Self, string Name, bool Character, string? BasedOn, string? NextStyle, IReadOnlyDictionary<string, string> Attributes);

/// <summary>Structured condition metadata extracted from a project-wide IDML resources part.</summary>
public sealed record IdmlConditionInfo(string Self, string Name, bool Visible);

/// <summary>Structured master page metadata extracted from one master spread.</summary>
public sealed record IdmlMasterInfo(string Self, string? Name, int PageCount);

/// <summary>Project-wide IDML resources metadata extracted from Resources parts.</summary>
public sealed class IdmlResourcesInfo
{
    /// <summary>Gets a value indicating whether the resources part contributed no recognized project-wide metadata.</summary>
    public bool IsEmpty => Swatches.Count == 0 && Styles.Count == 0 && Conditions.Count == 0 && Masters.Count == 0 && XmlTags.Count == 0 && XmlElements.Count == 0;

    /// <summary>Gets structured color swatch metadata.</summary>
    public List<IdmlSwatchInfo> Swatches { get; } = [];

    /// <summary>Gets structured paragraph and character style metadata.</summary>
    public List<IdmlStyleInfo> Styles { get; } = [];

    /// <summary>Gets structured condition metadata.</summary>
    public List<IdmlConditionInfo> Conditions { get; } = [];

    /// <summary>Gets structured master page metadata.</summary>
    public List<IdmlMasterInfo> Masters { get; } = [];

    /// <summary>Gets structured XML tag metadata from the shared Resources part.</summary>
    public List<IdmlXmlTagInfo> XmlTags { get; } = [];

    /// <summary>Gets structured XML structure metadata from the shared Resources part.</summary>
    public List<IdmlXmlElementInfo> XmlElements { get; } = [];
}

/// <summary>Structured XML tag marker information from the IDML Resources part.</summary>
public sealed record IdmlXmlTagInfo(string Name, string? Color);

/// <summary>Structured XML attribute information associated with one structural element.</summary>
public sealed record IdmlXmlAttributeInfo(string Name, string Value);

/// <summary>Structured XML structure element information from the IDML Resources part.</summary>
public sealed class IdmlXmlElementInfo
{
    /// <summary>Gets or sets the parent element identifier or the document-root sentinel.</summary>
    public string? Parent { get; set; }

    /// <summary>Gets or sets the element identifier.</summary>
    public string Self { get; set; } = string.Empty;

    /// <summary>Gets or sets the XML tag name.</summary>
    public string Tag { get; set; } = string.Empty;

    /// <summary>Gets or sets the XML content source kind.</summary>
    public IdmlXmlContentKind ContentKind { get; set; }

    /// <summary>Gets or sets the referenced content frame identifier.</summary>
    public string? ContentFrame { get; set; }

    /// <summary>Gets or sets the host frame identifier containing the starting content.</summary>
    public string? HostFrame { get; set; }

    /// <summary>Gets or sets the source start offset within the host content.</summary>
    public int Offset { get; set; }

    /// <summary>Gets or sets the source length in characters.</summary>
    public int Length { get; set; }

    /// <summary>Gets the structured attributes associated with the element.</summary>
    public List<IdmlXmlAttributeInfo> Attributes { get; } = [];
}
