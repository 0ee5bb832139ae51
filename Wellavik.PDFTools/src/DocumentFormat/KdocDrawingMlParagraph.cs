using AlnoTo.Layout.Office.DrawingMl;

namespace Wellavik.PDFTools.DocumentFormat;

/// <summary>Absatz eines DrawingML-Textblocks: Ausrichtung, Einzuege, Abstaende,
/// Zeilenabstand, Aufzaehlung und die Anzahl der Runs.</summary>
internal sealed record KdocDrawingMlParagraph(int RunCount,
   AlnoTo.Layout.TextAlignment Alignment, double LeftIndentPt, double FirstLineIndentPt, double RightIndentPt,
   double SpaceBeforePt, double SpaceAfterPt, double LineSpacingFactor, double LineSpacingPt, string Bullet);
