/*
 * Attaches special-frame content to a KdocObject and defines the plain data holders that this
 * content is made of. The extension block gives every KdocObject a set of properties that all read
 * and write one KdocFachrahmenDaten instance kept in the object's Nutzlast slot. Getters only cast
 * and never write. When Nutzlast is null or holds another type, they return the value held by
 * KdocFachrahmenDaten.Leer. Setters go through KdocFachrahmenDaten.Von(obj) and assign on what it
 * returns. The sealed classes and records below carry barcode, Swiss QR bill, formula, form-field
 * and TikZ drawing settings, with their defaults set by property initializers.
 */
using AlnoTo.Barcode;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Forms;
using AlnoTo.Rechnung.QrBill;
using Wellavik.PDFTools.Layout;
using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.DocumentFormat;

internal static class KdocObjectFachrahmen
{
    /// <summary>
    /// This is a C# extension block: each property declared inside appears to callers as an
    /// instance property of KdocObject, with obj as the receiver. No state lives here; every value
    /// is stored in the payload object.
    /// </summary>
    extension(KdocObject obj)
    {
        // Every property below follows this pattern. The getter uses 'as' plus '??', so a missing
        // or foreign payload yields the fallback value instead of an exception. The setter does
        // not inspect Nutzlast itself and relies on Von to supply the instance it writes to.
        public List<KdocTikzOperation> Tikz
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).Tikz;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).Tikz = value;
            }
        }

        public KdocDrawingMlShape? DrawingMl
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).DrawingMl;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).DrawingMl = value;
            }
        }

        public Music.Score? MusicScore
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).MusicScore;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).MusicScore = value;
            }
        }

        public double MusicStaffSpace
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).MusicStaffSpace;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).MusicStaffSpace = value;
            }
        }

        public bool MusicDrawPartNames
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).MusicDrawPartNames;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).MusicDrawPartNames = value;
            }
        }

        public IReadOnlyList<Music.PartGroup> MusicGroups
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).MusicGroups;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).MusicGroups = value;
            }
        }

        public Music.MeasureNumberMode MusicMeasureNumbers
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).MusicMeasureNumbers;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).MusicMeasureNumbers = value;
            }
        }

        public int MusicMeasureNumberInterval
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).MusicMeasureNumberInterval;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).MusicMeasureNumberInterval = value;
            }
        }

        public bool SuppressMusicFont
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).SuppressMusicFont;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).SuppressMusicFont = value;
            }
        }

        public Music.EngravingRules? MusicRules
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).MusicRules;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).MusicRules = value;
            }
        }

        public string? MusicFontSource
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).MusicFontSource;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).MusicFontSource = value;
            }
        }

        // This is kept separately from PageIndex further down. The two read and write different
        // payload members, so setting one leaves the other unchanged.
        public int MusicPageIndex
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).MusicPageIndex;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).MusicPageIndex = value;
            }
        }

        public bool MusicFromDocument
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).MusicFromDocument;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).MusicFromDocument = value;
            }
        }

        public KdocFormField? Field
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).Field;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).Field = value;
            }
        }

        public KdocBarcode? Barcode
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).Barcode;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).Barcode = value;
            }
        }

        public KdocQrBill? QrBill
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).QrBill;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).QrBill = value;
            }
        }

        public KdocFormula? Formula
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).Formula;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).Formula = value;
            }
        }

        public bool PreserveAspectRatio
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).PreserveAspectRatio;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).PreserveAspectRatio = value;
            }
        }

        public int PageIndex
        {
            get
            {
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).PageIndex;
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).PageIndex = value;
            }
        }

        // The global:: qualifier makes lookup start at the root namespace, so the type resolves to
        // AlnoTo.Layout.Pdf.PdfPageBox even if a nearer scope declares something named AlnoTo.
        public global::AlnoTo.Layout.Pdf.PdfPageBox PageBox
        {
            get
            {
                // The payload stores a nullable PageBox, and GetValueOrDefault turns an unset box
                // into the default value of PdfPageBox. As a result, callers cannot tell an unset
                // box from one explicitly set to that default.
                return (obj.Nutzlast as KdocFachrahmenDaten ?? KdocFachrahmenDaten.Leer).PageBox.GetValueOrDefault();
            }
            set
            {
                KdocFachrahmenDaten.Von(obj).PageBox = value;
            }
        }
    }
}

/// <summary>
/// Holds the settings for one barcode. ModuleSize, TargetSize and QuietZoneModules are all optional
/// and stay null unless given. Unit is millimetres by default, and bar height is counted in
/// modules, 40 unless changed.
/// </summary>
internal sealed class KdocBarcode
{
    public string Content { get; set; } = string.Empty;

    public BarcodeSymbology Symbology { get; set; }

    public double? ModuleSize { get; set; }

    public int BarHeightModules { get; set; } = 40;

    public double? TargetSize { get; set; }

    public LengthUnit Unit { get; set; } = LengthUnit.Millimeters;

    public int? QuietZoneModules { get; set; }

    public IReadOnlyList<double>? Foreground { get; set; }

    public IReadOnlyList<double>? Background { get; set; }

    /// <summary>
    /// On by default, while QuietZoneModules stays null, so a fresh instance asks for a quiet zone
    /// without giving its width.
    /// </summary>
    public bool IncludeQuietZone { get; set; } = true;

    public bool SwissCross { get; set; }

    public string? CaptionText { get; set; }

    /// <summary>
    /// Getter-only and created once per instance, so callers fill it with Add rather than replacing
    /// it. Each entry pairs a GS1 application identifier with its value.
    /// </summary>
    public List<KdocGs1Element> Elements { get; } = new List<KdocGs1Element>();
}

internal sealed record KdocGs1Element(string ApplicationIdentifier, string Value);

/// <summary>
/// Input for a Swiss QR bill. Currency starts as CHF, Amount may stay null, and separation lines
/// and scissors are on unless turned off.
/// </summary>
internal sealed class KdocQrBill
{
    /// <summary>
    /// Initialised with null! although typed non-nullable, so the value is null until a caller
    /// assigns it; anything reading a fresh instance needs Iban set first.
    /// </summary>
    public string Iban { get; set; } = null!;

    public decimal? Amount { get; set; }

    public string Currency { get; set; } = "CHF";

    public SwissQrReferenceType ReferenceType { get; set; }

    public string? Reference { get; set; }

    public string? UnstructuredMessage { get; set; }

    public string? BillingInformation { get; set; }

    public KdocQrAddress? Creditor { get; set; }

    public KdocQrAddress? UltimateCreditor { get; set; }

    public KdocQrAddress? UltimateDebtor { get; set; }

    /// <summary>
    /// Getter-only list created with the instance; procedures are added to it, never swapped for
    /// another list.
    /// </summary>
    public List<string> AlternativeProcedures { get; } = new List<string>();

    public SwissQrBillLanguage Language { get; set; }

    public bool DrawSeparationLines { get; set; } = true;

    public bool DrawScissors { get; set; } = true;
}

/// <summary>
/// Address block for a QR bill party. All text members start as empty strings rather than null, and
/// Structured is false unless set.
/// </summary>
internal sealed class KdocQrAddress
{
    public bool Structured { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Line1 { get; set; } = string.Empty;

    public string Line2 { get; set; } = string.Empty;

    public string PostalCode { get; set; } = string.Empty;

    public string Town { get; set; } = string.Empty;

    public string Country { get; set; } = string.Empty;
}

/// <summary>
/// LaTeX source plus rendering settings. SizePt is in points and starts at 11.0, MathFont is empty
/// unless set, and Color stays null unless given.
/// </summary>
internal sealed class KdocFormula
{
    public string Latex { get; set; } = string.Empty;

    public bool Display { get; set; }

    public string MathFont { get; set; } = string.Empty;

    public double SizePt { get; set; } = 11.0;

    public IReadOnlyList<double>? Color { get; set; }

    public TextAlignment Alignment { get; set; }
}

/// <summary>
/// Settings for one form field of the given Kind. BorderWidth, FontSize and MaxLen start at 0,
/// while OptionSize and OptionSpacing start at 12.0 and 6.0, and OnValue starts as Yes.
/// </summary>
internal sealed class KdocFormField
{
    public FormFieldKind Kind { get; set; }

    public string FieldName { get; set; } = string.Empty;

    public IReadOnlyList<double>? BackgroundColor { get; set; }

    public IReadOnlyList<double>? BorderColor { get; set; }

    public double BorderWidth { get; set; }

    public IReadOnlyList<double>? TextColor { get; set; }

    /// <summary>
    /// Text, background and border colours each have both a component-list member and a spot-colour
    /// member, stored side by side.
    /// </summary>
    public KdocSpotColor? TextColorSpot { get; set; }

    public KdocSpotColor? BackgroundColorSpot { get; set; }

    public KdocSpotColor? BorderColorSpot { get; set; }

    public double FontSize { get; set; }

    public string? Value { get; set; }

    public int MaxLen { get; set; }

    public bool Multiline { get; set; }

    public bool Password { get; set; }

    public bool Comb { get; set; }

    public TextAlignment Alignment { get; set; }

    public bool ReadOnly { get; set; }

    public bool Required { get; set; }

    public bool Checked { get; set; }

    public List<string> Choices { get; } = new List<string>();

    public double OptionSize { get; set; } = 12.0;

    public double OptionSpacing { get; set; } = 6.0;

    public string OnValue { get; set; } = "Yes";

    /// <summary>
    /// A single selection and a list of selections are held in separate members. SelectedValues
    /// stays null unless assigned, unlike Choices and Actions, which are getter-only lists created
    /// with the instance.
    /// </summary>
    public string? SelectedValue { get; set; }

    public List<string>? SelectedValues { get; set; }

    public bool NoToggleToOff { get; set; }

    public bool Editable { get; set; }

    public bool Sort { get; set; }

    public bool MultiSelect { get; set; }

    public List<FieldActionScript> Actions { get; } = new List<FieldActionScript>();
}

/// <summary>
/// Pairs a spot colorant name with CMYK components for it.
/// </summary>
internal sealed record KdocSpotColor(string Colorant, IReadOnlyList<double> Cmyk);

/// <summary>
/// One drawing operation. Kind, Anchor and both arrow tips are free strings, with the defaults
/// Polyline, Center and Simple. Points is a flat list of doubles, empty by default, and LineWidth
/// and Opacity start at 1.0.
/// </summary>
internal sealed class KdocTikzOperation
{
    public string Kind { get; set; } = "Polyline";

    public IReadOnlyList<double> Points { get; set; } = Array.Empty<double>();

    public IReadOnlyList<double>? Fill { get; set; }

    public IReadOnlyList<double>? Stroke { get; set; }

    public double LineWidth { get; set; } = 1.0;

    public bool Closed { get; set; }

    public IReadOnlyList<double>? Dash { get; set; }

    public double Opacity { get; set; } = 1.0;

    public bool ArrowStart { get; set; }

    public bool ArrowEnd { get; set; }

    public string Anchor { get; set; } = "Center";

    public string? Text { get; set; }

    public string TipStart { get; set; } = "Simple";

    public string TipEnd { get; set; } = "Simple";

    /// <summary>
    /// Both radii and both angle members start at 0; the angle members are named as degrees.
    /// </summary>
    public double RadiusX { get; set; }

    public double RadiusY { get; set; }

    public double StartAngleDeg { get; set; }

    public double EndAngleDeg { get; set; }
}
