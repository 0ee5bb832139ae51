namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// A render's output bitmap: RGBA, 8 bits per channel.
/// </summary>
/// <param name="Width">Bitmap width in pixels.</param>
/// <param name="Height">Bitmap height in pixels.</param>
/// <param name="Rgba"><c>Width * Height * 4</c> bytes, top row first.</param>
internal sealed record RenderImage(int Width, int Height, byte[] Rgba);
