/*
 * String codes that label findings from HTML conversion, one public constant per condition. Each
 * value is "HTML_" followed by the constant's name in upper-case snake case, so MisnestedMarkup
 * becomes HTML_MISNESTED_MARKUP. Being const, each value is copied into any compiled code that
 * reads it, so renaming a value needs those callers rebuilt.
 */
namespace AlnoTo.Html;

public static class HtmlFindingCodes
{
    public const string LimitReached = "HTML_LIMIT_REACHED";
    public const string MisnestedMarkup = "HTML_MISNESTED_MARKUP";
    public const string FosterParented = "HTML_FOSTER_PARENTED";
    public const string InlineSvgSkipped = "HTML_INLINE_SVG_SKIPPED";
    public const string InlineMathSkipped = "HTML_INLINE_MATH_SKIPPED";
    /// <summary>
    /// Resources are split by why they were not used as a local file: outside the document, remote,
    /// remote but loaded, or missing.
    /// </summary>
    public const string ResourceOutsideDocument = "HTML_RESOURCE_OUTSIDE_DOCUMENT";
    public const string ResourceRemote = "HTML_RESOURCE_REMOTE";
    public const string ResourceRemoteLoaded = "HTML_RESOURCE_REMOTE_LOADED";
    public const string ResourceMissing = "HTML_RESOURCE_MISSING";
    public const string ImageUnsupported = "HTML_IMAGE_UNSUPPORTED";
    public const string CssSelectorUnsupported = "HTML_CSS_SELECTOR_UNSUPPORTED";
    public const string CssPropertyIgnored = "HTML_CSS_PROPERTY_IGNORED";
    public const string LayoutUnsupported = "HTML_LAYOUT_UNSUPPORTED";
    public const string MediaQuery = "HTML_MEDIA_QUERY";
    public const string ScriptNotExecuted = "HTML_SCRIPT_NOT_EXECUTED";
    public const string ElementSkipped = "HTML_ELEMENT_SKIPPED";
    public const string FontSubstituted = "HTML_FONT_SUBSTITUTED";
    public const string FontFaceExternal = "HTML_FONT_FACE_EXTERNAL";
    public const string InlineStyleFlattened = "HTML_INLINE_STYLE_FLATTENED";
    public const string CharacterUnrepresentable = "HTML_CHARACTER_UNREPRESENTABLE";
    public const string NestedListFlattened = "HTML_NESTED_LIST_FLATTENED";
    public const string TableSpanDropped = "HTML_TABLE_SPAN_DROPPED";
    public const string CharsetUnsupported = "HTML_CHARSET_UNSUPPORTED";
    /// <summary>
    /// Page setup and box findings cover layout that cannot be reproduced directly.
    /// </summary>
    public const string BoxOnComplexBlock = "HTML_BOX_ON_COMPLEX_BLOCK";
    public const string PageSetup = "HTML_PAGE_SETUP";
    /// <summary>
    /// Transform and animation codes mark CSS effects that are approximated, dropped or shown as a
    /// still frame, or whose keyframes are missing.
    /// </summary>
    public const string CssTransformApproximated = "HTML_CSS_TRANSFORM_APPROXIMATED";
    public const string CssTransformBehindViewer = "HTML_CSS_TRANSFORM_BEHIND_VIEWER";
    public const string CssAnimationStill = "HTML_CSS_ANIMATION_STILL";
    public const string CssAnimationKeyframesMissing = "HTML_CSS_ANIMATION_KEYFRAMES_MISSING";
    /// <summary>
    /// ContentLost is the final code in the list.
    /// </summary>
    public const string ContentLost = "HTML_CONTENT_LOST";
}
