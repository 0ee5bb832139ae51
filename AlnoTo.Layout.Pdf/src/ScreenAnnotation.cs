namespace AlnoTo.Layout.Pdf
{
    /// <summary>
    /// A screen annotation (PDF 1.5, ISO 32000-1 Section 12.5.6.18) that displays media content.
    /// </summary>
    /// <param name="llx">The left-most x-coordinate of the annotation's position on the page.</param>
    /// <param name="lly">The bottom-most y-coordinate of the annotation's position on the page.</param>
    /// <param name="urx">The right-most x-coordinate of the annotation's position on the page.</param>
    /// <param name="ury">The top-most y-coordinate of the annotation's position on the page.</param>
    /// <param name="media">An array of bytes representing the media content to be displayed.</param>
    /// <param name="mimeType">The MIME type of the media content, indicating its file type.</param>
    /// <param name="title">The title of the annotation, used for identification or accessibility purposes.</param>
    public sealed class ScreenAnnotation(double llx, double lly, double urx, double ury, byte[] media, string mimeType, string title)
    {
        /// <summary>Gets the llx.</summary>
        public double Llx { get; } = llx;
        /// <summary>Gets the lly.</summary>
        public double Lly { get; } = lly;
        /// <summary>Gets the urx.</summary>
        public double Urx { get; } = urx;
        /// <summary>Gets the ury.</summary>
        public double Ury { get; } = ury;
        /// <summary>Gets the media.</summary>
        public byte[] Media { get; } = media;
        /// <summary>Gets the MIME type.</summary>
        public string MimeType { get; } = mimeType;
        /// <summary>Gets the title.</summary>
        public string Title { get; } = title;
    }
}
