/*
 * Converts barcodes, Swiss QR bills, form fields, TikZ operations and music engraving rules to and
 * from their .kdoc transfer records, in both directions. The To methods flatten objects into plain
 * values: colours become component lists, enum values become names, and point lists become flat
 * coordinate arrays. The From methods rebuild the objects and fall back to defaults where stored
 * data is missing or does not parse. The form field conversions write problems to a shared
 * KdocValidationReport under a part and path, as warnings or errors, instead of aborting.
 * KdocFachrahmenDaten is the payload that holds these records and is attached to a KdocObject's
 * Nutzlast on first use.
 */
using AlnoTo.Barcode;
using AlnoTo.Layout;
using AlnoTo.Layout.Barcode;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Forms;
using AlnoTo.Rechnung.QrBill;
using Wellavik.PDFTools.Layout;

namespace Wellavik.PDFTools.DocumentFormat;

/// <summary>Die Umwandlung zwischen den Fachrahmen-Einstellungen und ihrer .kdoc-Form.</summary>
internal static class KdocFachrahmenUmwandlung
{
    // MARK: Strichcode

    internal static KdocBarcode ToBarcode(BarcodeSource source, BarcodeRenderOptions options)
    {
        // Copies source content and render options into one flat record, with colours as component
        // lists. A missing background stays null, so FromBarcodeOptions restores "no background"
        // rather than a colour. Only the caption's text is stored, and the caption is later
        // rebuilt from that text alone.
        var dto = new KdocBarcode
        {
            Symbology = source.Symbology,
            Content = source.Content,
            Unit = options.Unit,
            ModuleSize = options.ModuleSize,
            TargetSize = options.TargetSize,
            IncludeQuietZone = options.IncludeQuietZone,
            QuietZoneModules = options.QuietZoneModules,
            Foreground = ToComponents(options.Foreground),
            Background = options.Background is { } bg ? ToComponents(bg) : null,
            SwissCross = options.SwissCross,
            CaptionText = options.Caption?.Text,
        };
        // GS1 elements are stored next to Content for every symbology, but FromBarcodeSource reads
        // them back only for Gs1_128.
        foreach (Gs1Element element in source.Elements)
            dto.Elements.Add(new KdocGs1Element(element.ApplicationIdentifier, element.Value));
        return dto;
    }

    /// <summary>
    /// FromComponents tells gray, RGB and CMYK apart by the number of components (1, 3 or 4), so
    /// their count and order must be kept as they are.
    /// </summary>
    private static IReadOnlyList<double> ToComponents(BarcodeColor color) => [.. color.Components];

    internal static KdocQrBill ToQrBill(SwissQrBill bill, SwissQrBillLayoutOptions? options)
    {
        // Layout options are optional. When none are given, the record stores German, with
        // separation lines and scissors drawn.
        var dto = new KdocQrBill
        {
            Iban = bill.Iban,
            Currency = bill.Currency,
            Amount = bill.Amount,
            ReferenceType = bill.ReferenceType,
            Reference = bill.Reference,
            UnstructuredMessage = bill.UnstructuredMessage,
            BillingInformation = bill.BillingInformation,
            Creditor = ToQrAddress(bill.Creditor),
            UltimateCreditor = ToQrAddress(bill.UltimateCreditor),
            UltimateDebtor = ToQrAddress(bill.UltimateDebtor),
            Language = options?.Language ?? SwissQrBillLanguage.German,
            DrawSeparationLines = options?.DrawSeparationLines ?? true,
            DrawScissors = options?.DrawScissors ?? true,
        };
        // Procedures are added one by one to the list the record already holds, keeping their
        // order.
        foreach (string procedure in bill.AlternativeProcedures)
            dto.AlternativeProcedures.Add(procedure);
        return dto;
    }

    /// <summary>
    /// A null address maps to null, so an absent ultimate creditor or debtor stays absent after a
    /// round trip. IsStructured is kept so FromQrAddress can pick the matching factory.
    /// </summary>
    private static KdocQrAddress? ToQrAddress(SwissQrAddress? address) => address == null ? null : new KdocQrAddress
    {
        Structured = address.IsStructured,
        Name = address.Name,
        Line1 = address.AddressLine1,
        Line2 = address.AddressLine2,
        PostalCode = address.PostalCode,
        Town = address.Town,
        Country = address.Country,
    };

    internal static BarcodeSource FromBarcodeSource(KdocBarcode dto)
    {
        // Every symbology except Gs1_128 is rebuilt from Content alone, and its stored elements
        // are ignored. GS1-128 is rebuilt from the element list through BarcodeSource.Gs1, and
        // Content is ignored.
        if (dto.Symbology != BarcodeSymbology.Gs1_128)
            return BarcodeSource.Create(dto.Symbology, dto.Content);
        return BarcodeSource.Gs1(dto.Elements.Select(e => new Gs1Element(e.ApplicationIdentifier, e.Value)));
    }

    /// <summary>
    /// Foreground falls back to black when the stored list is null or has a count other than 1, 3
    /// or 4; Background has no fallback and becomes null in those cases. A null or empty caption
    /// text gives no caption at all. Example: Foreground [0, 0, 0, 1] gives Cmyk(0, 0, 0, 1), while
    /// [0.5, 0.5] falls back to black.
    /// </summary>
    internal static BarcodeRenderOptions FromBarcodeOptions(KdocBarcode dto) => new()
    {
        Unit = dto.Unit,
        ModuleSize = dto.ModuleSize,
        TargetSize = dto.TargetSize,
        IncludeQuietZone = dto.IncludeQuietZone,
        QuietZoneModules = dto.QuietZoneModules,
        Foreground = FromComponents(dto.Foreground) ?? BarcodeColor.Black,
        Background = FromComponents(dto.Background),
        SwissCross = dto.SwissCross,
        Caption = dto.CaptionText is { Length: > 0 } caption ? new BarcodeCaption(caption) : null,
    };

    /// <summary>
    /// The number of components picks the colour model: 1 is gray, 3 is RGB and 4 is CMYK. Null or
    /// any other count yields null and leaves the fallback to the caller. Example: [0.2, 0.4, 0.6]
    /// calls Rgb(0.2, 0.4, 0.6).
    /// </summary>
    private static BarcodeColor? FromComponents(IReadOnlyList<double>? components) =>
        components?.Count switch
        {
            1 => BarcodeColor.Gray(components[0]),
            3 => BarcodeColor.Rgb(components[0], components[1], components[2]),
            4 => BarcodeColor.Cmyk(components[0], components[1], components[2], components[3]),
            _ => null,
        };

    internal static SwissQrBill FromQrBill(KdocQrBill dto)
    {
        // Only bill data is rebuilt here; this method does not read the language, separation line
        // and scissors values in the record.
        var bill = new SwissQrBill
        {
            Iban = dto.Iban,
            Currency = dto.Currency,
            Amount = dto.Amount,
            ReferenceType = dto.ReferenceType,
            Reference = dto.Reference,
            UnstructuredMessage = dto.UnstructuredMessage,
            BillingInformation = dto.BillingInformation,
            Creditor = FromQrAddress(dto.Creditor),
            UltimateCreditor = FromQrAddress(dto.UltimateCreditor),
            UltimateDebtor = FromQrAddress(dto.UltimateDebtor),
        };
        foreach (string procedure in dto.AlternativeProcedures)
            bill.AlternativeProcedures.Add(procedure);
        return bill;
    }

    /// <summary>
    /// Structured addresses pass postal code and town separately. Combined addresses pass only
    /// name, both lines and country, so any postal code or town in the record is not used for them.
    /// Null stays null.
    /// </summary>
    private static SwissQrAddress? FromQrAddress(KdocQrAddress? dto) => dto == null ? null : dto.Structured
        ? SwissQrAddress.Structured(dto.Name, dto.Line1, dto.Line2, dto.PostalCode, dto.Town, dto.Country)
        : SwissQrAddress.Combined(dto.Name, dto.Line1, dto.Line2, dto.Country);

    // MARK: Formularfeld

    internal static KdocFormField ToField(FormFieldFrame source, KdocValidationReport report, string part, string path)
    {
        // Name, kind, option size, option spacing and choices are written for every kind. All
        // other values come from the kind's own options object. When that object is null, the
        // field keeps the record's defaults for them.
        var field = new KdocFormField
        {
            FieldName = source.Name,
            Kind = source.Kind,
            OptionSize = source.OptionSize,
            OptionSpacing = source.OptionSpacing,
        };
        field.Choices.AddRange(source.Choices);
        // Each case reads only the options object of its own kind, so options set for another kind
        // are not stored. A kind outside these five cases gets only the common values above.
        switch (source.Kind)
        {
            case FormFieldKind.Text:
                if (source.TextOptions is { } text)
                {
                    ApplyAppearance(field, text, report, part, path);
                    // Text colour is stored twice. ToColor keeps the raw components, and ToSpot
                    // adds spot name and CMYK tint when the colour space carries them. The
                    // components therefore survive even when the spot part is dropped with a
                    // warning, and the ".textColor" suffix points the report at this property.
                    field.TextColor = ToColor(text.TextColor, report, part, path + ".textColor");
                    field.TextColorSpot = ToSpot(text.TextColor, report, part, path + ".textColor");
                    field.Value = text.Value;
                    field.FontSize = text.FontSize;
                    field.Multiline = text.Multiline;
                    field.MaxLen = text.MaxLen;
                    field.ReadOnly = text.ReadOnly;
                    field.Required = text.Required;
                    field.Password = text.Password;
                    field.Comb = text.Comb;
                    field.Alignment = text.Alignment;
                }
                break;
            case FormFieldKind.CheckBox:
                if (source.CheckBoxOptions is { } check)
                {
                    ApplyAppearance(field, check, report, part, path);
                    field.Checked = check.Checked;
                    field.OnValue = check.OnValue;
                    field.ReadOnly = check.ReadOnly;
                    field.Required = check.Required;
                }
                break;
            case FormFieldKind.RadioGroup:
                if (source.RadioOptions is { } radio)
                {
                    ApplyAppearance(field, radio, report, part, path);
                    field.SelectedValue = radio.SelectedValue;
                    field.NoToggleToOff = radio.NoToggleToOff;
                    field.ReadOnly = radio.ReadOnly;
                    field.Required = radio.Required;
                }
                break;
            case FormFieldKind.ComboBox:
                if (source.ComboOptions is { } combo)
                {
                    ApplyAppearance(field, combo, report, part, path);
                    field.TextColor = ToColor(combo.TextColor, report, part, path + ".textColor");
                    field.TextColorSpot = ToSpot(combo.TextColor, report, part, path + ".textColor");
                    field.SelectedValue = combo.SelectedValue;
                    field.Editable = combo.Editable;
                    field.Sort = combo.Sort;
                    field.ReadOnly = combo.ReadOnly;
                    field.Required = combo.Required;
                }
                break;
            case FormFieldKind.ListBox:
                if (source.ListOptions is { } list)
                {
                    ApplyAppearance(field, list, report, part, path);
                    field.TextColor = ToColor(list.TextColor, report, part, path + ".textColor");
                    field.TextColorSpot = ToSpot(list.TextColor, report, part, path + ".textColor");
                    // A null selection stays null rather than becoming an empty list; otherwise
                    // the values are copied into a new collection.
                    field.SelectedValues = list.SelectedValues is null ? null : [.. list.SelectedValues];
                    field.MultiSelect = list.MultiSelect;
                    field.Sort = list.Sort;
                    field.ReadOnly = list.ReadOnly;
                    field.Required = list.Required;
                }
                break;
        }
        return field;
    }

    /// <summary>
    /// Background and border colours, border width and actions are shared by every kind and are
    /// written here once, each under its own path suffix for the report. Actions are appended, so a
    /// second call for the same field would list them twice.
    /// </summary>
    private static void ApplyAppearance(KdocFormField field, FormFieldAppearanceOptions options, KdocValidationReport report,
        string part, string path)
    {
        field.BackgroundColor = ToColor(options.BackgroundColor, report, part, path + ".backgroundColor");
        field.BackgroundColorSpot = ToSpot(options.BackgroundColor, report, part, path + ".backgroundColor");
        field.BorderColor = ToColor(options.BorderColor, report, part, path + ".borderColor");
        field.BorderColorSpot = ToSpot(options.BorderColor, report, part, path + ".borderColor");
        field.BorderWidth = options.BorderWidth;
        field.Actions.AddRange(options.Actions);
    }

    private static IReadOnlyList<double>? ToColor(AlnoTo.Pdf.Appearances.AppearanceColor color, KdocValidationReport report,
        string part, string path)
    {
        // An empty colour is stored as null, which FromColor turns back into AppearanceColor.None.
        if (color.IsEmpty) return null;
        return color.Components;
    }

    private static KdocSpotColor? ToSpot(AlnoTo.Pdf.Appearances.AppearanceColor color, KdocValidationReport report,
        string part, string path)
    {
        // No spot record is made when the colour is empty or has no colour space. Such colours are
        // kept only as components, without a warning.
        if (color.IsEmpty || color.Space is not { } space) return null;
        // Only a colour space whose origin is a Sonderfarbe with exactly four tint values is
        // carried, with the tint stored as CMYK. A Sonderfarbe with any other count falls through
        // to the warning.
        if (space.Origin is AlnoTo.Grafik.Sonderfarbe sonder && sonder.Vollton.Count == 4)
            return new KdocSpotColor(sonder.Name, [.. sonder.Vollton]);
        // Any other colour space gives a warning, not an error. The field is still written, and
        // the components kept by ToColor are stored as a device colour.
        report.Warning(part, path,
            "Dieser Farbraum an einem Formularfeld traegt .kdoc nicht — getragen wird eine "
            + "Sonderfarbe mit Farbmittel-Namen und CMYK-Vollton. Die Komponenten werden als "
            + "Geraetefarbe gespeichert.");
        return null;
    }

    internal static FormFieldFrame? FromField(KdocFormField dto, KdocValidationReport report, string part, string? itemName)
    {
        // Eine Eingabe, die das Feldwerkzeug widerlegt, wird berichtet und durch kein Feld ersetzt.
        string path = itemName == null ? "objects" : $"['{itemName}']";
        // The report path is "objects" when no item name is known and "['name']" otherwise; for
        // example, itemName "Feld1" gives "['Feld1']". The try also covers the Radio helper, so an
        // ArgumentException from any factory becomes a report error and a null result.
        try
        {
            // The kind selects the factory. Any kind other than CheckBox, RadioGroup, ComboBox and
            // ListBox, including Text and unknown values, builds a text field. The check box
            // factory gets the fixed number 12, and the combo, list and text factories get 0, 0 as
            // their numeric arguments. Each colour is rebuilt from its components and optional
            // spot record through FromColor.
            var created = dto.Kind switch
            {
                FormFieldKind.CheckBox => FormFieldFrame.CheckBox(dto.FieldName, 12, new()
                {
                    Checked = dto.Checked,
                    OnValue = dto.OnValue,
                    ReadOnly = dto.ReadOnly,
                    Required = dto.Required,
                    BackgroundColor = FromColor(dto.BackgroundColor, dto.BackgroundColorSpot),
                    BorderColor = FromColor(dto.BorderColor, dto.BorderColorSpot),
                    BorderWidth = dto.BorderWidth,
                    Actions = dto.Actions,
                }),
                FormFieldKind.RadioGroup => Radio(dto),
                FormFieldKind.ComboBox => FormFieldFrame.ComboBox(dto.FieldName, 0, 0, dto.Choices,
                    new()
                    {
                        TextColor = FromColor(dto.TextColor, dto.TextColorSpot),
                        SelectedValue = dto.SelectedValue,
                        Editable = dto.Editable,
                        Sort = dto.Sort,
                        ReadOnly = dto.ReadOnly,
                        Required = dto.Required,
                        BackgroundColor = FromColor(dto.BackgroundColor, dto.BackgroundColorSpot),
                        BorderColor = FromColor(dto.BorderColor, dto.BorderColorSpot),
                        BorderWidth = dto.BorderWidth,
                        Actions = dto.Actions,
                    }),
                FormFieldKind.ListBox => FormFieldFrame.ListBox(dto.FieldName, 0, 0, dto.Choices,
                    new()
                    {
                        TextColor = FromColor(dto.TextColor, dto.TextColorSpot),
                        SelectedValues = dto.SelectedValues,
                        MultiSelect = dto.MultiSelect,
                        Sort = dto.Sort,
                        ReadOnly = dto.ReadOnly,
                        Required = dto.Required,
                        BackgroundColor = FromColor(dto.BackgroundColor, dto.BackgroundColorSpot),
                        BorderColor = FromColor(dto.BorderColor, dto.BorderColorSpot),
                        BorderWidth = dto.BorderWidth,
                        Actions = dto.Actions,
                    }),
                _ => FormFieldFrame.TextField(dto.FieldName, 0, 0, new()
                {
                    TextColor = FromColor(dto.TextColor, dto.TextColorSpot),
                    Value = dto.Value,
                    FontSize = dto.FontSize,
                    Multiline = dto.Multiline,
                    MaxLen = dto.MaxLen,
                    ReadOnly = dto.ReadOnly,
                    Required = dto.Required,
                    Password = dto.Password,
                    Comb = dto.Comb,
                    Alignment = dto.Alignment,
                    BackgroundColor = FromColor(dto.BackgroundColor, dto.BackgroundColorSpot),
                    BorderColor = FromColor(dto.BorderColor, dto.BorderColorSpot),
                    BorderWidth = dto.BorderWidth,
                    Actions = dto.Actions,
                }),
            };
            return created;

            // The radio factory takes no sizes, so option size and spacing are set from the record
            // after creation, and the frame size is derived from them.
            FormFieldFrame Radio(KdocFormField f)
            {
                var frame = FormFieldFrame.RadioGroup(f.FieldName, f.Choices, new()
                {
                    SelectedValue = f.SelectedValue,
                    NoToggleToOff = f.NoToggleToOff,
                    ReadOnly = f.ReadOnly,
                    Required = f.Required,
                    BackgroundColor = FromColor(f.BackgroundColor, f.BackgroundColorSpot),
                    BorderColor = FromColor(f.BorderColor, f.BorderColorSpot),
                    BorderWidth = f.BorderWidth,
                    Actions = f.Actions,
                });
                frame.OptionSize = f.OptionSize;
                frame.OptionSpacing = f.OptionSpacing;
                // Width is one option; height stacks all options with spacing between them, as n *
                // size + (n - 1) * spacing. Example: 3 choices with size 12 and spacing 4 give 36
                // + 8 = 44. With no choices the height is 0, not the negative -spacing the formula
                // would give.
                frame.FrameSize = new Size(f.OptionSize, f.Choices.Count == 0 ? 0 : f.Choices.Count * f.OptionSize + (f.Choices.Count - 1) * f.OptionSpacing);
                return frame;
            }
        }
        catch (ArgumentException ex)
        {
            // The exception message is recorded as an error at the computed path, and null tells
            // the caller that no field was created.
            report.Error(part, path, $"Dieses Formularfeld liess sich nicht anlegen: {ex.Message}");
            return null;
        }
    }

    // MARK: TikZ-Zeichnung

    internal static KdocTikzOperation ToTikz(Latex.TikzOperation op) => new()
    {
        Kind = op.Kind.ToString(),
        Points = [.. op.Points.SelectMany(p => new[] { p.X, p.Y })],
        Fill = op.Fill,
        Stroke = op.Stroke,
        LineWidth = op.LineWidth,
        Closed = op.Closed,
        Opacity = op.Opacity,
        Dash = op.Dash,
        ArrowStart = op.ArrowStart,
        ArrowEnd = op.ArrowEnd,
        Text = op.Text,
        RadiusX = op.RadiusX,
        RadiusY = op.RadiusY,
        StartAngleDeg = op.StartAngleDeg,
        EndAngleDeg = op.EndAngleDeg,
        Anchor = op.Anchor.ToString(),
        TipStart = op.TipStart.ToString(),
        TipEnd = op.TipEnd.ToString(),
    };

    internal static Latex.TikzOperation FromTikz(KdocTikzOperation dto)
    {
        var points = new System.Collections.Generic.List<Latex.TikzPoint>();
        // The flat list holds x and y in turn, as written by ToTikz. Pairs are read while both
        // values exist, so an odd trailing value is dropped. Example: [1, 2, 3, 4, 5] gives (1, 2)
        // and (3, 4).
        for (int i = 0; i + 1 < dto.Points.Count; i += 2) points.Add(new Latex.TikzPoint(dto.Points[i], dto.Points[i + 1]));
        // Kind, anchor and arrow tips are stored as enum names. A name that does not parse falls
        // back to the enum's default value instead of failing the load. Enum.TryParse also accepts
        // numeric strings.
        var kind = Enum.TryParse<Latex.TikzOperationKind>(dto.Kind, out var k) ? k : default;
        // Fill and stroke are copied into new collections, so the operation does not share the
        // record's lists; null stays null.
        return new Latex.TikzOperation(kind, points,
            dto.Fill == null ? null : [.. dto.Fill],
            dto.Stroke == null ? null : [.. dto.Stroke],
            dto.LineWidth, dto.Closed, dto.Opacity, dto.Dash, dto.ArrowStart, dto.ArrowEnd, dto.Text,
            dto.RadiusX, dto.RadiusY, dto.StartAngleDeg, dto.EndAngleDeg,
            Enum.TryParse<Latex.TikzTextAnchor>(dto.Anchor, out var anchor) ? anchor : default,
            Enum.TryParse<Latex.TikzArrowTip>(dto.TipStart, out var tipStart) ? tipStart : default,
            Enum.TryParse<Latex.TikzArrowTip>(dto.TipEnd, out var tipEnd) ? tipEnd : default);
    }

    /// <summary>Stellt aus den getragenen Bestandteilen und einem getragenen Sonderfarbtrag die
    /// Farbe an einem Formularfeld wieder her; ohne Trag entsteht die Geraetefarbe.</summary>
    private static AlnoTo.Pdf.Appearances.AppearanceColor FromColor(
        IReadOnlyList<double>? components, KdocSpotColor? spot = null)
    {
        // A null component list means no colour and gives None, whatever the spot record holds.
        if (components == null) return AlnoTo.Pdf.Appearances.AppearanceColor.None;
        if (spot is null) return new AlnoTo.Pdf.Appearances.AppearanceColor(components, null);
        // When PdfColorSpace.Spot rejects the colorant or tint with an ArgumentException, the same
        // components are used as a device colour. A bad spot record thus costs only the spot part,
        // not the field.
        try { return new AlnoTo.Pdf.Appearances.AppearanceColor(components, PdfColorSpace.Spot(spot.Colorant, spot.Cmyk)); }
        catch (ArgumentException) { return new AlnoTo.Pdf.Appearances.AppearanceColor(components, null); }
    }

    // MARK: Notensatz

    /// <summary>Der dem Zwischenspeicher bleibende Notenbestand eines Gegenstands; fehlt der
    /// Abschnitt (eine aeltere Datei), laeuft der Satz mit dem Voreinstellungsbestand.</summary>
    internal static Wellavik.PDFTools.Music.EngravingRules MusicRulesOf(AlnoTo.Layout.Kdoc.KdocObject dto)
    {
        // Starts from the stored rules, or from the default rules when none are stored. Part
        // names, groups, measure number mode and interval are then always overwritten from the
        // object's own properties, even when rules were stored.
        var rules = (dto.MusicRules ?? new Wellavik.PDFTools.Music.EngravingRules()) with
        {
            DrawPartNames = dto.MusicDrawPartNames,
            Groups = dto.MusicGroups,
            MeasureNumbers = dto.MusicMeasureNumbers,
            MeasureNumberInterval = dto.MusicMeasureNumberInterval,
        };
        // The staff space overrides the rules only when it is finite and positive; 0, a negative
        // value, NaN or infinity keeps the value in the rules. Example: 7.5 sets StaffSpacePoints
        // to 7.5, while 0 leaves it unchanged.
        return double.IsFinite(dto.MusicStaffSpace) && dto.MusicStaffSpace > 0
            ? rules with { StaffSpacePoints = dto.MusicStaffSpace }
            : rules;
    }
}

/// <summary>Die Fachrahmen-Einstellungen eines Gegenstands als Nutzlast.</summary>
internal sealed class KdocFachrahmenDaten
{
    /// <summary>Der gemeinsame leere Bestand.</summary>
    internal static KdocFachrahmenDaten Leer { get; } = new();

    /// <summary>Die Einstellungen eines Gegenstands; beim ersten Zugriff angelegt.</summary>
    internal static KdocFachrahmenDaten Von(AlnoTo.Layout.Kdoc.KdocObject obj)
    {
        // If the payload is missing or of another type, a new empty instance replaces it on the
        // object. The first call attaches it, and later calls return that same instance.
        var daten = obj.Nutzlast as KdocFachrahmenDaten;
        if (daten != null) return daten;
        daten = new KdocFachrahmenDaten();
        obj.Nutzlast = daten;
        return daten;
    }

    /// <summary>Die Zeichenbefehle eines TikZ-Fachrahmens.</summary>
    public List<KdocTikzOperation>? Tikz { get; set; }

    /// <summary>Das DrawingML-Zeichnungsobjekt.</summary>
    public KdocDrawingMlShape? DrawingMl { get; set; }

    /// <summary>Das Musterstueck.</summary>
    public Wellavik.PDFTools.Music.Score? MusicScore { get; set; }

    /// <summary>Der Notenlinienabstand, den der Satz des Musterstuecks verwendet.</summary>
    public double MusicStaffSpace { get; set; }

    /// <summary>Der Taktzahlenmodus, der dem Satz des Musterstuecks zugrunde liegt.</summary>
    public Wellavik.PDFTools.Music.MeasureNumberMode MusicMeasureNumbers { get; set; }

    public bool SuppressMusicFont { get; set; }

    /// <summary>Der Notenbestand, der dem Satz des Musterstuecks zugrunde liegt.</summary>
    public Wellavik.PDFTools.Music.EngravingRules? MusicRules { get; set; }

    public string? MusicFontSource { get; set; }

    public int MusicPageIndex { get; set; }

    public bool MusicFromDocument { get; set; }

    /// <summary>Das Formularfeld eines FormField-Objekts.</summary>
    public KdocFormField? Field { get; set; }

    /// <summary>Der Strichcode eines Barcode-Objekts.</summary>
    public KdocBarcode? Barcode { get; set; }

    /// <summary>Die QR-Rechnung eines QrBill-Objekts.</summary>
    public KdocQrBill? QrBill { get; set; }

    /// <summary>Die Formel eines Formel-Objekts.</summary>
    public KdocFormula? Formula { get; set; }

    public int PageIndex { get; set; }

    public AlnoTo.Layout.Pdf.PdfPageBox? PageBox { get; set; }

    /// <summary>Ob die Stimmennamen des Musterstuecks gezeichnet werden.</summary>
    public bool MusicDrawPartNames { get; set; } = true;

    /// <summary>Die Klammern des Musterstuecks.</summary>
    public System.Collections.Generic.IReadOnlyList<Wellavik.PDFTools.Music.PartGroup> MusicGroups { get; set; } = System.Array.Empty<Wellavik.PDFTools.Music.PartGroup>();

    /// <summary>Der Abstand der Taktzahlen des Musterstuecks.</summary>
    public int MusicMeasureNumberInterval { get; set; } = 5;

    /// <summary>Ob das Seitenverhaeltnis beibehalten wird.</summary>
    public bool PreserveAspectRatio { get; set; } = true;
}
