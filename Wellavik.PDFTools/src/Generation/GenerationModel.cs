/*
 * Plain mutable data classes form the tree of one generation request: a GenerationRequest holds
 * document settings, string data, templates, master pages, pages of GenerationObject items and an
 * optional invoice, and GenerationResult carries the outcome back. Collections declared with only
 * a getter start out empty, so code that fills them adds items and never meets null. Optional
 * sub-objects, nullable booleans and the settable lists are null until a value is given, so an
 * absent value can be told apart from false, zero or an empty list. Defaults set in the
 * initializers apply to every value the input leaves out. GenerationResult is the only type with
 * behaviour, and its two factories are the only way to build it.
 */
namespace Wellavik.PDFTools.Generation;

/// <summary>Anfrage an den <see cref="DocumentGenerator"/>, gelesen von <see cref="GenerationJson"/> oder <see cref="GenerationXml"/>.</summary>
public sealed class GenerationRequest
{
    public GenerationDocument Document { get; } = new();
    /// <summary>
    /// Keys are compared ordinally, so "Name" and "name" are two separate entries; adding an
    /// existing key with Add throws, while the indexer overwrites it.
    /// </summary>
    public Dictionary<string, string> Data { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Templates, MasterPages and Pages start empty and keep the order in which items are added.
    /// </summary>
    public List<GenerationTemplate> Templates { get; } = [];
    /// <summary>
    /// Stays null when the request names no default master.
    /// </summary>
    public string? DefaultMaster { get; set; }
    public List<GenerationMaster> MasterPages { get; } = [];
    public List<GenerationPage> Pages { get; } = [];
    /// <summary>
    /// Null when the request carries no invoice section.
    /// </summary>
    public GenerationInvoice? Invoice { get; set; }
    public List<string> HyphenationPatterns { get; } = [];
    /// <summary>
    /// Both minimums default to 2 when the input leaves them out.
    /// </summary>
    public int HyphenationLeftMin { get; set; } = 2;
    public int HyphenationRightMin { get; set; } = 2;
    public string? HyphenationLanguage { get; set; }
    /// <summary>
    /// Nullable, so null means the request said nothing, which is not the same as an explicit
    /// false.
    /// </summary>
    public bool? HyphenationEnabled { get; set; }
}

/// <summary>Dokumenteinstellungen einer Anfrage.</summary>
public sealed class GenerationDocument
{
    public string? PageSize { get; set; }
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Creator { get; set; }
    public string? Keywords { get; set; }
    /// <summary>
    /// Xmp and Tagged are plain booleans and are false unless set.
    /// </summary>
    public bool Xmp { get; set; }
    public string? PageMode { get; set; }
    public bool Tagged { get; set; }
    public string? Lang { get; set; }
    public string? PdfX { get; set; }
    public string? PdfA { get; set; }
    public string? PdfUa { get; set; }
    public string? Trapped { get; set; }
    /// <summary>
    /// Defaults to 0 when no rotation is given.
    /// </summary>
    public int PageRotation { get; set; }
    public GenerationOpenAt? OpenAt { get; set; }
    public GenerationEncryption? Encrypt { get; set; }
    public GenerationOutputIntent? OutputIntent { get; set; }
    /// <summary>
    /// Nullable, so a missing bleed or pasteboard stays null rather than becoming 0.
    /// </summary>
    public double? BleedMm { get; set; }
    public double? PasteboardMm { get; set; }
    public GenerationPrintMarks? PrintMarks { get; set; }
    public GenerationWatermark? Watermark { get; set; }
    public GenerationViewerPreferences? ViewerPreferences { get; set; }
    public string? MathFont { get; set; }
    /// <summary>
    /// Outline, PageLabels and Attachments start empty.
    /// </summary>
    public List<GenerationOutlineItem> Outline { get; } = [];
    public List<GenerationPageLabel> PageLabels { get; } = [];
    public List<GenerationAttachment> Attachments { get; } = [];
    public GenerationIndex? Index { get; set; }
    public GenerationCover? Cover { get; set; }
}

/// <summary>
/// Page, X and Y are all 0 until set.
/// </summary>
public sealed class GenerationOpenAt
{
    public int Page { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
}

/// <summary>
/// All three values are nullable strings with no default.
/// </summary>
public sealed class GenerationEncryption
{
    public string? UserPassword { get; set; }
    public string? OwnerPassword { get; set; }
    public string? Algorithm { get; set; }
}

public sealed class GenerationOutputIntent
{
    public string? Condition { get; set; }
    public string? Identifier { get; set; }
    public string? IccProfile { get; set; }
    public string? ProfileUrl { get; set; }
    public string? ProfileChecksum { get; set; }
    public string? ProfileName { get; set; }
    /// <summary>
    /// Defaults to 4 when the input gives no component count.
    /// </summary>
    public int ProfileComponents { get; set; } = 4;
}

public sealed class GenerationPrintMarks
{
    public bool CropMarks { get; set; }
    public bool RegistrationMarks { get; set; }
    public bool ColorBar { get; set; }
    public bool PageInformation { get; set; }
}

public sealed class GenerationWatermark
{
    public string? Text { get; set; }
    /// <summary>
    /// These four defaults are the same values as the defaults of WatermarkOptions in
    /// PdfWatermarker: 48, 0.3, 45 and 0.5.
    /// </summary>
    public double FontSize { get; set; } = 48;
    public double Opacity { get; set; } = 0.3;
    public double Rotation { get; set; } = 45;
    public double Gray { get; set; } = 0.5;
}

/// <summary>
/// Every preference is nullable, so only the values the request names are set.
/// </summary>
public sealed class GenerationViewerPreferences
{
    public bool? HideToolbar { get; set; }
    public bool? HideMenubar { get; set; }
    public bool? HideWindowUi { get; set; }
    public bool? FitWindow { get; set; }
    public bool? CenterWindow { get; set; }
    public bool? DisplayDocTitle { get; set; }
    public string? Direction { get; set; }
    public string? PrintScaling { get; set; }
    public string? Duplex { get; set; }
    public int? NumCopies { get; set; }
}

public sealed class GenerationPageLabel
{
    public int StartPage { get; set; }
    public string? Style { get; set; }
    public string? Prefix { get; set; }
    /// <summary>
    /// Starts at 1 unless given; StartPage defaults to 0.
    /// </summary>
    public int StartNumber { get; set; } = 1;
}

public sealed class GenerationAttachment
{
    public string? Name { get; set; }
    public string? Data { get; set; }
    public string? Description { get; set; }
    public string? MimeType { get; set; }
}

public sealed class GenerationIndex
{
    /// <summary>
    /// The title defaults to "Index", AutoLink to true and GroupByLetter to false.
    /// </summary>
    public string Title { get; set; } = "Index";
    public bool AutoLink { get; set; } = true;
    public bool GroupByLetter { get; set; }
}

public sealed class GenerationCover
{
    public string? Variant { get; set; }
    public string? TrimSize { get; set; }
    /// <summary>
    /// All three millimetre widths default to 0.
    /// </summary>
    public double SpineWidthMillimeters { get; set; }
    public double BleedMillimeters { get; set; }
    public double FlapWidthMillimeters { get; set; }
}

/// <summary>
/// Items nest through Children to any depth; Open defaults to true.
/// </summary>
public sealed class GenerationOutlineItem
{
    public string? Title { get; set; }
    public int Page { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public bool Open { get; set; } = true;
    public List<GenerationOutlineItem> Children { get; } = [];
}

public sealed class GenerationTemplate
{
    /// <summary>
    /// Defaults to an empty string, not null.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public List<GenerationParameter> Parameters { get; } = [];
    public List<GenerationObject> Objects { get; } = [];
}

public sealed class GenerationParameter
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Null when the parameter has no default value.
    /// </summary>
    public string? Default { get; set; }
}

public sealed class GenerationMaster
{
    public string Name { get; set; } = string.Empty;
    public string? PageSize { get; set; }
    /// <summary>
    /// Null when the master is not based on another one.
    /// </summary>
    public string? BasedOn { get; set; }
    public bool Spread { get; set; }
    public List<GenerationMasterItem> Items { get; } = [];
}

public sealed class GenerationMasterItem
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to a new GenerationObject, whose Type is "text", so an item never starts with a
    /// null object.
    /// </summary>
    public GenerationObject Object { get; set; } = new();
}

public sealed class GenerationPage
{
    public string? PageSize { get; set; }
    public string? Master { get; set; }
    public bool Spread { get; set; }
    public List<GenerationObject> Objects { get; } = [];
    /// <summary>
    /// Both lists are null until set, unlike Objects, which always exists; null and an empty list
    /// can therefore be told apart.
    /// </summary>
    public List<string>? HideMasterItems { get; set; }
    public List<GenerationMasterItem>? OverrideMasterItems { get; set; }
}

/// <summary>Ein Objekt einer Seite, Vorlage oder Musterseite; <see cref="Type"/> waehlt die Art.</summary>
public sealed class GenerationObject
{
    /// <summary>
    /// Defaults to "text", but the setter also accepts null.
    /// </summary>
    public string? Type { get; set; } = "text";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string? Text { get; set; }
    public double FontSize { get; set; }
    public string? Align { get; set; }
    public string? FontFamily { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public double LineHeight { get; set; }
    public double ParagraphSpacing { get; set; }
    /// <summary>
    /// Colours are plain double arrays; the type does not fix their length.
    /// </summary>
    public double[]? Color { get; set; }
    public string? Dash { get; set; }
    public string? ReferenceFile { get; set; }
    /// <summary>
    /// ReferencePage, LineWidth and Opacity default to 1; the other numeric properties of this
    /// class default to 0.
    /// </summary>
    public int ReferencePage { get; set; } = 1;
    public double[]? Fill { get; set; }
    public double[]? Stroke { get; set; }
    public double LineWidth { get; set; } = 1;
    public double Opacity { get; set; } = 1;
    public double Rotation { get; set; }
    public string? Template { get; set; }
    public string? FrameName { get; set; }
    public string? LinkTo { get; set; }
    public string? Url { get; set; }
    public string? Anchor { get; set; }
    public string? JumpTo { get; set; }
    public string? ImageData { get; set; }
    public string? Fit { get; set; }
    public string? RelativeTo { get; set; }
    public string? Placement { get; set; }
    public double Gap { get; set; }
    /// <summary>
    /// Arguments and Records stay null unless the input supplies them.
    /// </summary>
    public Dictionary<string, string>? Arguments { get; set; }
    public double StepX { get; set; }
    public double StepY { get; set; }
    public List<Dictionary<string, string>>? Records { get; set; }
    public List<double>? Columns { get; set; }
    public int HeaderRows { get; set; }
    public double[]? Border { get; set; }
    public double[]? HeaderBackground { get; set; }
    public List<GenerationTableRow>? TableRows { get; set; }
    /// <summary>
    /// Child objects use the same class, so groups can nest.
    /// </summary>
    public List<GenerationObject>? Children { get; set; }
    public string? GroupResizeHorizontal { get; set; }
    public string? GroupResizeVertical { get; set; }
    public List<string>? Items { get; set; }
    public string? Marker { get; set; }
    public double MarkerWidth { get; set; }
    public double Indent { get; set; }
    public string? IndexTerm { get; set; }
    public string? IndexSubTerm { get; set; }
    public string? IndexSortKey { get; set; }
    public string? SvgContent { get; set; }
    public string? Latex { get; set; }
    public bool Display { get; set; }
    public string? Role { get; set; }
    public GenerationGradient? FillGradient { get; set; }
    public string? Symbology { get; set; }
    public bool SwissCross { get; set; }
    public double[]? Background { get; set; }
    public bool BackgroundTransparent { get; set; }
    public double ModuleSize { get; set; }
    /// <summary>
    /// QuietZone, QuietZoneModules and GuardBars are nullable, so an unset value differs from false
    /// or 0.
    /// </summary>
    public bool? QuietZone { get; set; }
    public int? QuietZoneModules { get; set; }
    public bool BarcodeText { get; set; }
    public bool? GuardBars { get; set; }
    public GenerationGradient? BackgroundGradient { get; set; }
    public string? ModuleShape { get; set; }
    public string? CenterShape { get; set; }
    public double[]? CenterShapeColor { get; set; }
    public double CenterShapeSize { get; set; }
    public double CenterImageSize { get; set; }
    public bool? CenterImageSeparator { get; set; }
    public string? Iban { get; set; }
    /// <summary>
    /// A double, unlike the decimal amounts of the invoice classes.
    /// </summary>
    public double Amount { get; set; }
    public string? Currency { get; set; }
    public string? ReferenceType { get; set; }
    public string? Reference { get; set; }
    public string? Message { get; set; }
    public string? BillingInfo { get; set; }
    public string? QrLanguage { get; set; }
    public GenerationAddress? Creditor { get; set; }
    public GenerationAddress? Debtor { get; set; }
    public GenerationFormField? Field { get; set; }
    public List<GenerationRun>? Runs { get; set; }
    public GenerationTextWrap? TextWrap { get; set; }
    public bool? Hyphenate { get; set; }
    public string? HyphenationLanguage { get; set; }
    public bool? TableHyphenate { get; set; }
    public string? TableHyphenationLanguage { get; set; }
    /// <summary>
    /// One entry per column index; null when the table has no per-column settings.
    /// </summary>
    public List<GenerationColumnHyphenation>? ColumnHyphenation { get; set; }
}

public sealed class GenerationColumnHyphenation
{
    public int Column { get; set; }
    public bool? Hyphenate { get; set; }
    public string? HyphenationLanguage { get; set; }
}

public sealed class GenerationTableRow
{
    /// <summary>
    /// Cells start empty.
    /// </summary>
    public List<GenerationCell> Cells { get; } = [];
}

public sealed class GenerationCell
{
    public string? Text { get; set; }
    public double FontSize { get; set; }
    public string? Align { get; set; }
    public double[]? Background { get; set; }
    public double[]? Color { get; set; }
    public GenerationGradient? BackgroundGradient { get; set; }
    public string? BackgroundImageData { get; set; }
    public string? BackgroundImageFit { get; set; }
    public GenerationLine? BorderTop { get; set; }
    public GenerationLine? BorderRight { get; set; }
    public GenerationLine? BorderBottom { get; set; }
    public GenerationLine? BorderLeft { get; set; }
    /// <summary>
    /// Null when the cell holds no embedded objects.
    /// </summary>
    public List<GenerationObject>? Objects { get; set; }
    public bool? Hyphenate { get; set; }
    public string? HyphenationLanguage { get; set; }
}

public sealed class GenerationLine
{
    public double Width { get; set; }
    public double[]? Color { get; set; }
    public string? Dash { get; set; }
}

public sealed class GenerationGradient
{
    public string? Type { get; set; }
    public double X0 { get; set; }
    public double Y0 { get; set; }
    /// <summary>
    /// With these defaults the axis runs from (0,0) to (1,0) and the circle is centred on (0.5,0.5)
    /// with radius 0.5.
    /// </summary>
    public double X1 { get; set; } = 1;
    public double Y1 { get; set; }
    public double CenterX { get; set; } = 0.5;
    public double CenterY { get; set; } = 0.5;
    public double Radius { get; set; } = 0.5;
    /// <summary>
    /// Stops start empty.
    /// </summary>
    public List<GenerationGradientStop> Stops { get; } = [];
}

public sealed class GenerationGradientStop
{
    public double Offset { get; set; }
    public double[]? Color { get; set; }
}

public sealed class GenerationFormField
{
    public string? Kind { get; set; }
    public string? Name { get; set; }
    public string? Value { get; set; }
    public bool Multiline { get; set; }
    public int MaxLen { get; set; }
    public bool Password { get; set; }
    public bool ReadOnly { get; set; }
    public bool Required { get; set; }
    public double FontSize { get; set; }
    public bool Checked { get; set; }
    public string? OnValue { get; set; }
    public bool Editable { get; set; }
    public bool MultiSelect { get; set; }
    public bool Sort { get; set; }
    public string? Caption { get; set; }
    public string? Action { get; set; }
    public string? Url { get; set; }
    /// <summary>
    /// Field colours are read-only lists, where other classes use double arrays.
    /// </summary>
    public IReadOnlyList<double>? BackgroundColor { get; set; }
    public IReadOnlyList<double>? BorderColor { get; set; }
    public double BorderWidth { get; set; }
    public List<string>? Choices { get; set; }
    /// <summary>
    /// Choices and Options stay null unless given.
    /// </summary>
    public List<GenerationRadioOption>? Options { get; set; }
}

public sealed class GenerationRadioOption
{
    public string? Value { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

public sealed class GenerationRun
{
    public string? Text { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public double FontSize { get; set; }
    public double[]? Color { get; set; }
    public bool? Hyphenate { get; set; }
    public string? HyphenationLanguage { get; set; }
}

public sealed class GenerationTextWrap
{
    public string? Mode { get; set; }
    public string? Side { get; set; }
    public double InsetLeft { get; set; }
    public double InsetRight { get; set; }
    public double InsetTop { get; set; }
    public double InsetBottom { get; set; }
}

public sealed class GenerationAddress
{
    public string? Name { get; set; }
    public string? Street { get; set; }
    public string? HouseNumber { get; set; }
    public string? PostalCode { get; set; }
    public string? Town { get; set; }
    public string? Country { get; set; }
}

public sealed class GenerationInvoice
{
    public string? Number { get; set; }
    public string? Date { get; set; }
    public string? ServiceDate { get; set; }
    public string? ServiceDateEnd { get; set; }
    public string? CustomerReference { get; set; }
    public string? Currency { get; set; }
    public string? VatMode { get; set; }
    public string? Rounding { get; set; }
    public string? IntroText { get; set; }
    public string? ClosingText { get; set; }
    public GenerationInvoiceParty? Seller { get; set; }
    public GenerationInvoiceParty? Buyer { get; set; }
    /// <summary>
    /// Lines and PaymentTerms start empty.
    /// </summary>
    public List<GenerationInvoiceLine> Lines { get; } = [];
    public GenerationInvoiceDiscount? Discount { get; set; }
    public List<GenerationInvoicePaymentTerm> PaymentTerms { get; } = [];
    public GenerationInvoicePayment? Payment { get; set; }
}

public sealed class GenerationInvoiceParty
{
    public string? Name { get; set; }
    public string? Street { get; set; }
    public string? HouseNumber { get; set; }
    public string? PostalCode { get; set; }
    public string? Town { get; set; }
    public string? Country { get; set; }
    public string? VatNumber { get; set; }
    public List<string> ContactLines { get; } = [];
}

public sealed class GenerationInvoiceLine
{
    public string? Description { get; set; }
    /// <summary>
    /// Quantities, prices and rates are decimal, so base-10 values such as 0.1 are held exactly.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal VatRatePercent { get; set; }
    public string? Unit { get; set; }
    public decimal DiscountPercent { get; set; }
}

public sealed class GenerationInvoiceDiscount
{
    public decimal Percent { get; set; }
    public decimal Amount { get; set; }
    public string? Label { get; set; }
}

public sealed class GenerationInvoicePaymentTerm
{
    public decimal DiscountPercent { get; set; }
    public int Days { get; set; }
}

public sealed class GenerationInvoicePayment
{
    public string? Iban { get; set; }
    public string? ReferenceType { get; set; }
    public string? Reference { get; set; }
    /// <summary>
    /// Defaults to true when the input leaves it out.
    /// </summary>
    public bool WithBillingInformation { get; set; } = true;
}

/// <summary>Ergebnis einer Erzeugung: die PDF samt Warnungen, oder der Fehler, der sie abbrach.</summary>
public sealed class GenerationResult
{
    /// <summary>
    /// The constructor is private, so Ok and Fail are the only ways to create a result.
    /// </summary>
    private GenerationResult(byte[]? pdf, IReadOnlyList<string> warnings, string? error)
    {
        Pdf = pdf;
        Warnings = warnings;
        Error = error;
    }

    /// <summary>Die erzeugte PDF; null nach einem Fehler.</summary>
    public byte[]? Pdf { get; }

    public IReadOnlyList<string> Warnings { get; }

    public string? Error { get; }

    /// <summary>
    /// Derived from Error alone: true exactly when Error is null.
    /// </summary>
    public bool Success => Error is null;

    /// <summary>
    /// Error is null here, so Success is true.
    /// </summary>
    public static GenerationResult Ok(byte[] pdf, IReadOnlyList<string> warnings) => new(pdf, warnings, null);

    /// <summary>
    /// Pdf is null and the warning list is empty, so Success is false.
    /// </summary>
    public static GenerationResult Fail(string error) => new(null, [], error);
}
