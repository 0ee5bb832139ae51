using System.Collections.Generic;
using AlnoTo.Pdf.Appearances;
namespace AlnoTo.Layout.Pdf
{
    /// <summary>
    /// Shared widget options. BorderWidth defaults to zero and the colours to the empty colour. Actions starts
    /// as an empty list, so it is not null unless a caller sets it to null.
    /// </summary>
    public abstract class FormFieldAppearanceOptions
    {
        /// <summary>
        /// Optionale Hintergrundfarbe des Widgets.
        /// </summary>
        public AppearanceColor BackgroundColor { get; set; }

        /// <summary>
        /// Optionale Rahmenfarbe fuer das Widget.
        /// </summary>
        public AppearanceColor BorderColor { get; set; }

        /// <summary>
        /// Breite in PDF-Punkten fuer den Rahmen des Widgets.
        /// </summary>
        public double BorderWidth { get; set; }

        /// <summary>
        /// Optionaler Font-Ersatz.
        /// </summary>
        public PdfFont? Font { get; set; }

        /// <summary>
        /// Optionaler Tooltip-Text.
        /// </summary>
        public string? Tooltip { get; set; }

        /// <summary>
        /// JavaScript-Aktionen fuer das Widget.
        /// </summary>
		public IReadOnlyList<AlnoTo.Pdf.Forms.FieldActionScript> Actions { get; set; } = Array.Empty<AlnoTo.Pdf.Forms.FieldActionScript>();
    }
}
