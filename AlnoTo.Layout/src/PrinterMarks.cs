using System;

namespace AlnoTo.Layout;

/// <summary>Printer-mark settings: crop marks, registration marks, color bar and page
/// information, with crop-mark dimensions in a selectable length unit.</summary>
public sealed class PrinterMarks
{
    /// <summary>Draws crop marks.</summary>
    public bool CropMarks { get; set; }

    /// <summary>Draws registration marks.</summary>
    public bool RegistrationMarks { get; set; }

    /// <summary>Draws a color bar.</summary>
    public bool ColorBar { get; set; }

    /// <summary>Draws the page information.</summary>
    public bool PageInformation { get; set; }

    /// <summary>Text shown with the page information.</summary>
    public string? PageInformationText { get; set; }

    /// <summary>Date shown with the page information.</summary>
    public DateTimeOffset? PageInformationDate { get; set; }

    /// <summary>Page-information font size in points (6 by default). Must be finite and positive.</summary>
    public double PageInformationFontSize { get => this.pageInformationFontSize; set => this.pageInformationFontSize = value; }
    /// <summary>
    /// The setter stores any value; the finite-and-positive check runs only when
    /// PageInformationFontSizePoints is read.
    /// </summary>
    private double pageInformationFontSize = 6;

    /// <summary>Name of the layer that holds the marks.</summary>
    public string? LayerName { get; set; }

    /// <summary>Crop-mark length in <see cref="Unit"/> (5 by default). Must be finite and positive.</summary>
    public double MarkLength { get => this.markLength; set => this.markLength = value; }
    /// <summary>
    /// Like the other mark settings, this is stored unchecked and validated only on conversion to
    /// points.
    /// </summary>
    private double markLength = 5;

    /// <summary>Crop-mark offset in <see cref="Unit"/> (3 by default). Must be finite and positive.</summary>
    public double MarkOffset { get => this.markOffset; set => this.markOffset = value; }
    private double markOffset = 3;

    /// <summary>Line width of the marks in points (0.25 by default). Must be finite and positive.</summary>
    public double LineWidth { get => this.lineWidth; set => this.lineWidth = value; }
    private double lineWidth = 0.25;

    /// <summary>Unit of <see cref="MarkLength"/> and <see cref="MarkOffset"/>; millimeters by default.</summary>
    public LengthUnit Unit { get => this.unit; set => this.unit = value; }
    /// <summary>
    /// A unit without a fixed point factor is accepted here and fails only when MarkLengthPoints or
    /// MarkOffsetPoints is read.
    /// </summary>
    private LengthUnit unit = LengthUnit.Millimeters;

    /// <summary>True when no kind of mark is selected.</summary>
    public bool IsEmpty => !this.CropMarks && !this.RegistrationMarks && !this.ColorBar && !this.PageInformation;

    /// <summary>Page-information font size in points; throws when it is not finite and positive.</summary>
    public double PageInformationFontSizePoints => double.IsFinite(this.PageInformationFontSize) && this.PageInformationFontSize > 0
        ? this.PageInformationFontSize
        : throw new InvalidOperationException("Page-information font size must be finite and positive.");

    /// <summary>`MarkLength` converted from `Unit` to PDF points.</summary>
    public double MarkLengthPoints => this.ToPoints(this.MarkLength, "Crop-mark length");

    /// <summary>`MarkOffset` converted from `Unit` to PDF points.</summary>
    public double MarkOffsetPoints => this.ToPoints(this.MarkOffset, "Crop-mark dimension");

    /// <summary>`LineWidth` in PDF points; throws when it is not finite and positive.</summary>
    public double LineWidthPoints => double.IsFinite(this.LineWidth) && this.LineWidth > 0
        ? this.LineWidth
        : throw new InvalidOperationException("Printer-mark line width must be finite and positive.");

    /// <summary>
    /// Throws rather than clamping, so a bad length or unit surfaces when marks are measured. With
    /// millimeters at 72/25.4 points each, the default length of 5 gives about 14.17 points.
    /// </summary>
    private double ToPoints(double value, string label)
    {
        if (!double.IsFinite(value) || value <= 0) throw new InvalidOperationException(label + " length must be finite and positive.");
        if (!UnitConverter.TryGetPointsPer(this.Unit, out var factor))
            throw new InvalidOperationException("Unit " + this.Unit + " has no defined fixed PDF point factor.");
        return value * factor;
    }
}
