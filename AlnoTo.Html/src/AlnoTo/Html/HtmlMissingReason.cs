namespace AlnoTo.Html;

/// <summary>Explains why one recorded input artifact could not be embedded into retained content.</summary>
public enum HtmlMissingReason
{
    /// <summary>Indicates the local file is absent or unreadable.</summary>
    NotFound,
    /// <summary>Indicates absolute remote valid Uniform Resource Identifier retained without network access.</summary>
    Remote,
    /// <summary>Indicates resolution escaped every configured local root.</summary>
    OutsideDocument,
    /// <summary>Indicates host-configured image or stylesheet size exceeds its read limit.</summary>
    TooLarge,
    /// <summary>Indicates an image type has no supported raster decoder mapping.</summary>
    UnsupportedFormat,
}
