namespace AlnoTo.Html;

/// <summary>Defines stable diagnostic code values reported while converting inspect-only HTML.</summary>
public static class HtmlFindingCodes
{
    /// <summary>Indicates bounded structural, resource, style, or source limits.</summary>
    public const string LimitReached = "HTML_LIMIT_REACHED";

    /// <summary>Indicates markup whose elements were improperly nested.</summary>
    public const string MisnestedMarkup = "HTML_MISNESTED_MARKUP";

    /// <summary>Indicates table or list text without one structurally owned cell or item.</summary>
    public const string FosterParented = "HTML_FOSTER_PARENTED";

    /// <summary>Indicates one unsafe or unsupported Scalable Vector Graphics subtree was skipped.</summary>
    public const string InlineSvgSkipped = "HTML_INLINE_SVG_SKIPPED";

    /// <summary>Indicates one unrenderable Mathematical Markup Language block was skipped.</summary>
    public const string InlineMathSkipped = "HTML_INLINE_MATH_SKIPPED";

    /// <summary>Indicates one resource escaped all configured local roots.</summary>
    public const string ResourceOutsideDocument = "HTML_RESOURCE_OUTSIDE_DOCUMENT";

    /// <summary>Indicates one remote absolute resource was recorded without network acquisition.</summary>
    public const string ResourceRemote = "HTML_RESOURCE_REMOTE";

    /// <summary>Indicates one host supplied bytes for a recorded remote resource.</summary>
    public const string ResourceRemoteLoaded = "HTML_RESOURCE_REMOTE_LOADED";

    /// <summary>Indicates one local resource is absent or unreadable.</summary>
    public const string ResourceMissing = "HTML_RESOURCE_MISSING";

    /// <summary>Indicates one recognized image type is not embeddable by the required raster services.</summary>
    public const string ImageUnsupported = "HTML_IMAGE_UNSUPPORTED";

    /// <summary>Indicates one selector requires browser state unavailable in inspect-only conversion.</summary>
    public const string CssSelectorUnsupported = "HTML_CSS_SELECTOR_UNSUPPORTED";

    /// <summary>Indicates one valid non-selector declaration has no required pagination mapping.</summary>
    public const string CssPropertyIgnored = "HTML_CSS_PROPERTY_IGNORED";

    /// <summary>Indicates CSS Grid geometry was not submitted from host measurement events.</summary>
    public const string LayoutUnsupported = "HTML_LAYOUT_UNSUPPORTED";

    /// <summary>Indicates one authored media condition reduced to its supplied default rules.</summary>
    public const string MediaQuery = "HTML_MEDIA_QUERY";

    /// <summary>Indicates a script block remained inert and conversion continued without page mutation.</summary>
    public const string ScriptNotExecuted = "HTML_SCRIPT_NOT_EXECUTED";

    /// <summary>Indicates one unsupported ordinary element was omitted.</summary>
    public const string ElementSkipped = "HTML_ELEMENT_SKIPPED";

    /// <summary>Indicates an authored generic font family was substituted at layout submission.</summary>
    public const string FontSubstituted = "HTML_FONT_SUBSTITUTED";

    /// <summary>Indicates one missing external font descriptor was ignored after bounded inspection.</summary>
    public const string FontFaceExternal = "HTML_FONT_FACE_EXTERNAL";

    /// <summary>Indicates inline markup ownership was expressed as run properties.</summary>
    public const string InlineStyleFlattened = "HTML_INLINE_STYLE_FLATTENED";

    /// <summary>Indicates one original character was replaced after conservative compatibility folding failed.</summary>
    public const string CharacterUnrepresentable = "HTML_CHARACTER_UNREPRESENTABLE";

    /// <summary>Indicates list hierarchy exceeded the ordinary three flow levels.</summary>
    public const string NestedListFlattened = "HTML_NESTED_LIST_FLATTENED";

    /// <summary>Indicates a row or column span was explicitly represented by empty cells.</summary>
    public const string TableSpanDropped = "HTML_TABLE_SPAN_DROPPED";

    /// <summary>Indicates a declared character encoding could not guide decoding.</summary>
    public const string CharsetUnsupported = "HTML_CHARSET_UNSUPPORTED";

    /// <summary>Indicates a box control was retained outside a simple composed block group.</summary>
    public const string BoxOnComplexBlock = "HTML_BOX_ON_COMPLEX_BLOCK";

    /// <summary>Indicates CSS page size or margin declarations were applied.</summary>
    public const string PageSetup = "HTML_PAGE_SETUP";

    /// <summary>Indicates one valid CSS transform was rendered inside the page-local fragment view.</summary>
    public const string CssTransformApproximated = "HTML_CSS_TRANSFORM_APPROXIMATED";

    /// <summary>Indicates a valid transform was not rendered because the viewer has no isolated-layer backend.</summary>
    public const string CssTransformBehindViewer = "HTML_CSS_TRANSFORM_BEHIND_VIEWER";

    /// <summary>Indicates one valid CSS animation or transition was submitted in its first rendered frame.</summary>
    public const string CssAnimationStill = "HTML_CSS_ANIMATION_STILL";

    /// <summary>Indicates that every selected definition of the same animation name lacked keyframes.</summary>
    public const string CssAnimationKeyframesMissing = "HTML_CSS_ANIMATION_KEYFRAMES_MISSING";

    /// <summary>Indicates every HTML block object selected for rendering had no contained renderable content.</summary>
    public const string ContentLost = "HTML_CONTENT_LOST";
}
