namespace AlnoTo.Fonts;

/// <summary>
/// Raised by font read / edit APIs when a caller-supplied request is rejected.
/// </summary>
public sealed class FontEditRequestException : ArgumentException
    {
    /// <summary>
    /// This derives from ArgumentException, so existing catch blocks for ArgumentException also
    /// receive these rejections.
    /// </summary>
    public FontEditRequestException(string message)
    : base(message)
        {
        }
    public FontEditRequestException()
        {
        }
    public FontEditRequestException(string message, Exception innerException)
        : base(message, innerException)
        {
        }
    }
