namespace Wellavik.PDFTools.Annotations;

/// <summary>
/// Format of the embedded 3D model: U3D or PRC (Product Representation Compact).
/// </summary>
public enum ThreeDFileFormat
{
    /// <summary>
    /// U3D is value zero and therefore the default for an unset format.
    /// </summary>
    U3D,
    Prc,
}

/// <summary>
/// Projection mode for the 3D annotation's rendering viewport. Perspective gives vanishing-point
/// foreshortening; Orthographic preserves parallel lines for technical drawings.
/// </summary>
public enum ThreeDProjectionKind
{
    Perspective,
    Orthographic,
}
