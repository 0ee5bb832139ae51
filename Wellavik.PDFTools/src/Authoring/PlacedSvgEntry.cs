using Wellavik.PDFTools.Svg;

namespace Wellavik.PDFTools.Authoring;

/// <summary>Eine registrierte SVG-Grafik unter ihrem Ressourcennamen (<c>Svg1</c>, <c>Svg2</c>, ...).</summary>
public sealed record PlacedSvgEntry(string ResourceName, SvgGraphic Graphic);
