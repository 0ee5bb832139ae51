using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content
{
    /// <summary>A raster image that can be written as an image XObject.</summary>
    public interface IRasterImage
    {
        int Width { get; }
        int Height { get; }

        /// <summary>Builds the image XObject stream.</summary>
        AlnoTo.Pdf.Objects.PdfStream BuildXObject();

        /// <summary>Embeds the image starting at <paramref name="firstObjectNumber"/>.</summary>
        EmbeddedImage Embed(int firstObjectNumber);
    }

    /// <summary>Resolve borrowed Form XObjects by Resources /XObject name.</summary>
    public interface IGraphicsFormXObjectSource
    {
        /// <summary>
        /// Leave takes no name, so it can close only the most recent Enter; calls nest.
        /// </summary>
        GraphicsFormXObjectContent Enter(string resourceName);
        void Leave();
    }

    /// <summary>Metric-only Form XObject borrowed from a content/resource scope.</summary>
    public interface IFormXObjectSource
    {
        FormXObjectContent Enter(string resourceName);
        void Leave();
    }

    /// <summary>Measures shown text bytes for a font resource currently in scope.</summary>
    public interface IGlyphWidthSource
    {
        double MeasureWidth(string fontResource, System.ReadOnlySpan<byte> bytes);
    }

    /// <summary>
    /// Indexed is the PNG palette case, alongside grey and truecolour.
    /// </summary>
    public enum PngColorSpace
    {
        Gray,
        Rgb,
        Indexed
    }
}
