namespace Wellavik.PDFTools.DocumentFormat;

/// <summary>DrawingML-Form eines Kdoc-Objekts: Drehung, Spiegelung, Formeigenschaften,
/// Textkoerpereigenschaften (<c>BodyProperties</c>) und die Absaetze
/// (<see cref="KdocDrawingMlParagraph"/>) ihres Textblocks.</summary>
internal sealed class KdocDrawingMlShape {
   public AlnoTo.Layout.Office.DrawingMl.DrawingMlShapeProperties Properties { get; set; } = new();
   /// <summary>
   /// Unlike Properties, Body is not constructed per shape; it starts as
   /// DrawingMlBodyProperties.Default.
   /// </summary>
   public AlnoTo.Layout.Office.DrawingMl.DrawingMlBodyProperties Body { get; set; } = AlnoTo.Layout.Office.DrawingMl.DrawingMlBodyProperties.Default;
   /// <summary>
   /// Paragraphs stays null until assigned.
   /// </summary>
   public IReadOnlyList<KdocDrawingMlParagraph>? Paragraphs { get; set; }
   public double RotationDeg { get; set; }
   public bool FlipH { get; set; }
   public bool FlipV { get; set; }
   public bool OuterParagraphSpacing { get; set; }
}
