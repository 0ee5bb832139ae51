namespace AlnoTo.Html;

/// <summary>Identifies one local resource role discovered during explicit HTML source conversion.</summary>
public enum HtmlResourceKind
{
    /// <summary>Identifies an image or SVG resource.</summary>
    Image,
    /// <summary>Identifies an external CSS sheet.</summary>
    StyleSheet,
    /// <summary>Identifies a non-icon font descriptor intended for the host font service.</summary>
    Font,
}
