// ReSharper disable once InconsistentNaming
namespace Wellavik.PDFTools.Idml;

/// <summary>
/// Names follow the IDML page-item element names, such as TextFrame and GraphicLine.
/// </summary>
public enum IdmlItemKind
{
    Rectangle,
    Oval,
    Polygon,
    GraphicLine,
    TextFrame,
    Group,
}
