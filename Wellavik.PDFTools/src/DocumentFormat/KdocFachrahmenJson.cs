/*
 * Converts the barcode, Swiss QR-bill, formula, form-field and drawing-operation blocks to and
 * from JSON: Utf8JsonWriter on the way out, KdocJson nodes on the way in. Each Write method except
 * WriteTikz adds properties to a JSON object that the caller has already opened and must close.
 * Only nested parts open their own objects: addresses, spot colours, GS1 elements and actions.
 * Most properties are left out when they equal the default that the matching Read method passes
 * for a missing key. Writing and then reading therefore restores the same values while keeping the
 * output small. WriteTikz and ReadTikz handle their own "tikz" array.
 */
using System;
using AlnoTo.Barcode;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Pdf.Forms;
using AlnoTo.Rechnung.QrBill;
using Wellavik.PDFTools.Layout;

namespace Wellavik.PDFTools.DocumentFormat
{
    /// <summary>
    /// Format der FACHBLÖCKE (Barcode, QR-Rechnung, Formel, Formularfeld, Zeichnung): formatfest,
    /// ohne Klassennamen, deren Umbenennen das Format still zerbräche.
    /// </summary>
    internal static class KdocFachrahmenJson
    {
        /// <summary>
        /// Writes either the GS1 element list or the plain content string, depending on the
        /// symbology, never both. ReadBarcode reads both keys, so the one not written comes back
        /// empty. The optional sizing, quiet-zone and colour properties follow, and each is omitted
        /// when it matches the default ReadBarcode uses.
        /// </summary>
        internal static void WriteBarcode(System.Text.Json.Utf8JsonWriter writer, KdocBarcode code)
        {
            // The enum goes into the file by name, not by number; ReadBarcode parses it back and
            // falls back to Code128 when the key is missing.
            writer.WriteString("symbology", code.Symbology.ToString());

            // GS1-128 content is a list of application identifier and value pairs, each written as
            // its own small object inside "elements".
            if (code.Symbology == BarcodeSymbology.Gs1_128)
            {
                writer.WriteStartArray("elements");
                foreach (var element in code.Elements)
                {
                    writer.WriteStartObject();
                    writer.WriteString("ai", element.ApplicationIdentifier);
                    writer.WriteString("value", element.Value);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            else
            {
                writer.WriteString("content", code.Content);
            }

            // 40 is the default ReadBarcode passes for barHeightModules, so a height of 40 is
            // written as nothing and read back as 40.
            if (code.BarHeightModules != 40)
            {
                writer.WriteNumber("barHeightModules", code.BarHeightModules);
            }
            if (code.Unit != LengthUnit.Millimeters)
            {
                writer.WriteString("unit", code.Unit.ToString());
            }
            // ModuleSize and TargetSize are nullable and are read back with OptionalNumber, so
            // only values that are set are written, each rounded by KdocStyleJson.Round.
            if (code.ModuleSize is { } moduleSize)
            {
                writer.WriteNumber("moduleSize", KdocStyleJson.Round(moduleSize));
            }
            if (code.TargetSize is { } targetSize)
            {
                writer.WriteNumber("targetSize", KdocStyleJson.Round(targetSize));
            }
            // Only the non-default false is written; ReadBarcode treats a missing includeQuietZone
            // as true.
            if (!code.IncludeQuietZone)
            {
                writer.WriteBoolean("includeQuietZone", false);
            }
            if (code.QuietZoneModules is { } quietZoneModules)
            {
                writer.WriteNumber("quietZoneModules", quietZoneModules);
            }
            if (code.Foreground is { } foreground)
            {
                KdocStyleJson.WriteColor(writer, "foreground", foreground);
            }
            // Unlike the foreground, a missing background is written as an explicit JSON null
            // rather than left out.
            if (code.Background is { } background)
            {
                KdocStyleJson.WriteColor(writer, "background", background);
            }
            else
            {
                writer.WriteNull("background");
            }
            if (code.SwissCross)
            {
                writer.WriteBoolean("swissCross", true);
            }
            KdocPartJson.WriteOptionalString(writer, "caption", code.CaptionText);
        }

        /// <summary>
        /// Writes the payment data, the three addresses and the display options. It omits values
        /// equal to ReadQrBill's defaults: CHF, NoReference, German, and true for both drawing
        /// flags.
        /// </summary>
        internal static void WriteQrBill(System.Text.Json.Utf8JsonWriter writer, KdocQrBill bill)
        {
            KdocPartJson.WriteOptionalString(writer, "iban", bill.Iban);
            if (bill.Currency != "CHF")
            {
                writer.WriteString("currency", bill.Currency);
            }
            if (bill.Amount is { } amount)
            {
                // The amount is written as a JSON string formatted with the invariant culture. The
                // decimal separator is then a period whatever the current culture is, and the
                // digits are kept as text rather than converted to a JSON number.
                writer.WriteString("amount", amount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            if (bill.ReferenceType != SwissQrReferenceType.NoReference)
            {
                writer.WriteString("referenceType", bill.ReferenceType.ToString());
            }
            KdocPartJson.WriteOptionalString(writer, "reference", bill.Reference);
            KdocPartJson.WriteOptionalString(writer, "message", bill.UnstructuredMessage);
            KdocPartJson.WriteOptionalString(writer, "billingInformation", bill.BillingInformation);
            // An empty list of alternative procedures writes no key at all.
            if (bill.AlternativeProcedures.Count > 0)
            {
                writer.WriteStartArray("alternativeProcedures");
                foreach (var procedure in bill.AlternativeProcedures)
                {
                    writer.WriteStringValue(procedure);
                }
                writer.WriteEndArray();
            }
            WriteQrAddress(writer, "creditor", bill.Creditor);
            WriteQrAddress(writer, "ultimateCreditor", bill.UltimateCreditor);
            // UltimateDebtor is stored under the key "debtor", and ReadQrBill reads that same key
            // back.
            WriteQrAddress(writer, "debtor", bill.UltimateDebtor);
            if (bill.Language != SwissQrBillLanguage.German)
            {
                writer.WriteString("language", bill.Language.ToString());
            }
            if (!bill.DrawSeparationLines)
            {
                writer.WriteBoolean("drawSeparationLines", false);
            }
            if (!bill.DrawScissors)
            {
                writer.WriteBoolean("drawScissors", false);
            }
        }

        /// <summary>
        /// Writes one address as a nested object under name, or nothing when the address is null;
        /// ReadQrAddress turns a missing node back into null.
        /// </summary>
        private static void WriteQrAddress(System.Text.Json.Utf8JsonWriter writer, string name, KdocQrAddress? address)
        {
            if (address == null)
            {
                return;
            }
            writer.WriteStartObject(name);
            writer.WriteBoolean("structured", address.Structured);
            writer.WriteString("name", address.Name);
            writer.WriteString("line1", address.Line1);
            writer.WriteString("line2", address.Line2);
            // Postal code and town are written only for structured addresses, so an unstructured
            // address reads back with both as empty strings.
            if (address.Structured)
            {
                writer.WriteString("postalCode", address.PostalCode);
                writer.WriteString("town", address.Town);
            }
            writer.WriteString("country", address.Country);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Latex and mathFont are always written, even when empty. Size 11 pt, display false, no
        /// colour and left alignment are ReadFormula's defaults and are therefore omitted.
        /// </summary>
        internal static void WriteFormula(System.Text.Json.Utf8JsonWriter writer, KdocFormula formula)
        {
            writer.WriteString("latex", formula.Latex);
            writer.WriteString("mathFont", formula.MathFont);
            if (formula.SizePt != 11)
            {
                writer.WriteNumber("sizePt", KdocStyleJson.Round(formula.SizePt));
            }
            if (formula.Display)
            {
                writer.WriteBoolean("display", true);
            }
            if (formula.Color is { } color)
            {
                KdocStyleJson.WriteColor(writer, "color", color);
            }
            if (formula.Alignment != TextAlignment.Left)
            {
                writer.WriteString("alignment", formula.Alignment.ToString());
            }
        }

        /// <summary>
        /// Writes the form-field properties without regard to the field kind. A property that a
        /// kind does not use is still written whenever it differs from ReadField's default.
        /// </summary>
        internal static void WriteField(System.Text.Json.Utf8JsonWriter writer, KdocFormField field)
        {
            writer.WriteString("fieldName", field.FieldName);
            writer.WriteString("fieldKind", field.Kind.ToString());
            if (field.Choices.Count > 0)
            {
                writer.WriteStartArray("choices");
                foreach (var choice in field.Choices)
                {
                    writer.WriteStringValue(choice);
                }
                writer.WriteEndArray();
            }
            // The values given here, 12 and 6, are the same defaults ReadField passes to
            // node.Number for optionSize and optionSpacing.
            KdocPartJson.WriteIfNot(writer, "optionSize", field.OptionSize, 12);
            KdocPartJson.WriteIfNot(writer, "optionSpacing", field.OptionSpacing, 6);
            if (field.BackgroundColor is { } background)
            {
                KdocStyleJson.WriteColor(writer, "backgroundColor", background);
            }
            // Each colour can carry a spot colour next to the plain colour; WriteSpot writes
            // nothing when it is null.
            WriteSpot(writer, "backgroundColorSpot", field.BackgroundColorSpot);
            if (field.BorderColor is { } border)
            {
                KdocStyleJson.WriteColor(writer, "borderColor", border);
            }
            WriteSpot(writer, "borderColorSpot", field.BorderColorSpot);
            KdocPartJson.WriteIfNot(writer, "borderWidth", field.BorderWidth, 0.0);
            if (field.TextColor is { } text)
            {
                KdocStyleJson.WriteColor(writer, "textColor", text);
            }
            WriteSpot(writer, "textColorSpot", field.TextColorSpot);
            KdocPartJson.WriteIfNot(writer, "fontSize", field.FontSize, 0.0);
            KdocPartJson.WriteOptionalString(writer, "value", field.Value);
            if (field.MaxLen != 0)
            {
                writer.WriteNumber("maxLen", field.MaxLen);
            }
            KdocPartJson.WriteIfTrue(writer, "multiline", field.Multiline);
            KdocPartJson.WriteIfTrue(writer, "password", field.Password);
            KdocPartJson.WriteIfTrue(writer, "comb", field.Comb);
            if (field.Alignment != TextAlignment.Left)
            {
                writer.WriteString("alignment", field.Alignment.ToString());
            }
            KdocPartJson.WriteIfTrue(writer, "readOnly", field.ReadOnly);
            KdocPartJson.WriteIfTrue(writer, "required", field.Required);
            KdocPartJson.WriteIfTrue(writer, "checked", field.Checked);
            // "Yes" is the on-state name ReadField falls back to, so only other names are written.
            if (field.OnValue != "Yes")
            {
                writer.WriteString("onValue", field.OnValue);
            }
            KdocPartJson.WriteOptionalString(writer, "selectedValue", field.SelectedValue);
            // SelectedValues is written whenever it is non-null, even as an empty array. ReadField
            // creates the list only when the key is present, so null and an empty list stay
            // distinct after a round trip.
            if (field.SelectedValues is { } selected)
            {
                writer.WriteStartArray("selectedValues");
                foreach (var value in selected)
                {
                    writer.WriteStringValue(value);
                }
                writer.WriteEndArray();
            }
            KdocPartJson.WriteIfTrue(writer, "noToggleToOff", field.NoToggleToOff);
            KdocPartJson.WriteIfTrue(writer, "editable", field.Editable);
            KdocPartJson.WriteIfTrue(writer, "sort", field.Sort);
            KdocPartJson.WriteIfTrue(writer, "multiSelect", field.MultiSelect);
            // Each action is written as a trigger and script pair; ReadField later drops any pair
            // whose trigger or script is empty.
            if (field.Actions.Count > 0)
            {
                writer.WriteStartArray("actions");
                foreach (var action in field.Actions)
                {
                    writer.WriteStartObject();
                    writer.WriteString("trigger", action.Trigger);
                    writer.WriteString("javaScript", action.JavaScript);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
        }

        /// <summary>
        /// Builds a barcode from a node, using defaults for missing keys that mirror what
        /// WriteBarcode leaves out. Content falls back to an empty string rather than null, so
        /// validation can test its length.
        /// </summary>
        internal static KdocBarcode ReadBarcode(KdocJson node)
        {
            var code = new KdocBarcode
            {
                Symbology = node.Enum("symbology", BarcodeSymbology.Code128),
                Content = node.String("content") ?? string.Empty,
                BarHeightModules = node.Integer("barHeightModules", 40),
                Unit = node.Enum("unit", LengthUnit.Millimeters),
                ModuleSize = node.OptionalNumber("moduleSize"),
                TargetSize = node.OptionalNumber("targetSize"),
                IncludeQuietZone = node.Boolean("includeQuietZone", true),
                QuietZoneModules = node.OptionalInteger("quietZoneModules"),
                Foreground = node.Color("foreground", false),
                Background = node.Color("background", false),
                SwissCross = node.Boolean("swissCross", false),
                CaptionText = node.String("caption")
            };
            // Elements are read whatever the symbology is, so a node carrying both content and
            // elements yields a barcode with both filled.
            foreach (var element in node.Items("elements"))
            {
                code.Elements.Add(new KdocGs1Element(element.String("ai") ?? string.Empty,
                                                     element.String("value") ?? string.Empty));
            }
            return code;
        }

        /// <summary>
        /// Reads a QR bill with the defaults WriteQrBill omits. Currency gets CHF both as String's
        /// fallback and again through ?? in case the call still returns null.
        /// </summary>
        internal static KdocQrBill ReadQrBill(KdocJson node)
        {
            var bill = new KdocQrBill
            {
                Iban = node.String("iban"),
                Currency = node.String("currency", "CHF") ?? "CHF",
                Amount = KdocPartJson.ReadDecimal(node, "amount"),
                ReferenceType = node.Enum("referenceType", SwissQrReferenceType.NoReference),
                Reference = node.String("reference"),
                UnstructuredMessage = node.String("message"),
                BillingInformation = node.String("billingInformation"),
                Creditor = ReadQrAddress(node.Child("creditor")),
                UltimateCreditor = ReadQrAddress(node.Child("ultimateCreditor")),
                UltimateDebtor = ReadQrAddress(node.Child("debtor")),
                Language = node.Enum("language", SwissQrBillLanguage.German),
                DrawSeparationLines = node.Boolean("drawSeparationLines", true),
                DrawScissors = node.Boolean("drawScissors", true)
            };
            // Each alternative procedure is a bare string item read with SelfString. A null item
            // becomes an empty string, so the list keeps the array's length.
            foreach (var procedure in node.Items("alternativeProcedures"))
            {
                bill.AlternativeProcedures.Add(procedure.SelfString() ?? string.Empty);
            }
            return bill;
        }

        /// <summary>
        /// Returns null both for a missing address node and for an explicit JSON null.
        /// </summary>
        private static KdocQrAddress? ReadQrAddress(KdocJson node)
        {
            if (!node.Exists || node.IsNull)
            {
                return null;
            }
            var address = new KdocQrAddress();
            // A missing "structured" key counts as structured, although WriteQrAddress always
            // writes the flag.
            address.Structured = node.Boolean("structured", true);
            address.Name = node.String("name") ?? string.Empty;
            address.Line1 = node.String("line1") ?? string.Empty;
            address.Line2 = node.String("line2") ?? string.Empty;
            // Postal code and town are read even for unstructured addresses and are then empty,
            // because WriteQrAddress left them out.
            address.PostalCode = node.String("postalCode") ?? string.Empty;
            address.Town = node.String("town") ?? string.Empty;
            address.Country = node.String("country") ?? string.Empty;
            return address;
        }

        /// <summary>
        /// Reads a formula with the same defaults WriteFormula omits: 11 pt, not display, no
        /// colour, left aligned. Missing text values become empty strings.
        /// </summary>
        internal static KdocFormula ReadFormula(KdocJson node)
        {
            var formula = new KdocFormula
            {
                Latex = node.String("latex") ?? string.Empty,
                MathFont = node.String("mathFont") ?? string.Empty,
                SizePt = node.Number("sizePt", 11),
                Display = node.Boolean("display", false),
                Color = node.Color("color", false),
                Alignment = node.Enum("alignment", TextAlignment.Left)
            };
            return formula;
        }

        /// <summary>
        /// Writes a spot colour as an object holding the colorant name and its CMYK colour, or
        /// nothing when spot is null.
        /// </summary>
        private static void WriteSpot(System.Text.Json.Utf8JsonWriter writer, string name, KdocSpotColor? spot)
        {
            if (spot is null)
            {
                return;
            }
            writer.WriteStartObject(name);
            writer.WriteString("colorant", spot.Colorant);
            KdocStyleJson.WriteColor(writer, "cmyk", spot.Cmyk);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Reads a spot colour only when the key is present, and returns null instead of failing
        /// when the entry is incomplete.
        /// </summary>
        private static KdocSpotColor? ReadSpot(KdocJson node, string name)
        {
            if (!node.Has(name))
            {
                return null;
            }
            var child = node.Child(name);
            var colorant = child.String("colorant");
            var cmyk = child.Color("cmyk", true);
            // A spot colour needs a colorant name and exactly four CMYK components. For example, a
            // three-value "cmyk" array drops the whole entry, and the field reads back with that
            // spot property null.
            if (string.IsNullOrEmpty(colorant) || cmyk is null || cmyk.Count != 4)
            {
                return null;
            }
            return new KdocSpotColor(colorant, cmyk);
        }

        /// <summary>
        /// Writes the drawing operations as a "tikz" array property; a null or empty list writes no
        /// key at all.
        /// </summary>
        internal static void WriteTikz(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.List<KdocTikzOperation>? operations)
        {
            if (operations == null || operations.Count <= 0)
            {
                return;
            }
            writer.WriteStartArray("tikz");
            foreach (var operation in operations)
            {
                writer.WriteStartObject();
                writer.WriteString("kind", operation.Kind);
                KdocPartJson.WriteNumberList(writer, "points", operation.Points);
                // Fill, stroke and dash are written only when they hold at least one value, so an
                // empty list is treated the same as null.
                if (operation.Fill is { Count: > 0 } fill)
                {
                    KdocStyleJson.WriteColor(writer, "fill", fill);
                }
                if (operation.Stroke is { Count: > 0 } stroke)
                {
                    KdocStyleJson.WriteColor(writer, "stroke", stroke);
                }
                // The skipped values are the defaults ReadTikz passes: 1.0 for line width and
                // opacity, and 0.0 for the radii and angles.
                KdocPartJson.WriteIfNot(writer, "lineWidth", operation.LineWidth, 1.0);
                KdocPartJson.WriteIfTrue(writer, "closed", operation.Closed);
                KdocPartJson.WriteIfNot(writer, "opacity", operation.Opacity, 1.0);
                if (operation.Dash is { Count: > 0 } dash)
                {
                    KdocPartJson.WriteNumberList(writer, "dash", dash);
                }
                KdocPartJson.WriteIfTrue(writer, "arrowStart", operation.ArrowStart);
                KdocPartJson.WriteIfTrue(writer, "arrowEnd", operation.ArrowEnd);
                KdocPartJson.WriteOptionalString(writer, "text", operation.Text);
                KdocPartJson.WriteIfNot(writer, "radiusX", operation.RadiusX, 0.0);
                KdocPartJson.WriteIfNot(writer, "radiusY", operation.RadiusY, 0.0);
                KdocPartJson.WriteIfNot(writer, "startAngle", operation.StartAngleDeg, 0.0);
                KdocPartJson.WriteIfNot(writer, "endAngle", operation.EndAngleDeg, 0.0);
                // Anchor and arrow tips are compared ordinally with their defaults "Center" and
                // "Simple", so a differently cased value such as "center" is still written out.
                if (!string.Equals(operation.Anchor, "Center", StringComparison.Ordinal))
                {
                    writer.WriteString("anchor", operation.Anchor);
                }
                if (!string.Equals(operation.TipStart, "Simple", StringComparison.Ordinal))
                {
                    writer.WriteString("tipStart", operation.TipStart);
                }
                if (!string.Equals(operation.TipEnd, "Simple", StringComparison.Ordinal))
                {
                    writer.WriteString("tipEnd", operation.TipEnd);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// Reads each item of "tikz" into an operation. A missing kind becomes "Polyline" and
        /// missing points an empty array, while dash is taken as Numbers returns it, without that
        /// fallback.
        /// </summary>
        internal static System.Collections.Generic.List<KdocTikzOperation> ReadTikz(KdocJson node)
        {
            var operations = new System.Collections.Generic.List<KdocTikzOperation>();
            foreach (var operation in node.Items("tikz"))
            {
                operations.Add(new KdocTikzOperation
                {
                    Kind = operation.String("kind") ?? "Polyline",
                    Points = operation.Numbers("points") ?? Array.Empty<double>(),
                    Fill = operation.Color("fill", true),
                    Stroke = operation.Color("stroke", true),
                    LineWidth = operation.Number("lineWidth", 1),
                    Closed = operation.Boolean("closed", false),
                    Opacity = operation.Number("opacity", 1),
                    Dash = operation.Numbers("dash"),
                    ArrowStart = operation.Boolean("arrowStart", false),
                    ArrowEnd = operation.Boolean("arrowEnd", false),
                    Text = operation.String("text"),
                    RadiusX = operation.Number("radiusX", 0),
                    RadiusY = operation.Number("radiusY", 0),
                    StartAngleDeg = operation.Number("startAngle", 0),
                    EndAngleDeg = operation.Number("endAngle", 0),
                    Anchor = operation.String("anchor", "Center") ?? "Center",
                    TipStart = operation.String("tipStart", "Simple") ?? "Simple",
                    TipEnd = operation.String("tipEnd", "Simple") ?? "Simple"
                });
            }
            return operations;
        }

        /// <summary>
        /// Reads a form field with defaults matching what WriteField omits. Required text values
        /// fall back to empty strings, while Value and SelectedValue may stay null.
        /// </summary>
        internal static KdocFormField ReadField(KdocJson node)
        {
            var field = new KdocFormField
            {
                FieldName = node.String("fieldName") ?? string.Empty,
                Kind = node.Enum("fieldKind", FormFieldKind.Text),
                OptionSize = node.Number("optionSize", 12),
                OptionSpacing = node.Number("optionSpacing", 6),
                BackgroundColor = node.Color("backgroundColor", false),
                BackgroundColorSpot = ReadSpot(node, "backgroundColorSpot"),
                BorderColor = node.Color("borderColor", false),
                BorderColorSpot = ReadSpot(node, "borderColorSpot"),
                BorderWidth = node.Number("borderWidth", 0),
                TextColor = node.Color("textColor", false),
                TextColorSpot = ReadSpot(node, "textColorSpot"),
                FontSize = node.Number("fontSize", 0),
                Value = node.String("value"),
                MaxLen = node.Integer("maxLen", 0),
                Multiline = node.Boolean("multiline", false),
                Password = node.Boolean("password", false),
                Comb = node.Boolean("comb", false),
                Alignment = node.Enum("alignment", TextAlignment.Left),
                ReadOnly = node.Boolean("readOnly", false),
                Required = node.Boolean("required", false),
                Checked = node.Boolean("checked", false),
                OnValue = node.String("onValue", "Yes") ?? "Yes",
                SelectedValue = node.String("selectedValue"),
                NoToggleToOff = node.Boolean("noToggleToOff", false),
                Editable = node.Boolean("editable", false),
                Sort = node.Boolean("sort", false),
                MultiSelect = node.Boolean("multiSelect", false)
            };
            // A null choice item becomes an empty string, so each choice keeps the index it has in
            // the JSON array, which the validation messages use.
            foreach (var choice in KdocPartJson.Capped(node, node.Items("choices"), "choices"))
            {
                field.Choices.Add(KdocPartJson.ReadStringValue(choice) ?? string.Empty);
            }
            // The list is created only when the key exists, which keeps a missing key (null) apart
            // from an empty array (empty list).
            if (node.Has("selectedValues"))
            {
                var selected = new System.Collections.Generic.List<string>();
                foreach (var value in KdocPartJson.Capped(node, node.Items("selectedValues"), "selectedValues"))
                {
                    selected.Add(KdocPartJson.ReadStringValue(value) ?? string.Empty);
                }
                field.SelectedValues = selected;
            }
            foreach (var action in KdocPartJson.Capped(node, node.Items("actions"), "actions"))
            {
                var trigger = action.String("trigger") ?? string.Empty;
                var script = action.String("javaScript") ?? string.Empty;
                // An action missing either its trigger or its script is dropped silently rather
                // than kept half-filled.
                if (trigger.Length > 0 && script.Length > 0)
                {
                    field.Actions.Add(new FieldActionScript(trigger, script));
                }
            }
            return field;
        }
    }
}
