/*
 * Checks barcode and form-field blocks and adds errors and warnings to a KdocValidationReport.
 * Each finding is tagged with the part and with a path extended by the property name or index.
 * Apart from a null block, checking continues after a finding, so one call can report several
 * problems. ValidateField can share an ObjectContext across calls to enforce document-wide
 * field-name rules. The order of those calls decides which occurrence a duplicate message points
 * back to.
 */
using System;
using AlnoTo.Barcode;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Pdf.Forms;
using Wellavik.PDFTools.Layout;

namespace Wellavik.PDFTools.DocumentFormat
{
    /// <summary>
    /// Prüfung der Fachblöcke: Barcode und Formularfeld.
    /// </summary>
    internal static class KdocFachrahmenPruefung
    {
        /// <summary>
        /// A GS1-128 needs elements, each with an identifier, and any other symbology needs
        /// content. Every barcode also needs a module size or a target size, and a positive bar
        /// height.
        /// </summary>
        internal static void ValidateBarcode(KdocValidationReport report, string part, string path, KdocBarcode? code)
        {
            if (code == null)
            {
                report.Error(part, path, "Einem Barcode-Rahmen fehlen die Nutzdaten.");
                return;
            }
            if (code.Symbology == BarcodeSymbology.Gs1_128)
            {
                if (code.Elements.Count == 0)
                {
                    report.Error(part, path + ".elements",
                        "Ein GS1-128 traegt Anwendungskennungen; ohne sie hat er keinen Inhalt.");
                }
                foreach (var element in code.Elements)
                {
                    // Each element without an identifier gets its own error at the same path, so
                    // three such elements give three identical entries.
                    if (string.IsNullOrEmpty(element.ApplicationIdentifier))
                    {
                        report.Error(part, path + ".elements", "Eine Anwendungskennung ohne 'ai' laesst sich nicht zuordnen.");
                    }
                }
            }
            else if (code.Content.Length == 0)
            {
                report.Error(part, path + ".content", $"Ein {code.Symbology} ohne Inhalt hat keine Nutzdaten.");
            }
            if (code.ModuleSize == null && code.TargetSize == null)
            {
                report.Error(part, path,
                    "Ohne 'moduleSize' oder 'targetSize' ist die Groesse des Barcodes unbestimmt.");
            }
            // Catches 0 or a negative height read from the file; ReadBarcode supplies 40 only when
            // the key is missing.
            if (code.BarHeightModules <= 0)
            {
                report.Error(part, path + ".barHeightModules", "Die Balkenhoehe muss groesser als 0 Module sein.");
            }
        }

        /// <summary>
        /// Checks a field's name, its choices and the rules of its kind. Context, when given,
        /// carries the names seen earlier, so all fields of one document must be passed the same
        /// context.
        /// </summary>
        internal static void ValidateField(KdocValidationReport report, string part, string path, KdocFormField? field,
                                           KdocValidator.ObjectContext? context)
        {
            if (field == null)
            {
                report.Error(part, path, "Ein Formularfeld braucht einen 'fieldName' und eine 'fieldKind'.");
                return;
            }
            // The name checks exclude one another: an empty name or one with a dot is reported and
            // never entered into context, so it cannot clash with later fields.
            if (field.FieldName.Length == 0)
            {
                report.Error(part, path + ".fieldName",
                    "Ein Formularfeld braucht einen Namen — er ist die Handhabe, unter der es spaeter ausgefuellt wird.");
            }
            else if (field.FieldName.Contains('.', StringComparison.Ordinal))
            {
                report.Error(part, path + ".fieldName",
                    "Der Feldname '" + field.FieldName + "' enthaelt einen Punkt. Der Punkt trennt in PDF die Ebenen der "
                    + "Feld-Hierarchie und darf deshalb nicht Teil eines Namens sein.");
            }
            else if (context != null)
            {
                // AcroForm-Feldnamen sind DOKUMENTWEIT eindeutig — ein zweites Feld mit gleichem Namen wäre in PDF
                // DASSELBE Feld, kein zweites Eingabefeld mit gleicher Beschriftung.
                if (!context.FieldNames.TryGetValue(field.FieldName, out var previous))
                {
                    // The first field with a name is recorded with its location and kind, and
                    // later fields with that name are compared against it without replacing it.
                    // Example: two Text fields named "Kunde" pass as widgets of one field; Text
                    // then ComboBox is an error, and a repeated RadioGroup is always an error.
                    context.FieldNames[field.FieldName] = (part + ": " + path, field.Kind.ToString());
                }
                else if (previous.Item2 != field.Kind.ToString() || field.Kind == FormFieldKind.RadioGroup)
                {
                    report.Error(part, path + ".fieldName",
                        $"Das Formularfeld '{field.FieldName}' gibt es bereits ({previous.Item1}) mit "
                        + "einer anderen Feldart oder als Optionsgruppe. AcroForm-Feldnamen sind DOKUMENTWEIT eindeutig: "
                        + "zwei Felder gleichen Namens waeren in PDF DASSELBE Feld — mehrere Widgets DESSELBEN Feldes "
                        + "(KDX13) sind nur innerhalb derselben (nicht-Optionsgruppen-) Feldart erlaubt.");
                }
            }
            // Collects the distinct choices and reports each repeat at its own index; for example,
            // choices A, B, A give one error at choices[2]. CheckSelected then receives this set
            // in the kind-specific checks.
            var values = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            for (var i = 0; i < field.Choices.Count; i++)
            {
                if (!values.Add(field.Choices[i]))
                {
                    report.Error(part, path + ".choices[" + KdocValidator.Invariant(i) + "]",
                        "Der Wert '" + field.Choices[i] + "' kommt mehrfach vor. Die Werte eines Auswahlfeldes sind "
                        + "seine Schnittstelle zum Ausfuellen; ein doppelter waere mehrdeutig.");
                }
            }
            switch (field.Kind)
            {
                case FormFieldKind.RadioGroup:
                    if (field.Choices.Count == 0)
                    {
                        report.Error(part, path + ".choices", "Eine Optionsgruppe braucht mindestens eine Option.");
                    }
                    if (field.OptionSize <= 0)
                    {
                        report.Error(part, path + ".optionSize", "Die Kantenlaenge eines Optionspunkts muss groesser als 0 sein.");
                    }
                    KdocValidator.CheckSelected(report, part, path + ".selectedValue", field.SelectedValue, values);
                    break;
                case FormFieldKind.ComboBox:
                    // Eine Kombination kann freien Text erlauben (Editable) — nur OHNE ihn muss der Vorbelegungswert eine Auswahl sein.
                    if (!field.Editable)
                    {
                        KdocValidator.CheckSelected(report, part, path + ".selectedValue", field.SelectedValue, values);
                    }
                    break;
                case FormFieldKind.ListBox:
                    if (field.SelectedValues is { } selected)
                    {
                        // Mehr als ein vorgewählter Wert braucht die Mehrfachauswahl.
                        if (selected.Count > 1 && !field.MultiSelect)
                        {
                            report.Error(part, path + ".selectedValues",
                                "Es sind " + KdocValidator.Invariant(selected.Count) + " Werte vorgewaehlt, das Feld erlaubt aber keine "
                                + "Mehrfachauswahl. Setze 'multiSelect': true oder waehle nur einen Wert vor.");
                        }
                        // Each preselected value is checked on its own, with its index in the
                        // path.
                        for (var i = 0; i < selected.Count; i++)
                        {
                            KdocValidator.CheckSelected(report, part, path + ".selectedValues[" + KdocValidator.Invariant(i) + "]", selected[i], values);
                        }
                    }
                    break;
                case FormFieldKind.Text:
                    // ZEICHENPOSITIONEN ('comb') verteilen Zeichen auf einem festen Raster — der PDF-Schlüssel setzt
                    // MaxLen voraus, sonst gäbe es nichts zu verteilen.
                    if (field.Comb && field.MaxLen <= 0)
                    {
                        report.Error(part, path + ".comb",
                            "Feste Zeichenpositionen ('comb') wirken nur zusammen mit 'maxLen' > 0 — ohne die Zeichenzahl "
                            + "gaebe es nichts zu verteilen.");
                    }
                    // A Text field with comb set and maxLen -1 gets both this error and the comb
                    // error above.
                    if (field.MaxLen < 0)
                    {
                        report.Error(part, path + ".maxLen", "Die maximale Zeichenzahl darf nicht negativ sein.");
                    }
                    break;
                // Every kind not named above lands here and needs a non-empty on-state name;
                // ReadField supplies "Yes" when the key is missing.
                default:
                    if (field.OnValue.Length == 0)
                    {
                        report.Error(part, path + ".onValue",
                            "Der Name des „an\"-Zustands eines Ankreuzfeldes darf nicht leer sein.");
                    }
                    break;
            }
            // Choices on kinds other than the three choice kinds draw only a warning, not an
            // error.
            if (field.Kind is not (FormFieldKind.RadioGroup or FormFieldKind.ComboBox or FormFieldKind.ListBox)
                && field.Choices.Count > 0)
            {
                report.Warning(part, path + ".choices",
                    $"Ein Feld der Art '{field.Kind}' hat keine Auswahlwerte — 'choices' bleibt wirkungslos.");
            }
            // The border-width check runs after the switch, so it applies to every kind.
            if (field.BorderWidth < 0)
            {
                report.Error(part, path + ".borderWidth", "Die Randbreite darf nicht negativ sein.");
            }
        }
    }
}
