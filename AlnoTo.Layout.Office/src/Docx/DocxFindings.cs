namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// Stable finding identifiers for the DOCX adapters. Examples and tests should
/// depend on these values, not the human-readable messages.
/// </summary>
public static class DocxFindingCodes
{
    /// <summary>
    /// Every value starts with DOCX_ and is distinct. Changing a value breaks anything matching on
    /// it, even if the constant name stays.
    /// </summary>
    public const string NotAZip = "DOCX_NOT_A_ZIP";
    public const string NoDocument = "DOCX_NO_DOCUMENT";
    public const string MalformedXml = "DOCX_MALFORMED_XML";
    public const string ImageMissing = "DOCX_IMAGE_MISSING";
    public const string ImageUndecodable = "DOCX_IMAGE_UNDECODABLE";
    public const string DrawingNotAnImage = "DOCX_DRAWING_NOT_AN_IMAGE";
    public const string ListSimplified = "DOCX_LIST_SIMPLIFIED";
    public const string MathSkipped = "DOCX_MATH_SKIPPED";
    public const string TextBoxSimplified = "DOCX_TEXTBOX_SIMPLIFIED";
    // DrawingML diagram/chart graphic frames (Word SmartArt and native charts).
    public const string DiagramSkipped = "DOCX_DIAGRAM_SKIPPED";
    /// <summary>
    /// Differs from DiagramSkipped above, so a diagram reports one or the other depending on
    /// whether any text was kept.
    /// </summary>
    public const string DiagramTextOnly = "DOCX_DIAGRAM_TEXT_ONLY";
    public const string ChartUnsupported = "DOCX_CHART_UNSUPPORTED";
    public const string ChartApproximated = "DOCX_CHART_APPROXIMATED";

    // Shape-level DrawingML findings.
    /// <summary>An <c>wps:wsp</c> shape could not be reconstructed as a Shape block.</summary>
    public const string ShapeSkipped = "DOCX_SHAPE_SKIPPED";
    /// <summary>A preset geometry was approximated.</summary>
    public const string ShapePresetApproximated = "DOCX_SHAPE_PRESET_APPROXIMATED";
    /// <summary>A shape feature is unsupported.</summary>
    public const string ShapeFeatureUnsupported = "DOCX_SHAPE_FEATURE_UNSUPPORTED";
    /// <summary>A wrap setting was approximated.</summary>
    public const string ShapeWrapApproximated = "DOCX_SHAPE_WRAP_APPROXIMATED";
    /// <summary>Floating/anchor positioning was approximated.</summary>
    public const string ShapePositionApproximated = "DOCX_SHAPE_POSITION_APPROXIMATED";
    /// <summary>Mirrored inner/outer margins were approximated.</summary>
    public const string MirrorMarginsApproximated = "DOCX_MIRROR_MARGINS_APPROXIMATED";
    /// <summary>Header/footer text was dropped.</summary>
    public const string KdocHeaderFooterDropped = "DOCX_KDOC_HEADER_FOOTER_DROPPED";
    /// <summary>Footnote text was dropped.</summary>
    public const string KdocFootnotesDropped = "DOCX_KDOC_FOOTNOTES_DROPPED";
    /// <summary>The imported block tree could not be turned into a renderable document.</summary>
    public const string KdocBuildFailed = "DOCX_KDOC_BUILD_FAILED";
}

/// <summary>
/// There are only two levels. This enum has no error severity.
/// </summary>
public enum DocxFindingSeverity
{
    Info,
    Warning
}

/// <summary>
/// AcceptChanges is the zero value and so is the default when no mode is set.
/// </summary>
public enum DocxTrackChangesMode
{
    AcceptChanges,
    Markup
}
