namespace Wellavik.PDFTools.PostScript;

/// <summary>
/// Represents a PostScript tiling pattern - a procedure-defined pattern that can be used as the current color.
/// </summary>
internal sealed record PsPattern(
    PsDict Dict,
    PsArray PaintProc,
    double[] BBox,
    double XStep,
    double YStep,
    PostScriptMatrix DeviceMatrix,
    int PaintType
    ) : PostScriptValue;
