/*
 * Fills AcroForm fields in a PDF byte buffer and returns the original bytes with one appended
 * incremental revision. Fill first checks the value map, then loads the document, and returns a
 * status-only result for unloadable, encrypted, form-less or dynamic-XFA documents. Checkbox and
 * radio fields are written at once by ApplyButton. Text and list-box fields are first prepared by
 * PrepareText, which renders candidate appearances and registers fonts in a shared
 * FontResourceAllocator; EmitText writes them only after the font objects have numbers. One
 * running object-number counter, passed by ref, numbers every new object before
 * IncrementalWriter.AppendUpdate writes all collected updates together.
 */
namespace Wellavik.PDFTools.Forms;

using System.Globalization;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

/// <summary>
/// Fuellt AcroForm-Felder eines geladenen PDF-Dokuments inkrementell aus. Der Ablauf ist strikt —
/// Eingaben pruefen (ohne Seiteneffekt), Felder lokalisieren, Aussehen VORAB rendern (ohne Bytes
/// zu schreiben), erst dann alle Updates in EINE <see cref="IncrementalWriter.AppendUpdate"/>-Revision
/// zusammenfuehren (gemeinsames trailer-Dictionary, EINE xref-Tabelle).
/// </summary>
/// <remarks>
/// Ergebnisreihenfolge folgt der Reihenfolge der Eingabewerte und der Widgets.
/// Fehlerarten: <see cref="ArgumentNullException"/>/<see cref="ArgumentException"/> fuer
/// Aufruferfehler (null-Map, null-Schluessel oder null-Werte); Dokumentzustaende (nicht ladbar,
/// verschluesselt, ohne AcroForm, dynamisches XFA) sind DATEN im Ergebnis <see cref="PdfFillResult"/>.
/// </remarks>
public static class PdfFormFiller
{
    /// <summary>Hoechstzahl der Listenzeilen, die fuer die Schriftermittlung beruecksichtigt werden.</summary>
    private const int MaxChoiceLines = 256;

    /// <summary>
    /// Fuellt ein Dokument ohne Formschriftoptionen aus.
    /// </summary>
    /// <param name="original">Die Originaldatei (wird abschliessend inkrementell ergaenzt).</param>
    /// <param name="values">Feldname (vollqualifizierter Name) → Wert.</param>
    /// <returns>Das Ausfuellergebnis; <see cref="PdfFillResult.Status"/> beschreibt den Fall.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="values"/> ist null.</exception>
    /// <exception cref="ArgumentException">Die Map enthaelt null-Schluessel oder null-Werte.</exception>
    public static PdfFillResult Fill(ReadOnlyMemory<byte> original, IReadOnlyDictionary<string, string> values)
    {
        // Null options means the FontCatalog is built without form-font options.
        return Fill(original, values, null);
    }

    /// <summary>
    /// Fuellt ein Dokument mit Formschriftoptionen aus (wie
    /// <see cref="PdfFormFiller.Fill(ReadOnlyMemory{byte}, IReadOnlyDictionary{string, string})"/>).
    /// </summary>
    /// <param name="original">Die Originaldatei (wird abschliessend inkrementell ergaenzt).</param>
    /// <param name="values">Feldname (vollqualifizierter Name) → Wert.</param>
    /// <param name="options">
    /// Nullable: die Formschrift wird einmal pro Dokument ueber <see cref="FontCatalog"/> aus diesen
    /// Optionen aufgeloest.
    /// </param>
    /// <returns>Das Ausfuellergebnis; <see cref="PdfFillResult.Status"/> beschreibt den Fall.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="values"/> ist null.</exception>
    /// <exception cref="ArgumentException">Die Map enthaelt null-Schluessel oder null-Werte.</exception>
    public static PdfFillResult Fill(
        ReadOnlyMemory<byte> original, IReadOnlyDictionary<string, string> values, PdfFillOptions? options)
    {
        // Both checks run before the document is loaded, so caller errors throw even for bytes
        // that would not load.
        ArgumentNullException.ThrowIfNull(values);
        ValidateValues(values);

        PdfLoadResult loaded = PdfDocument.Load(original, null);
        if (loaded.Status != PdfLoadStatus.Success || loaded.Document is null)
        {
            // Each early exit returns empty filled and missed lists, so the requested names appear
            // in neither list.
            return new PdfFillResult(null, FillStatus.DocumentNotLoadable, [], []);
        }
        PdfDocument document = loaded.Document;
        // Verschluesselte Dokumente werden nicht bearbeitet.
        if (document.Trailer.ContainsKey("Encrypt"))
        {
            return new PdfFillResult(null, FillStatus.EncryptedNotSupported, [], []);
        }
        // The catalog entry may be a direct dictionary or a reference; the resolver handles both,
        // and anything that is not a dictionary counts as no form.
        PdfDictionary? acroForm = document.Resolver.Resolve<PdfDictionary>(document.Catalog["AcroForm"]);
        if (acroForm is null)
        {
            return new PdfFillResult(null, FillStatus.NoAcroForm, [], []);
        }
        XfaClassification xfa = document.GetXfaClassification();
        if (xfa == XfaClassification.Dynamic)
        {
            return new PdfFillResult(null, FillStatus.DynamicXfaNotSupported, [], []);
        }
        // An id exists only when the AcroForm is an indirect object; without one,
        // AppendAcroFormUpdate rewrites the catalog instead.
        PdfObjectId? acroFormId = document.Catalog["AcroForm"] is PdfReference acroFormReference
            ? acroFormReference.Id
            : null;

        IReadOnlyList<LocatedField> located = new AcroFormFieldLocator(document.Resolver).Locate(acroForm);
        // Names are matched case-sensitively and ordinally, so "Name" and "name" are different
        // fields.
        Dictionary<string, LocatedField> byName = new(StringComparer.Ordinal);
        foreach (LocatedField located1 in located)
        {
            byName[located1.FullyQualifiedName] = located1;     // letzte Definition je Name (12.7.4.2)
        }
        // The counter is fixed before any update is built, so new objects never reuse a number
        // that the trailer or a located field or widget already holds.
        int nextObjectNumber = NextObjectNumber(document, located);
        List<IncrementalWriter.PdfUpdate> updates = [];
        List<string> filled = [];
        List<string> missed = [];
        FontCatalog fonts = FontCatalog.Build(document, acroForm, options);
        // The allocator starts at 0 because the first free number for font objects is known only
        // after every button has taken its appearance numbers.
        FontResourceAllocator allocator = new(0);
        List<PendingField> pending = [];

        // The enumeration order of the map sets the order of the filled and missed lists and the
        // order in which object numbers are handed out.
        foreach ((string name, string text) in values)
        {
            if (!byName.TryGetValue(name, out LocatedField? field))
            {
                missed.Add(name);
                continue;
            }
            switch (field.Type)
            {
                case PdfFieldType.RadioButton:
                case PdfFieldType.CheckBox:
                    // Buttons need no fonts, so their updates and form numbers are created right
                    // away.
                    ApplyButton(document, field, text, updates, ref nextObjectNumber);
                    filled.Add(name);
                    break;
                case PdfFieldType.Text:
                case PdfFieldType.ListBox:
                    // Text and list-box fields are only prepared here; rendering them registers
                    // fonts in the allocator, and their form objects get numbers later.
                    pending.Add(PrepareText(document,
                        field,
                        text,
                        fonts,
                        allocator));
                    filled.Add(name);
                    break;
                // A field that exists but has any other type is reported as missed.
                default:
                    missed.Add(name);
                    break;
            }
        }

        // The font objects get numbers directly after those used by the buttons, and the text
        // appearance forms continue from the allocator's next number.
        allocator.SetFirstObjectNumber(nextObjectNumber);
        IReadOnlyDictionary<string, PdfObject> allFontResources = allocator.FontResources;
        foreach ((PdfObjectId id, PdfObject extra) in allocator.ExtraObjects)
        {
            updates.Add(new IncrementalWriter.PdfUpdate(id, extra));
        }
        nextObjectNumber = allocator.NextObjectNumber;
        foreach (PendingField pendingField in pending)
        {
            EmitText(pendingField, allFontResources, updates, ref nextObjectNumber);
        }

        // Only a hybrid XFA document has its /XFA entry removed; a static or absent XFA is left
        // alone.
        AppendAcroFormUpdate(document, acroForm, acroFormId, xfa == XfaClassification.Hybrid, updates);
        // Success is returned even when every requested name ended up in the missed list.
        return new PdfFillResult(
            IncrementalWriter.AppendUpdate(original, updates, document.Trailer),
            FillStatus.Success,
            filled,
            missed);
    }

    /// <summary>Ungueltige Aufrufwerte: null-Schluessel oder null-Wert.</summary>
    private static void ValidateValues(IReadOnlyDictionary<string, string> values)
    {
        // The loop stops at the first null key or value in enumeration order. A standard
        // Dictionary rejects null keys, but other IReadOnlyDictionary implementations may yield
        // them.
        foreach ((string name, string text) in values)
        {
            if (name is null)
            {
                throw new ArgumentException("values enthaelt einen null-Schluessel (Feldname).", nameof(values));
            }
            if (text is null)
            {
                throw new ArgumentException("Feld '" + name + "': Wert darf nicht null sein.", nameof(values));
            }
        }
    }

    /// <summary>
    /// Naechste freie Objektnummer: das Maximum aus Trailer-Size, jeder Feldnummer + 1 und
    /// jeder Widget-Nummer + 1.
    /// </summary>
    private static int NextObjectNumber(PdfDocument document, IReadOnlyList<LocatedField> located)
    {
        // A missing or non-integer trailer /Size counts as 1. Example: Size 120 with a widget
        // numbered 130 gives 131.
        int size = document.Trailer["Size"] is PdfInteger trailerSize ? (int)trailerSize.Value : 1;
        foreach (LocatedField located1 in located)
        {
            size = Math.Max(size, located1.Id.Number + 1);
            foreach (LocatedWidget widget in located1.Widgets)
            {
                size = Math.Max(size, widget.Id.Number + 1);
            }
        }
        return size;
    }

    /// <summary>
    /// Textfeld vorbereiten: Zeichenkette, Aussehen (gerendertes Kandidaten-Aussehen), /DA,
    /// Widget-Daten fuer die spaetere Stream-/Widget-Erzeugung.
    /// </summary>
    private static PendingField PrepareText(
        PdfDocument document,
        LocatedField field,
        string value,
        FontCatalog catalog,
        FontResourceAllocator allocator)
    {
        ObjectResolver resolver = document.Resolver;
        // /V is stored as Latin-1 bytes, or as UTF-16BE with a BOM when any character needs it.
        PdfString vString = new(EncodeTextString(value), false);
        PdfArray? indexArray = null;
        List<(int Index, string Text, string Export)>? choices = null;
        int selected = -1;
        // For a list box the value is matched ordinally against the first text of each option.
        // selected is the position in the read list, while selectedOption is the original /Opt
        // index. Example: /Opt [7, (A), (B)] reads as entries with indexes 1 and 2; value "B"
        // gives selected 1 and /I [2].
        if (field.Type == PdfFieldType.ListBox)
        {
            int selectedOption = -1;
            try
            {
                choices = ReadChoiceOptions(resolver, field.Node);
                int found = choices.FindIndex(o => o.Text == value);
                selected = found;
                selectedOption = found >= 0 ? choices[found].Index : -1;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
            {
                // Any failure while reading /Opt leaves the field with no choice lines and an
                // empty /I.
                choices = null;
                selected = -1;
                selectedOption = -1;
            }
            // An empty /I array is written when no option matches the value.
            indexArray = selectedOption < 0
                ? new PdfArray()
                : new PdfArray { new PdfInteger(selectedOption) };
        }
        PdfDefaultAppearance? declared = ParseDefaultAppearance(document, field);
        // Without a /DA, the size is 0 and the colour list is empty; both go to the renderer
        // unchanged.
        double fontSize = declared?.FontSize ?? 0;
        IReadOnlyList<double> textColor = declared?.ColorComponents ?? [];
        ResolvedFont resolved = catalog.Resolve(declared?.FontName);
        // Rendered list lines use the second text of each option pair, while matching used the
        // first.
        List<string>? choiceTexts = choices?.Select(o => o.Export).ToList();
        // A text field contributes its single value for font lookup. A list box contributes at
        // most MaxChoiceLines option texts, or none if /Opt could not be read.
        IEnumerable<string> lines = field.Type != PdfFieldType.ListBox
            ? [value]
            : choiceTexts is null
                ? Enumerable.Empty<string>()
                : choiceTexts.Take(MaxChoiceLines);
        // Fonts are collected from the text before rendering so that the field's resource
        // dictionary names every font its runs may need.
        IReadOnlyList<string> fontNames = CollectFontNames(resolved, allocator, lines);
        PdfInteger? ff = field.Node["Ff"] as PdfInteger;
        int flags = ff is null ? 0 : (int)ff.Value;
        bool multiline = (flags & (1 << 12)) != 0;                      // Ff bit 13
        bool comb = (flags & (1 << 24)) != 0;                           // Ff bit 25
        // /MaxLen is read from the field node only, while /DA and /Q are also looked up on parent
        // nodes.
        PdfInteger? maxLength = resolver.Resolve(field.Node["MaxLen"]) as PdfInteger;
        int? maxChars = maxLength is null ? null : (int)maxLength.Value;
        int quadding = QuaddingOf(document, field);

        List<PendingWidget> widgets = [];
        foreach (LocatedWidget widgetLocated in field.Widgets)
        {
            PendingWidget pending = new(widgetLocated);
            try
            {
                // A widget without a usable /Rect keeps no appearance, and its Width and Height
                // stay 0.
                if (ReadWidgetBox(resolver, widgetLocated.Dictionary) is WidgetBox box)
                {
                    pending.Width = box.Width;
                    pending.Height = box.Height;
                    pending.Rendered = field.Type == PdfFieldType.ListBox
                        ? ChoiceAppearanceRenderer.Render(
                            new ChoiceAppearanceRequest(
                                choiceTexts ?? [],
                                selected,
                                box.Width,
                                box.Height,
                                fontSize,
                                new AppearanceColor(textColor, null),
                                new AppearanceColor(box.Background, null),
                                new AppearanceColor(box.BorderColor, null),
                                box.BorderWidth),
                            resolved,
                            allocator)
                        : TextAppearanceRenderer.Render(
                            new TextAppearanceRequest(
                                value,
                                box.Width,
                                box.Height,
                                fontSize,
                                new AppearanceColor(textColor, null),
                                quadding,
                                multiline,
                                comb,
                                maxChars,
                                new AppearanceColor(box.Background, null),
                                new AppearanceColor(box.BorderColor, null),
                                box.BorderWidth),
                            resolved,
                            allocator,
                            null,
                            AppearanceTextGeometry.FormField);
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
            {
                pending.Rendered = null;   // Widget bleibt ohne Aussehen
            }
            // A widget is kept even without an appearance, so EmitText still writes /V into it.
            widgets.Add(pending);
        }
        // The field and a widget share an object number when they are one merged dictionary;
        // EmitText then writes the field through that widget.
        bool fieldIsWidget = field.Widgets.Any(w => w.Id.Number == field.Id.Number);
        return new PendingField(field, vString, indexArray, fieldIsWidget, fontNames, widgets, fontSize,
            declared?.FontName, textColor);
    }

    /// <summary>
    /// Schreibt EIN vorbereitetes Textfeldergebnis in die Updatemenge: hoechstens ein Formobjekt
    /// je Widget; /V (und /I) am Feldobjekt und an jedem Widget.
    /// </summary>
    private static void EmitText(
        PendingField field,
        IReadOnlyDictionary<string, PdfObject> allFontResources,
        List<IncrementalWriter.PdfUpdate> updates,
        ref int nextObjectNumber)
    {
        // Nur die eigenen Schriftressourcen des Feldes
        Dictionary<string, PdfObject> resources = new(StringComparer.Ordinal);
        // Only this field's own fonts go into its forms' /Resources; a name the allocator did not
        // return is left out.
        foreach (string name in field.FontNames)
        {
            if (allFontResources.TryGetValue(name, out PdfObject? resource))
            {
                resources[name] = resource;
            }
        }
        PdfDictionary fieldNode = field.Field.Node;
        PdfObjectId fieldId = field.Field.Id;
        // A separate field object with its own widgets gets one update carrying /V and, for list
        // boxes, /I.
        if (!field.FieldIsWidget && field.Widgets.Count > 0)
        {
            PdfDictionary fieldDict = CopyWith(fieldNode, "V", field.VString);
            if (field.IndexArray is not null)
            {
                fieldDict["I"] = field.IndexArray;
            }
            updates.Add(new IncrementalWriter.PdfUpdate(fieldId, fieldDict));
        }
        foreach (PendingWidget pending in field.Widgets)
        {
            PdfObject? appearanceDefinition = null;
            if (pending.Rendered is { } drawn)
            {
                try
                {
                    PdfStream form = AppearanceStreamBuilder.BuildFormXObject(
                        drawn.ToBytes(),
                        pending.Width,
                        pending.Height,
                        resources);
                    // The number is taken only after the form built without error, so a failed
                    // build uses no object number.
                    PdfObjectId formId = new(nextObjectNumber++, 0);
                    updates.Add(new IncrementalWriter.PdfUpdate(formId, form));
                    appearanceDefinition = new PdfReference(formId.Number, 0);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
                {
                    appearanceDefinition = null;
                }
            }
            // For the merged widget the copy starts from the field node, so it carries the field's
            // entries and also gets /I.
            bool innerWidget = pending.Widget.Id.Number == fieldId.Number;
            PdfDictionary widgetDict = CopyWith(innerWidget ? fieldNode : pending.Widget.Dictionary, "V", field.VString);
            if (field.IndexArray is not null && innerWidget)
            {
                widgetDict["I"] = field.IndexArray;
            }
            if (appearanceDefinition is not null)
            {
                widgetDict["AP"] = new PdfDictionary { ["N"] = appearanceDefinition };
            }
            // /DA is rewritten only when the renderer used another size than the declared one.
            // Example: a declared size of 0 rendered at 9 leads to a /DA with size 9.
            if (pending.Rendered is { } rendered &&
                Math.Abs(rendered.FontSize - field.DeclaredFontSize) > 1e-9)
            {
                widgetDict["DA"] = BuildDefaultAppearance(field, rendered);
            }
            updates.Add(new IncrementalWriter.PdfUpdate(pending.Widget.Id, widgetDict));
        }
        // A field with no widgets still gets its /V (and /I) on the field object.
        if (field.Widgets.Count == 0)
        {
            PdfDictionary fieldDict = CopyWith(fieldNode, "V", field.VString);   // /V ist Vererbungsschluessel (12.7.4.3)
            if (field.IndexArray is not null)
            {
                fieldDict["I"] = field.IndexArray;
            }
            updates.Add(new IncrementalWriter.PdfUpdate(fieldId, fieldDict));
        }
    }

    /// <summary>
    /// /DA-String mit der gerenderten Schriftgroesse; ohne deklarierte Schrift wird der
    /// Ressourcenname der Standardschrift verwendet.
    /// </summary>
    private static PdfString BuildDefaultAppearance(PendingField field, RenderedAppearance drawn)
    {
        // With no declared font name, the resource name of standard Helvetica is used.
        string fontName = string.IsNullOrEmpty(field.DeclaredFontName)
            ? Standard14Fonts.ResourceName(StandardFont.Helvetica)
            : field.DeclaredFontName!;
        // The format keeps up to three decimals without trailing zeros, so 9.5 gives "9.5" and 12
        // gives "12".
        string size = drawn.FontSize.ToString("0.###", CultureInfo.InvariantCulture);
        // One, three or four components become gray "g", RGB "rg" or CMYK "k"; each is clamped to
        // 0..1 and a non-finite value becomes 0. Example: [1.2, 0, NaN] gives "1 0 0 rg" and the
        // full string "/F1 9.5 Tf 1 0 0 rg". Any other count falls back to black "0 g".
        string colour = field.TextColor.Count switch
        {
            1 or 3 or 4 => string.Join(' ', field.TextColor.Select(c =>
                (double.IsFinite(c) ? Math.Clamp(c, 0, 1) : 0.0).ToString("0.###", CultureInfo.InvariantCulture)))
                + (field.TextColor.Count == 3 ? " rg" : field.TextColor.Count == 4 ? " k" : " g"),
            _ => "0 g",
        };
        return new PdfString(AlnoTo.Pdf.Pages.PdfText.EncodeString($"/{fontName} {size} Tf {colour}"), false);
    }

    /// <summary>Liest den /DA-String (geerbt, sonst aus der AcroForm) und zerlegt ihn.</summary>
    private static PdfDefaultAppearance? ParseDefaultAppearance(PdfDocument document, LocatedField field)
    {
        ObjectResolver resolver = document.Resolver;
        // A /DA that is found on the field chain but is not a string falls through to the
        // AcroForm-level /DA.
        PdfString? da = InheritedEntry(resolver, field.Node, "DA") as PdfString
            ?? (resolver.Resolve(document.Catalog["AcroForm"]) is PdfDictionary form
                ? resolver.Resolve(form["DA"]) as PdfString
                : null);
        return da is null ? null : DefaultAppearanceParser.Parse(AlnoTo.Pdf.Pages.PdfText.DecodeString(da.Bytes));
    }

    /// <summary>
    /// Walks from the node up through /Parent and returns the resolved value from the first node
    /// that contains the key. A loop is stopped by the reference-identity set, and at most 64 nodes
    /// are visited.
    /// </summary>
    private static PdfObject? InheritedEntry(ObjectResolver resolver, PdfDictionary node, string key)
    {
        HashSet<PdfDictionary> seen = new(ReferenceEqualityComparer.Instance);
        for (int depth = 0; node is not null && seen.Add(node) && depth++ < 64; node = resolver.Resolve(node["Parent"]) as PdfDictionary)
        {
            if (node.ContainsKey(key))
            {
                return resolver.Resolve(node[key]);
            }
        }
        return null;
    }

    /// <summary>Eigene Formschriftressourcen in Reihenfolge der Vorkommen.</summary>
    private static IReadOnlyList<string> CollectFontNames(
        ResolvedFont resolved,
        FontResourceAllocator allocator,
        IEnumerable<string> texts)
    {
        // Names keep the order in which runs first use them, without duplicates; asking the
        // allocator for a name also registers that font with it.
        List<string> names = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        bool anyRun = false;
        foreach (string text in texts)
        {
            foreach (FontRun run in resolved.Resolve(text).Runs)
            {
                anyRun = true;
                string name = allocator.NameFor(run.Font);
                if (seen.Add(name))
                {
                    names.Add(name);
                }
            }
        }
        // When no text produced any run, for example an empty value or a list with no options, the
        // primary font is still registered so the form has a font to name.
        if (!anyRun)
        {
            names.Add(allocator.NameFor(resolved.Primary));
        }
        return names;
    }

    /// <summary>Text-Ausrichtung (/Q) mit Vererbung, sonst 0 (links).</summary>
    private static int QuaddingOf(PdfDocument document, LocatedField field)
    {
        // An inherited /Q that is not an integer counts as 0, the same as a missing one.
        return InheritedEntry(document.Resolver, field.Node, "Q") is PdfInteger q ? (int)q.Value : 0;
    }

    /// <summary>
    /// /Opt-Werte: Texteintraege oder Zweierpaare; ungueltige Werte werden
    /// uebergangen. Rueckgabe: Option-Index + erster Text + zweiter (angezeigter) Text.
    /// </summary>
    private static List<(int Index, string Text, string Export)> ReadChoiceOptions(
        ObjectResolver resolver,
        PdfDictionary node)
    {
        // A missing or non-array /Opt gives an empty list.
        List<(int, string, string)> options = [];
        PdfArray? array = resolver.Resolve(node["Opt"]) as PdfArray;
        if (array is null)
        {
            return options;
        }
        // Entries keep their original /Opt position, so skipped entries leave gaps in the indexes.
        for (int optionIndex = 0; optionIndex < array.Count; optionIndex++)
        {
            PdfObject? entry = resolver.Resolve(array[optionIndex]);
            if (entry is PdfString single)
            {
                string text = AlnoTo.Pdf.Pages.PdfText.DecodeString(single.Bytes); // Text-String-Dekodierung
                options.Add((optionIndex, text, text));
            }
            else if (entry is PdfArray pair && pair.Count == 2)
            {
                // Both elements of a pair must resolve to strings; a pair with any other element
                // is skipped.
                if (resolver.Resolve(pair[0]) is PdfString caption
                    && resolver.Resolve(pair[1]) is PdfString export)
                {
                    options.Add((
                        optionIndex,
                        AlnoTo.Pdf.Pages.PdfText.DecodeString(caption.Bytes),
                        AlnoTo.Pdf.Pages.PdfText.DecodeString(export.Bytes)));
                }
            }
        }
        return options;
    }

    /// <summary>
    /// Button-Ausfuellung: /AS und Aussehen pro Widget, /V genau einmal am Feld.
    /// </summary>
    private static bool ApplyButton(
        PdfDocument document,
        LocatedField field,
        string value,
        List<IncrementalWriter.PdfUpdate> updates,
        ref int nextObjectNumber)
    {
        // The target state is worked out once per field and used both for /V and for every
        // widget's /AS.
        string state = ResolveButtonState(field, value);
        PdfName stateName = new(state);
        bool radio = field.Type == PdfFieldType.RadioButton;          // Aussehen je Widget
        bool fieldIsWidget = false;
        foreach (LocatedWidget widget in field.Widgets)
        {
            // A widget shows the state only if it is "Off" or one of its own on-states; otherwise
            // it is set to Off. Example: radio widgets with the states "A" and "B" and value "B"
            // give /AS Off and /AS B.
            string asState = state == "Off" || widget.OnStates.Contains(state, StringComparer.Ordinal) ? state : "Off";
            // The generated on-appearance is stored under the widget's first on-state.
            string? onState = widget.OnStates.Count > 0 ? widget.OnStates[0] : null;
            PdfDictionary? appearance = null;
            try
            {
                // A widget without an on-state or a usable /Rect gets no new /AP, but still
                // receives /AS.
                if (onState is not null && ReadWidgetBox(document.Resolver, widget.Dictionary) is WidgetBox box)
                {
                    PdfStream onForm = AppearanceStreamBuilder.BuildFormXObject(
                        ButtonAppearanceRenderer.RenderOn(
                            new ButtonAppearanceRequest(
                                box.Width,
                                box.Height,
                                radio,
                                new AppearanceColor(box.Background, null),
                                new AppearanceColor(box.BorderColor, null),
                                box.BorderWidth)),
                        box.Width,
                        box.Height,
                        null);
                    PdfStream offForm = AppearanceStreamBuilder.BuildFormXObject(
                        ButtonAppearanceRenderer.RenderOff(
                            new ButtonAppearanceRequest(
                                box.Width,
                                box.Height,
                                radio,
                                new AppearanceColor(box.Background, null),
                                new AppearanceColor(box.BorderColor, null),
                                box.BorderWidth)),
                        box.Width,
                        box.Height,
                        null);
                    // Both numbers are taken only after both streams were built, so a failure in
                    // either uses no number.
                    PdfObjectId onId = new(nextObjectNumber++, 0);
                    PdfObjectId offId = new(nextObjectNumber++, 0);
                    updates.Add(new IncrementalWriter.PdfUpdate(onId, onForm));
                    updates.Add(new IncrementalWriter.PdfUpdate(offId, offForm));
                    appearance = new PdfDictionary
                    {
                        ["N"] = new PdfDictionary
                        {
                            [onState] = new PdfReference(onId.Number, 0),
                            ["Off"] = new PdfReference(offId.Number, 0),
                        },
                    };
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
            {
                appearance = null;                                     // kein /AP fuer dieses Widget
            }
            // A merged field and widget get /V, /AS and /AP in one dictionary update.
            if (widget.Id.Number == field.Id.Number)
            {
                fieldIsWidget = true;
                PdfDictionary node = CopyWith(field.Node, "V", stateName);      // /V + /AS am Feld-Widget
                node["AS"] = new PdfName(asState);
                if (appearance is not null)
                {
                    node["AP"] = appearance;
                }
                updates.Add(new IncrementalWriter.PdfUpdate(field.Id, node));
            }
            else
            {
                PdfDictionary node = CopyWith(widget.Dictionary, "AS", new PdfName(asState));
                if (appearance is not null)
                {
                    node["AP"] = appearance;
                }
                updates.Add(new IncrementalWriter.PdfUpdate(widget.Id, node));
            }
        }
        // When no widget is the field itself, /V is written once to the separate field object.
        if (!fieldIsWidget)
        {
            updates.Add(new IncrementalWriter.PdfUpdate(field.Id, CopyWith(field.Node, "V", stateName)));
        }
        return true;
    }

    /// <summary>Aus dem Widgetwoerterbuch: Hoehe/Breite (aus /Rect), /MK-Farben, /BS-Randbreite.</summary>
    private static WidgetBox? ReadWidgetBox(ObjectResolver resolver, PdfDictionary widgetDict)
    {
        // /Rect must be an array of exactly four entries; entries that are not numbers count as 0.
        PdfArray? rect = resolver.Resolve(widgetDict["Rect"]) as PdfArray;
        if (rect is null || rect.Count != 4)
        {
            return null;
        }
        // The absolute differences allow corners in any order. Example: [100 200 50 230] gives
        // width 50 and height 30.
        double width = Math.Abs(Number(rect[2]) - Number(rect[0]));
        double height = Math.Abs(Number(rect[3]) - Number(rect[1]));
        if (width <= 0 || height <= 0)
        {
            return null;
        }
        PdfDictionary? mk = resolver.Resolve(widgetDict["MK"]) as PdfDictionary;
        // A missing /MK, /BG or /BC gives an empty colour list.
        IReadOnlyList<double> background = NumberArray(resolver.Resolve(mk?["BG"]) as PdfArray);
        IReadOnlyList<double> border = NumberArray(resolver.Resolve(mk?["BC"]) as PdfArray);
        PdfObject? bs = resolver.Resolve(widgetDict["BS"]) as PdfDictionary is { } borderStyle
            ? borderStyle["W"]
            : null;
        // With no /BS dictionary or no /W the border is 1; a /W that is not a number gives 0.
        double lineWidth = bs is null ? 1 : Number(resolver.Resolve(bs));      // fehlt: 1 Punkt
        return new WidgetBox(width, height, background, border, lineWidth);
    }

    /// <summary>Button-Zielzustand aus dem Aufrufwert.</summary>
    private static string ResolveButtonState(LocatedField field, string value)
    {
        // Surrounding whitespace is removed, and an exact on-state of any widget wins before the
        // true/false words are checked.
        string trimmed = value.Trim();
        foreach (LocatedWidget widget in field.Widgets)
        {
            if (widget.OnStates.Contains(trimmed, StringComparer.Ordinal))
            {
                return trimmed;
            }
        }
        if (trimmed.Length == 0 || IsFalsey(trimmed))
        {
            return "Off";
        }
        // A truthy word picks the first on-state of the first widget that has one. Example: a
        // checkbox with the on-state "Yes" maps "true" to "Yes" and "0" to "Off".
        if (IsTruthy(trimmed) && field.Widgets.Count > 0 && field.Widgets.Any(w => w.OnStates.Count > 0))
        {
            return field.Widgets.First(w => w.OnStates.Count > 0).OnStates[0];
        }
        // Example: "Maybe" is returned, so /V becomes /Maybe while every widget's /AS is Off.
        return trimmed;                             // unbekannter Wert: unveraendert als Zustand
    }

    /// <summary>
    /// Matches "on", "true" or "yes" in any case, or exactly "1".
    /// </summary>
    private static bool IsTruthy(string v)
    {
        return v.Equals("on", StringComparison.OrdinalIgnoreCase) || v.Equals("true", StringComparison.OrdinalIgnoreCase)
            || v.Equals("yes", StringComparison.OrdinalIgnoreCase) || v == "1";
    }

    /// <summary>
    /// Matches "off", "false" or "no" in any case, or exactly "0".
    /// </summary>
    private static bool IsFalsey(string v)
    {
        return v.Equals("off", StringComparison.OrdinalIgnoreCase) || v.Equals("false", StringComparison.OrdinalIgnoreCase)
            || v.Equals("no", StringComparison.OrdinalIgnoreCase) || v == "0";
    }

    /// <summary>
    /// /NeedAppearances = false: die eigenen Widget-Aussehen sind erzeugt. Bei hybridem XFA wird
    /// /XFA entfernt, damit die AcroForm-Werte gelten. Ohne indirekte AcroForm wird der Katalog
    /// aktualisiert.
    /// </summary>
    private static void AppendAcroFormUpdate(
        PdfDocument document,
        PdfDictionary acroForm,
        PdfObjectId? acroFormId,
        bool removeXfa,
        List<IncrementalWriter.PdfUpdate> updates)
    {
        // The copy leaves the loaded AcroForm dictionary unchanged, and /NeedAppearances is set to
        // false on every successful fill.
        PdfDictionary form = CopyWith(acroForm, "NeedAppearances", PdfBoolean.False);
        if (removeXfa)
        {
            form.Remove("XFA");
        }
        // If the AcroForm is direct and /Root is not a reference, no AcroForm update is added.
        if (acroFormId.HasValue)
        {
            updates.Add(new IncrementalWriter.PdfUpdate(acroFormId.Value, form));
        }
        else if (document.Trailer["Root"] is PdfReference root)
        {
            PdfDictionary catalog = CopyWith(document.Catalog, "AcroForm", form);
            updates.Add(new IncrementalWriter.PdfUpdate(root.Id, catalog));
        }
    }

    /// <summary>Zahl aus Integer/Real, sonst 0.</summary>
    private static double Number(PdfObject? value)
    {
        // Any other object, null included, gives 0; references are not resolved here.
        return value switch
        {
            PdfInteger integer => integer.Value,
            PdfReal real => real.Value,
            _ => 0,
        };
    }

    /// <summary>Werte eines Zahlenarrays in Dokumentreihenfolge; Nicht-Zahlen uebergangen.</summary>
    private static IReadOnlyList<double> NumberArray(PdfArray? array)
    {
        if (array is null)
        {
            return [];
        }
        // Non-numbers are dropped and not replaced, so [1, /X, 0] becomes the two values [1, 0].
        List<double> values = new(array.Count);
        foreach (PdfObject item in array)
        {
            if (item is PdfInteger or PdfReal)
            {
                values.Add(Number(item));
            }
        }
        return values;
    }

    /// <summary>Kopie eines Woerterbuchs mit ersetztem/ergaenztem Schluessel (Dokumentreihenfolge).</summary>
    private static PdfDictionary CopyWith(PdfDictionary source, string key, PdfObject value)
    {
        // A new dictionary is built, so the loaded document object is left unchanged; the key is
        // replaced if present, otherwise added.
        PdfDictionary result = new();
        foreach ((string copiedKey, PdfObject copiedValue) in source.Entries)
        {
            result[copiedKey] = copiedValue;
        }
        result[key] = value;
        return result;
    }

    /// <summary>Text-Zeichenkette: Latin-1 oder UTF-16BE mit BOM.</summary>
    private static byte[] EncodeTextString(string text)
    {
        // A single character above 0xFF switches the whole string to UTF-16BE. Example: "Ä" gives
        // one byte, and "€" gives FE FF 20 AC.
        bool latin1 = true;
        foreach (char character in text)
        {
            if (character > 0xFF)
            {
                latin1 = false;
                break;
            }
        }
        if (latin1)
        {
            return Encoding.Latin1.GetBytes(text);
        }
        byte[] utf16 = System.Text.Encoding.BigEndianUnicode.GetBytes(text);
        byte[] dataResult = new byte[utf16.Length + 2];
        dataResult[0] = 0xFE;
        dataResult[1] = 0xFF;
        utf16.CopyTo(dataResult, 2);
        return dataResult;
    }

    /// <summary>Vorbereitung eines Textfeldes (rendernd, noch nicht geschrieben).</summary>
    private sealed class PendingField
    {
        /// <summary>
        /// Carries everything PrepareText worked out for one text or list-box field until EmitText
        /// can number its objects.
        /// </summary>
        public PendingField(
            LocatedField field,
            PdfString vString,
            PdfArray? indexArray,
            bool fieldIsWidget,
            IReadOnlyList<string> fontNames,
            List<PendingWidget> widgets,
            double declaredFontSize,
            string? declaredFontName,
            IReadOnlyList<double> textColor)
        {
            Field = field;
            VString = vString;
            IndexArray = indexArray;
            FieldIsWidget = fieldIsWidget;
            FontNames = fontNames;
            Widgets = widgets;
            DeclaredFontSize = declaredFontSize;
            DeclaredFontName = declaredFontName;
            TextColor = textColor;
        }

        /// <summary>
        /// The located field whose node and id EmitText copies and updates.
        /// </summary>
        public LocatedField Field { get; }

        public PdfString VString { get; }

        /// <summary>
        /// Null for text fields; for list boxes it holds the selected /Opt index, or is empty when
        /// nothing matched.
        /// </summary>
        public PdfArray? IndexArray { get; }

        public bool FieldIsWidget { get; }

        /// <summary>
        /// Allocator names of the fonts this field's text needs, used to filter the combined font
        /// resources.
        /// </summary>
        public IReadOnlyList<string> FontNames { get; }

        public List<PendingWidget> Widgets { get; }

        /// <summary>
        /// The size parsed from /DA (0 when none), compared with each rendered size to decide
        /// whether /DA is rewritten.
        /// </summary>
        public double DeclaredFontSize { get; }

        public string? DeclaredFontName { get; }

        /// <summary>
        /// Colour components from /DA, turned into the colour operator of a rewritten /DA.
        /// </summary>
        public IReadOnlyList<double> TextColor { get; }
    }

    /// <summary>Ein vorbereitetes Widget (gerendertes Kandidaten-Aussehen oder ohne Aussehen).</summary>
    private sealed class PendingWidget
    {
        public PendingWidget(LocatedWidget widget) => Widget = widget;

        /// <summary>
        /// The located widget whose id and dictionary receive the update.
        /// </summary>
        public LocatedWidget Widget { get; }

        /// <summary>Das gerenderte Aussehen oder null, wenn das Widget ohne Aussehen bleibt.</summary>
        public RenderedAppearance? Rendered { get; set; }

        /// <summary>
        /// Width and height of the widget box, used for the form XObject's bounding box; 0 when no
        /// box was read.
        /// </summary>
        public double Width { get; set; }

        public double Height { get; set; }
    }

    /// <summary>Geometrie und Vorgaben eines Widgets (aus /Rect, /MK, /BS).</summary>
    private readonly record struct WidgetBox(
        double Width,
        double Height,
        IReadOnlyList<double> Background,
        IReadOnlyList<double> BorderColor,
        double BorderWidth);
}
