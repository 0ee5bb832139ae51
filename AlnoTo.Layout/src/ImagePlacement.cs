namespace AlnoTo.Layout;

/// <summary>SPEC §4.6 — how a picture is fitted into its frame.</summary>
public enum ImageFit
{
    /// <summary>Whole picture visible; letterboxed (no crop). The default.</summary>
    Contain,

    /// <summary>Picture filled edge to edge, overflow clipped to the frame.</summary>
    Cover,

    /// <summary>Picture stretched exactly to the frame; aspect ignored.</summary>
    Stretch,

    /// <summary>Scaled to the frame width; vertically anchored; may overflow or leave a gap.</summary>
    FitWidth,

    /// <summary>Scaled to the frame height; horizontally anchored; may overflow or leave a gap.</summary>
    FitHeight,
}

/// <summary>SPEC §4.6 — anchor position onto which a fitted picture aligns inside its frame.</summary>
public enum ImageAnchor
{
    /// <summary>Picture aligned to the frame’s top-left corner.</summary>
    TopLeft,

    /// <summary>Picture aligned to the frame’s top edge, horizontally centered.</summary>
    TopCenter,

    /// <summary>Picture aligned to the frame’s top-right corner.</summary>
    TopRight,

    /// <summary>Picture aligned to the frame’s left edge, vertically centered.</summary>
    MiddleLeft,

    /// <summary>Picture centered on the frame.</summary>
    Center,

    /// <summary>Picture aligned to the frame’s right edge, vertically centered.</summary>
    MiddleRight,

    /// <summary>Picture aligned to the frame’s bottom-left corner.</summary>
    BottomLeft,

    /// <summary>Picture aligned to the frame’s bottom edge, horizontally centered.</summary>
    BottomCenter,

    /// <summary>Picture aligned to the frame’s bottom-right corner.</summary>
    BottomRight,
}

/// <summary>
/// SPEC §4.6 image fit/anchor/crop — the placement of a picture **inside its frame**.
/// The frame is the object’s design rectangle (position/size override); the picture may therefore be
/// larger than the frame (overflow) or smaller (gap) — <see cref="ImageFit"/> decides how it is fitted.
/// A draggable crop (<see cref="CropScale"/>, SPEC §2.2.6 cropping) overrides the fit.
/// </summary>
public sealed record ImagePlacement
{
    /// <summary>Frame bottom edge Y (design points, y grows upwards; inherited from the object’s design rect).</summary>
    public double FrameX
    {
        // ImageGeometry reads this as the frame's left edge. Right anchors end the picture at
        // FrameX + FrameWidth.
        get;
        init;
    }

    /// <summary>Frame bottom edge Y (design points, y grows upwards; inherited from the object’s design rect).</summary>
    public double FrameY
    {
        // This is the frame's bottom edge. Bottom anchors draw at FrameY and top anchors at FrameY
        // + FrameHeight minus the drawn height.
        get;
        init;
    }

    /// <summary>Frame width (design points).</summary>
    public double FrameWidth
    {
        get;
        init;
    }

    /// <summary>Frame height (design points).</summary>
    public double FrameHeight
    {
        get;
        init;
    }

    /// <summary>Fit mode; <see cref="ImageFit.Contain"/> (proportional, fully visible) by default.</summary>
    public ImageFit Fit
    {
        get;
        // Frame() leaves this at Contain, and Reset restores it.
        init;
    } = ImageFit.Contain;

    /// <summary>Position the image aligns to when it overflows or underfills the frame (configurable per object, SPEC §4.6).</summary>
    public ImageAnchor Anchor
    {
        get;
        // Center applies unless WithAnchor changes it. Reset restores it.
        init;
    } = ImageAnchor.Center;

    /// <summary>Crop scale (drawn picture width ÷ frame width); 0 = no crop (fit mode applies).</summary>
    public double CropScale
    {
        get;
        // Any value above zero overrides Fit and Anchor. Zero or a negative value falls back to
        // the fit mode.
        init;
    }

    /// <summary>Crop offset X from the frame origin (design points).</summary>
    public double OffsetX
    {
        get;
        // The offsets are read only while CropScale is above zero. They are added straight to
        // FrameX and FrameY and move the picture's bottom-left corner.
        init;
    }

    /// <summary>Crop offset Y from the frame origin (design points).</summary>
    public double OffsetY
    {
        get;
        init;
    }

    /// <summary>A new placement for a frame, with <see cref="ImageFit.Contain"/> and no crop.</summary>
    public static ImagePlacement Frame(double x, double y, double width, double height) =>
        new() { FrameX = x, FrameY = y, FrameWidth = width, FrameHeight = height };

    /// <summary>This placement with a different fit mode.</summary>
    public ImagePlacement WithFit(ImageFit fit) => this with { Fit = fit };

    /// <summary>This placement with a different content-alignment anchor.</summary>
    public ImagePlacement WithAnchor(ImageAnchor anchor) => this with { Anchor = anchor };

    /// <summary>This placement with a (draggable) crop.</summary>
    public ImagePlacement Crop(double scale, double offsetX, double offsetY) =>
        this with { CropScale = scale, OffsetX = offsetX, OffsetY = offsetY };

    /// <summary>The image reset (SPEC §4.6): <see cref="ImageFit.Contain"/> + center anchor, crop removed.</summary>
    public ImagePlacement Reset() =>
        this with { Fit = ImageFit.Contain, Anchor = ImageAnchor.Center, CropScale = 0d, OffsetX = 0d, OffsetY = 0d };
}
