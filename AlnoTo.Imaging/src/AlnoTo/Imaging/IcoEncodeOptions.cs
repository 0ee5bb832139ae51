namespace AlnoTo.Imaging;

/// <summary>Encoder options for .ico/.cur containers.
/// <c>UsePng</c> selects the per-entry image format: PNG or BMP/DIB.
/// When unset it defaults to PNG for icons and DIB for cursors.</summary>
public sealed record IcoEncodeOptions(
    bool Cursor = false,
    bool? UsePng = null);
