using AlnoTo.Grafik;
using AlnoTo.Fonts;
using AlnoTo.Imaging;

namespace AlnoTo.Layout;

/// <summary>
/// <para lang="de">Bild-Rahmen: stellt ein Rasterbild innerhalb seines Rahmens dar.
/// Der Rahmen selbst wird von <see cref="Layout"/> nie verändert.</para>
/// <para lang="en">Image frame: renders a raster image inside its frame. The frame
/// itself is never modified by <see cref="Layout"/>.</para>
/// </summary>
/// <method name="C#">
/// <arg name="imageBytes">
/// <para lang="de">Rohe Bytes des Rasterbildes; werden geteilt, nicht kopiert.</para>
/// <para lang="en">Raw image bytes; shared, not copied.</para>
/// </arg>
/// <arg name="fit">
/// <para lang="de">Anpassungsmodus im Rahmen; Standard <see cref="AlnoTo.Grafik.ImageFit.Contain"/>.</para>
/// <para lang="en">Fitting mode inside the frame; default <see cref="AlnoTo.Grafik.ImageFit.Contain"/>.</para>
/// </arg>
/// </method>
public sealed class ImageFrame : LayoutObject
{
    /// <summary>
    /// The alpha mask is read lazily and at most once per image; after that the mask fields stay null and
    /// zero if the bytes gave no mask.
    /// </summary>
    private bool _silhouetteReady;
    private byte[]? _silhouetteAlpha;
    private int _silhouetteAlphaWidth;
    private int _silhouetteAlphaHeight;

    /// <summary>
    /// <para lang="de">Erzeugt den Rahmen; liest die Bildgröße aus den Bytes.
    /// Wirft <see cref="ArgumentException"/> bei unbekanntem Format.</para>
    /// <para lang="en">Creates the frame; reads the image size from the bytes.
    /// Throws <see cref="ArgumentException"/> for an unknown format.</para>
    /// </summary>
    public ImageFrame(ReadOnlyMemory<byte> imageBytes, ImageFit fit = ImageFit.Contain)
    {
        // Bytes are validated and measured before Fit is set, so an unreadable image throws before
        // the frame is usable.
        ReplaceImageBytes(imageBytes);
        Fit = fit;
    }

    /// <summary>
    /// <para lang="de">Rohe Bytes des Rasterbildes.</para>
    /// <para lang="en">Raw image bytes.</para>
    /// </summary>
    public ReadOnlyMemory<byte> ImageBytes { get; private set; }

    /// <summary>
    /// <para lang="de">Naturgröße des Bildes in Pixeln (Breite).</para>
    /// <para lang="en">Natural image size in pixels (width).</para>
    /// </summary>
    public int PixelWidth { get; private set; }

    /// <summary>
    /// <para lang="de">Naturgröße des Bildes in Pixeln (Höhe).</para>
    /// <para lang="en">Natural image size in pixels (height).</para>
    /// </summary>
    public int PixelHeight { get; private set; }

    /// <summary>
    /// <para lang="de">Anpassungsmodus im Rahmen; Standard
    /// <see cref="AlnoTo.Grafik.ImageFit.Contain"/>.</para>
    /// <para lang="en">Fitting mode inside the frame; defaults to
    /// <see cref="AlnoTo.Grafik.ImageFit.Contain"/>.</para>
    /// </summary>
    public ImageFit Fit { get; set; }

    private ImageAnchor _alignment = ImageAnchor.Center;

    /// <summary>
    /// <para lang="de">Alignment ("Platzierung"): 3x3-Raster; standardmäßig
    /// <see cref="AlnoTo.Grafik.ImageAnchor.Center"/>.</para>
    /// <para lang="en">Alignment ("Placement"): the 3x3 grid; defaults to
    /// <see cref="AlnoTo.Grafik.ImageAnchor.Center"/>.</para>
    /// </summary>
    public ImageAnchor Alignment
    {
        get => _alignment;
        set => _alignment = value;
    }

    /// <summary>
    /// <para lang="de">Quelldatei-Adresse für den Einstellungsdialog; null = nicht
    /// angezeigt.</para>
    /// <para lang="en">Source file address for the settings dialog; null = not
    /// shown.</para>
    /// </summary>
    public string? SourcePath { get; set; }

    /// <summary>
    /// <para lang="de">Manueller Maßstab des Ausschnitts (vgl.
    /// <see cref="Crop(double, double, double)"/>); 0 lässt den Anpassungsmodus
    /// unverändert.</para>
    /// <para lang="en">Manual crop scale (see
    /// <see cref="Crop(double, double, double)"/>); 0 leaves the fitting mode
    /// unchanged.</para>
    /// </summary>
    public double CropScale { get; private set; }

    /// <summary>
    /// <para lang="de">Horizontaler Versatz des manuellen Ausschnitts.</para>
    /// <para lang="en">Horizontal offset of the manual crop.</para>
    /// </summary>
    public double CropOffsetX { get; private set; }

    /// <summary>
    /// <para lang="de">Vertikaler Versatz des manuellen Ausschnitts.</para>
    /// <para lang="en">Vertical offset of the manual crop.</para>
    /// </summary>
    public double CropOffsetY { get; private set; }

    /// <summary>
    /// <para lang="de">Setzt den manuellen Ausschnitt, der an <c>ImagePlacement.Crop</c>
    /// durchgereicht wird. Liefert den Rahmen für Fluent-Ketten zurück.</para>
    /// <para lang="en">Sets the manual crop passed through to <c>ImagePlacement.Crop</c>.
    /// Returns the frame for fluent chaining.</para>
    /// </summary>
    public ImageFrame Crop(double scale, double offsetX, double offsetY)
    {
        // Values are stored as given; Layout, Draw and the wrap bounds apply the crop only when
        // the scale is above 0.
        CropScale = scale;
        CropOffsetX = offsetX;
        CropOffsetY = offsetY;
        return this;
    }

    /// <summary>
    /// <para lang="de">Ersetzt nur die Bytes; <see cref="PixelWidth"/> und
    /// <see cref="PixelHeight"/> werden neu aus den neuen Bytes gelesen.
    /// Wirft <see cref="ArgumentException"/> bei unbekanntem Format.</para>
    /// <para lang="en">Replaces only the bytes; <see cref="PixelWidth"/> and
    /// <see cref="PixelHeight"/> are re-read from the new bytes. Throws
    /// <see cref="ArgumentException"/> for an unknown format.</para>
    /// </summary>
    public void ReplaceImageBytes(ReadOnlyMemory<byte> imageBytes)
    {
        (int Width, int Height) size;
        // Only decoder format errors become ArgumentException; any other exception passes through
        // unchanged.
        try
        {
            size = Rasterbild.Masse(imageBytes);
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
        {
            throw new ArgumentException(Lokalisation.Text("bild.format_unbekannt"), nameof(imageBytes), exception);
        }

        // A non-positive size is rejected here, so the aspect divisions in Layout and
        // WrapContentBounds always have a positive divisor.
        if (size.Width <= 0 || size.Height <= 0)
        {
            throw new ArgumentException(Lokalisation.Text("bild.abmessung_ungueltig"), nameof(imageBytes));
        }

        // Assigned only after both checks pass, so a failed call keeps the previous bytes and
        // size.
        ImageBytes = imageBytes;
        PixelWidth = size.Width;
        PixelHeight = size.Height;
        _silhouetteReady = false;
        _silhouetteAlpha = null;
        _silhouetteAlphaWidth = 0;
        _silhouetteAlphaHeight = 0;
    }

    /// <summary>
    /// <para lang="de">Erzeugt eine Kopie mit denselben Bytes (geteilt, nicht
    /// kopiert), Fit, Ausrichtung, Quelladresse und Ausschnitt.</para>
    /// <para lang="en">Creates a copy with the same bytes (shared, not copied),
    /// fit, alignment, source path and crop.</para>
    /// </summary>
    public override LayoutObject Clone()
    {
        ImageFrame clone = new ImageFrame(ImageBytes, Fit)
        {
            Alignment = Alignment,
            SourcePath = SourcePath
        };

        // A crop is copied only when one was set; a zero scale leaves the clone on its fitting
        // mode.
        if (CropScale != 0d)
        {
            _ = clone.Crop(CropScale, CropOffsetX, CropOffsetY);
        }

        // Shared LayoutObject state is copied after construction and crop.
        CopyBaseTo(clone);
        return clone;
    }

    /// <summary>
    /// <para lang="de">Eigengröße: Rahmenbreite mit dem Seitenverhältnis des Bildes oder
    /// die Pixelgröße. Sonst behält ein passender Rahmen seine Größe; ein nicht passender
    /// wird als Ganzes in den nächsten Bereich weitergereicht.</para>
    /// <para lang="en">Intrinsic sizing: frame width with the image's aspect ratio, or
    /// the pixel size. Otherwise a fitting frame keeps its size; one that does not fit
    /// is passed on whole to the next area.</para>
    /// </summary>
    public override LayoutResult Layout(Size available)
    {
        if (Sizing == LayoutSizing.Intrinsic)
        {
            // Height follows the image aspect: a 200-wide frame with an 800x600 image gives 200 *
            // 600 / 800 = 150.
            Size intrinsic = FrameSize.Width > 0
                ? new Size(FrameSize.Width, FrameSize.Width * PixelHeight / PixelWidth)
                : new Size(PixelWidth, PixelHeight);
            return new LayoutResult(intrinsic, intrinsic, null);
        }

        // FitTolerance lets a frame that overshoots only by rounding still count as fitting.
        if (FrameSize.Width <= available.Width + FitTolerance
            && FrameSize.Height <= available.Height + FitTolerance)
        {
            return new LayoutResult(FrameSize, FrameSize, null);
        }

        // A new frame carries the image, fit, alignment and crop into the next area; nothing is
        // placed in this one.
        ImageFrame reflow = new ImageFrame(ImageBytes, Fit)
        {
            Alignment = Alignment
        };

        if (CropScale > 0d)
        {
            _ = reflow.Crop(CropScale, CropOffsetX, CropOffsetY);
        }

        return new LayoutResult(new Size(0, 0), FrameSize, reflow);
    }

    /// <summary>
    /// <para lang="de">Zeichnet das Bild mit Anpassung, Ausrichtung, Ausschnitt und
    /// den Objekteffekten des Rahmens.</para>
    /// <para lang="en">Draws the image with fit, alignment, crop and the frame's
    /// object effects.</para>
    /// </summary>
    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);

        double left = originX + X;
        double top = originY + Y;
        // A non-finite or empty frame draws nothing and touches no canvas state.
        if (!double.IsFinite(left) || !double.IsFinite(top)
            || !double.IsFinite(FrameSize.Width) || !double.IsFinite(FrameSize.Height)
            || FrameSize.Width <= 0 || FrameSize.Height <= 0)
        {
            return;
        }

        // Non-finite rotation or opacity falls back to the neutral value instead of skipping the
        // whole image.
        double rotation = double.IsFinite(Rotation) ? Rotation : 0d;
        double opacity = double.IsFinite(Opacity) ? Opacity : 1d;
        // Save and Restore run only when some effect changes canvas state; the Restore below must
        // stay paired with this Save.
        bool effektivTransformiert = rotation != 0d || opacity != 1d || BlendMode is not null || DropShadow is not null || FlipH || FlipV;
        if (effektivTransformiert)
        {
            canvas.Save();
            // Rotation and flips turn about the frame centre, not its top-left corner.
            double centreX = left + FrameSize.Width / 2d;
            double centreY = top + FrameSize.Height / 2d;
            ApplyObjectTransform(canvas, rotation, centreX, centreY);
            if (opacity != 1d) { canvas.SetOpacity(opacity); }
            if (BlendMode is not null) { canvas.SetBlendMode(BlendMode); }
        }

        // Shadow and glow are drawn before the image so they sit behind it; front effects follow
        // it.
        DrawDropShadow(canvas, left, top, FrameSize.Width, FrameSize.Height);
        DrawGlowBehind(canvas, left, top, FrameSize.Width, FrameSize.Height);
        DrawFeathered(canvas, left, top, FrameSize.Width, FrameSize.Height,
            (innerLeft, innerTop) =>
            {
                // Placement uses the origin DrawFeathered passes in, not left and top.
                ImagePlacement placement = ImagePlacement
                    .Frame(innerLeft, innerTop, FrameSize.Width, FrameSize.Height)
                    .WithFit(Fit)
                    .WithAnchor(Alignment);
                if (CropScale > 0d)
                {
                    placement = placement.Crop(CropScale, CropOffsetX, CropOffsetY);
                }

                canvas.DrawImage(ImageBytes, placement);
            });
        DrawFrontEffects(canvas, left, top, FrameSize.Width, FrameSize.Height);

        if (effektivTransformiert)
        {
            canvas.Restore();
        }
    }

    /// <summary>
    /// <para lang="de">Sichtbare Bildfläche innerhalb des Rahmens; ohne gültige Größen
    /// oder bei leerer Fläche gelten die Rahmengrenzen.</para>
    /// <para lang="en">Visible image area within the frame; without valid sizes or
    /// with an empty area the frame bounds apply.</para>
    /// </summary>
    protected override (double X, double Y, double Width, double Height) WrapContentBounds()
    {
        // Without positive frame and pixel sizes there is no aspect to compute, so the frame
        // bounds are used.
        if (FrameSize.Width <= 0 || FrameSize.Height <= 0 || PixelWidth <= 0 || PixelHeight <= 0)
        {
            return base.WrapContentBounds();
        }

        // The placement is frame-local, so the result is relative to the frame's own origin; the
        // aspect is passed as a double so 800x600 gives 1.333, not 1.
        ImagePlacement placement = ImagePlacement
           .Frame(0d, 0d, FrameSize.Width, FrameSize.Height)
           .WithFit(Fit)
           .WithAnchor(Alignment);
        if (CropScale > 0d)
        {
            placement = placement.Crop(CropScale, CropOffsetX, CropOffsetY);
        }

        (double innerLeft, double innerTop, double innerWidth, double innerHeight) = ImageGeometry.Compute(
            placement,
            PixelWidth / (double)PixelHeight);

        if (!double.IsFinite(innerLeft) || !double.IsFinite(innerTop) ||
            !double.IsFinite(innerWidth) || !double.IsFinite(innerHeight))
        {
            return base.WrapContentBounds();
        }

        // <lang lang="de">Bildfläche auf den Rahmen beschneiden.</lang>
        // <lang lang="en">Clip the image area to the frame.</lang>
        double left = System.Math.Max(0, innerLeft);
        double top = System.Math.Max(0, innerTop);
        // A Cover fit or crop can push the image past the frame: an image at -20 with width 140 in
        // a 100-wide frame clips to 0..100.
        double right = System.Math.Min(FrameSize.Width, innerLeft + innerWidth);
        double bottom = System.Math.Min(FrameSize.Height, innerTop + innerHeight);

        // An image lying wholly outside the frame yields an empty area, and the frame bounds are
        // used instead.
        return right > left && bottom > top
            ? (left, top, right - left, bottom - top)
            : base.WrapContentBounds();
    }

    /// <summary>
    /// <para lang="de">Mit einem WrapPolygon gilt dessen Kontur; sonst wird die Kontur
    /// aus der Alpha-Maske des Bildes gebildet.</para>
    /// <para lang="en">With a WrapPolygon its contour applies; otherwise the contour is
    /// built from the image's alpha mask.</para>
    /// </summary>
    protected override ContourProfile? BuildContourProfile(
        double boxLeft, double boxBottom, double boxRight, double boxTop, TextWrapSettings wrap)
    {
        // An explicit WrapPolygon takes precedence, and the image is not decoded for a mask.
        if (WrapPolygon is not null)
        {
            return base.BuildContourProfile(boxLeft, boxBottom, boxRight, boxTop, wrap);
        }

        // The mask is read before the contour is built.
        EnsureSilhouette();
        return ContourProfile.TryBuild(_silhouetteAlpha, _silhouetteAlphaWidth, _silhouetteAlphaHeight,
            boxLeft, boxBottom, boxRight, boxTop, wrap);
    }

    // <lang lang="de">Alpha-Maske einmalig aus dem dekodierten Bild lesen; ein unbekanntes Format
    // lässt keine Maske zurück.</lang>
    // <lang lang="en">Reads the alpha mask once from the decoded image; an unknown format leaves
    // no mask.</lang>
    private void EnsureSilhouette()
    {
        if (_silhouetteReady)
        {
            return;
        }

        // <lang lang="de">Ein fehlerhaftes Bild wird nicht erneut versucht.</lang>
        // <lang lang="en">A faulty image is not retried.</lang>
        _silhouetteReady = true;
        try
        {
            (byte[] alpha, int width, int height)? mask = Rasterbild.Deckkraft(ImageBytes);
            // A null result leaves the mask fields at null and zero.
            if (mask is not null)
            {
                (_silhouetteAlpha, _silhouetteAlphaWidth, _silhouetteAlphaHeight) = mask.Value;
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
        {
        }
    }
}
