/*
 * Lists, edits and saves the AcroForm fields of a PDF loaded in an optional PdfEditor. Each read
 * of Fields and each lookup runs AcroFormFieldLocator again, so they see earlier edits. Changes to
 * Rect, Ff and the field tree are written straight into the editor's dictionaries, and the changed
 * objects are touched. Values are only kept in _pendingValues until Write. Write saves the editor
 * first, then hands the pending values to PdfFormFiller by fully qualified name. Without an editor
 * or AcroForm, Find yields null, so every mutator returns false.
 */
using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Forms;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using Wellavik.PDFTools.Forms;

namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Bearbeitung der AcroForm-Felder eines geladenen PDF: die Felder werden über
/// <see cref="AcroFormFieldLocator"/> aufgelistet, ein Wert wird vorgemerkt (<see cref="SetValue"/>)
/// und beim Sichern über <see cref="PdfFormFiller"/> eingetragen. Ohne geladenes Dokument ist
/// nichts bearbeitbar; die Sicherung gibt dann das Original zurück.
/// </summary>
public sealed class FormFieldEditSession
{
    /// <summary>
    /// The /AA keys that are read, in this order; the resulting script list follows this array, not
    /// the dictionary's order, and any other trigger key is ignored.
    /// </summary>
    private static readonly string[] AdditionalActionTriggers = ["K", "F", "V", "C", "Fo", "Bl"];
    /// <summary>
    /// Returned as is by Write when there is no editor, and used as the fill base when the editor
    /// has no changes.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _original;
    private readonly PdfEditor? _editor;
    private readonly PdfDictionary? _acroForm;
    private readonly PdfObjectId? _acroFormId;
    /// <summary>
    /// Keyed by object number only, so the generation is ignored; a second SetValue for the same
    /// field replaces the entry, and the stored name spares Write another field lookup.
    /// </summary>
    private readonly Dictionary<int, (string Name, string Value)> _pendingValues = [];

    /// <summary>Bearbeitung über einen bestehenden Edit-Lauf auf <paramref name="editor"/>.</summary>
    internal FormFieldEditSession(ReadOnlyMemory<byte> original, PdfEditor? editor)
    {
        _original = original;
        _editor = editor;
        if (editor is not null)
        {
            // Resolve covers a direct or indirect /AcroForm entry; when it resolves to nothing,
            // _acroForm stays null and Ok is false.
            var acroForm = editor.Document.Resolver.Resolve<PdfDictionary>(editor.Document.Catalog["AcroForm"]);
            if (acroForm is not null)
            {
                _acroForm = acroForm;
                // Set only when the catalog holds a reference; for a direct AcroForm dictionary
                // this stays null and TouchAcroForm falls back to the document root.
                _acroFormId = (editor.Document.Catalog["AcroForm"] as PdfReference)?.Id;
            }
        }
    }

    /// <summary>Ob ein AcroForm bearbeitbar geladen ist.</summary>
    public bool Ok => _editor is not null && _acroForm is not null;

    /// <summary>Die Felder des geladenen AcroForm als editierbare Sicht.</summary>
    public IReadOnlyList<EditableFormField> Fields
    {
        // Rebuilt on every access with a fresh page map and locator run, so it reflects moves,
        // removals and pending values.
        get
        {
            if (_editor is null || _acroForm is null)
            {
                return [];
            }
            var resolver = _editor.Document.Resolver;
            var pageMap = PageMap.Build(resolver, _editor.Document.Catalog);
            var list = new List<EditableFormField>();
            foreach (var @field in new AcroFormFieldLocator(resolver).Locate(_acroForm))
            {
                // The first widget supplies page, Rect, MK colours, border width and on-state; a
                // field without widgets gets page 0 and a null rect.
                var first = @field.Widgets.Count > 0 ? @field.Widgets[0].Dictionary : null;
                var pageIndex = first is null ? -1 : pageMap.IndexOf(first);
                var flags = ReadFlags(resolver, @field.Node);
                var appearance = ReadAppearance(resolver, @field.Node, _acroForm);
                var mk = first is null ? null : resolver.Resolve(first["MK"]) as PdfDictionary;
                // A pending value overrides the stored /V, so the view shows what Write will fill
                // in.
                var value = _pendingValues.TryGetValue(@field.Id.Number, out var pending)
                    ? pending.Value : ReadValue(resolver, @field.Node["V"]);
                // Page numbers are 1-based, and 0 means no widget or a widget not found on any
                // page. Ff bit 1 (value 2) is passed as required and bit 0 (value 1) as read-only,
                // so Ff 3 sets both. MaxLen falls back to 0, and an empty DA colour list becomes
                // null.
                list.Add(new EditableFormField(@field.Id, @field.FullyQualifiedName, @field.Type,
                    pageIndex >= 0 ? pageIndex + 1 : 0,
                    first is null ? null : ReadRect(resolver, first["Rect"]),
                    value, ReadOptions(resolver, @field.Node),
                    (flags & (1 << 1)) != 0, (flags & (1 << 0)) != 0, flags,
                    InheritedInteger(resolver, @field.Node, "MaxLen") ?? 0,
                    appearance.FontSize,
                    appearance.ColorComponents.Count > 0 ? appearance.ColorComponents : null,
                    ReadColor(resolver, mk?["BG"]),
                    ReadColor(resolver, mk?["BC"]),
                    ReadBorderWidth(resolver, first),
                    ReadOnValue(resolver, first))
                {
                    Actions = ReadFieldActions(resolver, @field.Node),
                    AdditionalWidgets = ReadAdditionalWidgets(resolver, pageMap, @field.Widgets),
                });
            }
            return list;
        }
    }

    /// <summary>Die JavaScript-Aktionen des Feldes (/A und /AA) samt Ereignisart.</summary>
    private static IReadOnlyList<FieldActionScript> ReadFieldActions(ObjectResolver resolver, PdfDictionary node)
    {
        // The /A action comes first under the key "A", then the /AA entries in trigger order;
        // non-JavaScript actions and empty scripts are left out.
        var scripts = new List<FieldActionScript>();
        if (resolver.Resolve<PdfDictionary>(node["A"]) is { } action)
        {
            var js = ReadJavaScript(resolver, action);
            if (js is { Length: > 0 })
            {
                scripts.Add(new FieldActionScript("A", js));
            }
        }
        if (resolver.Resolve<PdfDictionary>(node["AA"]) is { } aa)
        {
            foreach (var trigger in AdditionalActionTriggers)
            {
                if (resolver.Resolve<PdfDictionary>(aa[trigger]) is not { } subAction)
                {
                    continue;
                }
                var js = ReadJavaScript(resolver, subAction);
                if (js is { Length: > 0 })
                {
                    scripts.Add(new FieldActionScript(trigger, js));
                }
            }
        }
        return scripts;
    }

    /// <summary>Das Skript einer JavaScript-Aktion, sonst null.</summary>
    private static string? ReadJavaScript(ObjectResolver resolver, PdfDictionary action)
    {
        // Only /S JavaScript with /JS stored as a string yields text; any other /JS form returns
        // null.
        if (resolver.Resolve(action["S"]) is not PdfName s || s.Value != "JavaScript"
            || resolver.Resolve(action["JS"]) is not PdfString js)
        {
            return null;
        }
        return PdfText.DecodeString(js.Bytes);
    }

    /// <summary>Weitere Widget-Annotationen samt Seitenposition — das erste Widget ist die
    /// Feld-Position selbst.</summary>
    private static IReadOnlyList<EditableFormFieldWidget> ReadAdditionalWidgets(ObjectResolver resolver,
        PageMap pageMap, IReadOnlyList<LocatedWidget> widgets)
    {
        // Index 0 is already reported as the field's own position, so zero or one widget gives an
        // empty list.
        if (widgets.Count <= 1)
        {
            return [];
        }
        var list = new List<EditableFormFieldWidget>(widgets.Count - 1);
        for (var i = 1; i < widgets.Count; i++)
        {
            var dictionary = widgets[i].Dictionary;
            var pageIndex = pageMap.IndexOf(dictionary);
            // Widgets that are not on any mapped page, or that lack a four-element Rect, are
            // dropped, so this list can be shorter than widgets.Count - 1.
            if (pageIndex < 0)
            {
                continue;
            }
            var rect = ReadRect(resolver, dictionary["Rect"]);
            if (rect is not null)
            {
                list.Add(new EditableFormFieldWidget(pageIndex + 1, rect));
            }
        }
        return list;
    }

    /// <summary>Wert eines Feldes vormerken (Feldname aus der Sicht, Wert als Text).</summary>
    public bool SetValue(PdfObjectId id, string value)
    {
        // A null value throws; an unknown id or a type outside IsFillable only returns false. The
        // document itself is untouched until Write.
        ArgumentNullException.ThrowIfNull(value);
        if (Find(id) is not { } field || !IsFillable(field.Type))
        {
            return false;
        }
        _pendingValues[id.Number] = (field.FullyQualifiedName, value);
        return true;
    }

    /// <summary>Lage/Größe eines Feldes: schreibt die Rect aller Widgets des Feldes.
    /// <paramref name="rect"/> ist unten-links..oben-rechts mit endlichen Werten.</summary>
    public bool SetRect(PdfObjectId id, PdfRectangle rect)
    {
        ArgumentNullException.ThrowIfNull(rect);
        // Non-finite coordinates throw before the lookup, while an unknown id or a field without
        // widgets only returns false.
        if (!double.IsFinite(rect.Left) || !double.IsFinite(rect.Bottom)
            || !double.IsFinite(rect.Right) || !double.IsFinite(rect.Top))
        {
            throw new ArgumentException("Die Rechteck-Werte muessen endlich sein.", nameof(rect));
        }
        if (Find(id) is not { } field || field.Widgets.Count == 0)
        {
            return false;
        }
        // Stored in PDF Rect order (left, bottom, right, top); one array is built and assigned to
        // each widget.
        var array = new PdfArray { new PdfReal(rect.Left), new PdfReal(rect.Bottom),
            new PdfReal(rect.Right), new PdfReal(rect.Top) };
        foreach (var w in field.Widgets)
        {
            w.Dictionary["Rect"] = array;
            // The Rect lives in each widget dictionary, so each widget is touched by its own id.
            _editor!.Touch(w.Id);
        }
        return true;
    }

    /// <summary>Ein Feld verschieben: jede Rect-Koordinate jedes Widgets bekommt
    /// <paramref name="dx"/> bzw. <paramref name="dy"/>.</summary>
    public bool MoveBy(PdfObjectId id, double dx, double dy)
    {
        if (!double.IsFinite(dx) || !double.IsFinite(dy))
        {
            throw new ArgumentException("Die Verschiebung muss endlich sein.");
        }
        if (Find(id) is not { } field)
        {
            return false;
        }
        var changed = false;
        foreach (var w in field.Widgets)
        {
            // Widgets whose Rect is missing or does not have four entries are skipped; the result
            // is true only if at least one widget moved.
            var array = _editor!.Document.Resolver.Resolve<PdfArray>(w.Dictionary["Rect"]);
            if (array is null || array.Count != 4)
            {
                continue;
            }
            var moved = new PdfArray();
            for (var k = 0; k < 4; k++)
            {
                var value = PageEditing.Number(_editor.Document.Resolver.Resolve(array[k]));
                // Even indices (left, right) get dx and odd ones (bottom, top) get dy; [10 20 110
                // 40] with dx 5, dy -10 becomes [15 10 115 30], all as reals.
                moved.Add(new PdfReal(value + (k % 2 == 0 ? dx : dy)));
            }
            w.Dictionary["Rect"] = moved;
            _editor.Touch(w.Id);
            changed = true;
        }
        return changed;
    }

    /// <summary>Feld-Flag (Nur-Lesen oder Pflichtfeld) setzen oder löschen; das Flag wird am
    /// Feldknoten gesetzt.</summary>
    public bool SetFlag(PdfObjectId id, FormFieldEditFlag flag, bool on)
    {
        if (Find(id) is not { } field)
        {
            return false;
        }
        // ReadOnly is bit 0 (value 1); every other flag value maps to bit 1 (value 2).
        var bit = flag == FormFieldEditFlag.ReadOnly ? 1 << 0 : 1 << 1;
        // The inherited value is read but written on the node itself, so inherited bits become
        // local. With a parent Ff 2, turning on ReadOnly writes Ff 3 on the node.
        var flags = ReadFlags(_editor!.Document.Resolver, field.Node);
        flags = on ? flags | bit : flags & ~bit;
        field.Node["Ff"] = new PdfInteger(flags);
        _editor.Touch(field.Id);
        return true;
    }

    /// <summary>Feld samt Widgets löschen: Feldknoten aus /Fields (oder den Kids des Parents)
    /// entfernen, die Annotationen aus den /Annots der Seiten nehmen.</summary>
    public bool Remove(PdfObjectId id)
    {
        if (_editor is not { } editor || _acroForm is not { } acroForm
            || Find(id) is not { } field)
        {
            return false;
        }
        var resolver = editor.Document.Resolver;
        // The top-level /Fields is tried first; only if no matching reference is there is the
        // field removed from its parent's /Kids.
        if (RemoveReference(resolver, acroForm, "Fields", id.Number))
        {
            TouchAcroForm(editor, acroForm);
        }
        else if (field.Node["Parent"] is PdfReference parentRef
            && resolver.Resolve(parentRef) is PdfDictionary parent
            && RemoveReference(resolver, parent, "Kids", id.Number))
        {
            editor.Touch(parentRef.Id);
        }
        // Each widget is taken out of a page's /Annots. A widget with the field's own number is
        // not deleted in the loop, because editor.Delete(id) follows.
        foreach (var widget in field.Widgets)
        {
            RemoveWidgetFromPages(editor, widget.Id.Number);
            if (widget.Id.Number != id.Number)
            {
                editor.Delete(widget.Id);
            }
        }
        editor.Delete(id);
        // Dropping the pending entry keeps Write from filling a field that no longer exists.
        _pendingValues.Remove(id.Number);
        return true;
    }

    /// <summary>Das PDF sichern: Änderungen des Edit-Laufs werden gespeichert, vorgemerkte
    /// Werte danach eingetragen. Ohne Dokument gibt die Methode das Original zurück.</summary>
    /// <exception cref="InvalidOperationException">Die vorgemerkten Werte lassen sich nicht eintragen.</exception>
    public byte[] Write()
    {
        if (_editor is not { } editor)
        {
            return _original.ToArray();
        }
        // With no structural changes the original bytes serve as the base for filling.
        var saved = editor.HasChanges ? editor.Save() : _original.ToArray();
        if (_pendingValues.Count == 0)
        {
            return saved;
        }
        // Ordinal keys; two pending entries with the same qualified name collapse to one value.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in _pendingValues.Values)
        {
            values[name] = value;
        }
        // Anything but Success with bytes throws, so no partly filled result is returned.
        var fill = PdfFormFiller.Fill(saved, values);
        return fill is { Status: FillStatus.Success, Bytes: { } bytes } ? bytes
            : throw new InvalidOperationException($"Die vorgemerkten Werte lassen sich nicht eintragen ({fill.Status}).");
    }

    /// <summary>Das im AcroForm gefundene Feld mit der gegebenen Objektnummer.</summary>
    private LocatedField? Find(PdfObjectId id)
    {
        if (_editor is null || _acroForm is null)
        {
            return null;
        }
        // A linear scan over a new locator run, matching on object number only, so removed fields
        // are no longer found.
        foreach (var field in new AcroFormFieldLocator(_editor.Document.Resolver).Locate(_acroForm))
        {
            if (field.Id.Number == id.Number)
            {
                return field;
            }
        }
        return null;
    }

    /// <summary>Bearbeitbare Feldart?</summary>
    private static bool IsFillable(PdfFieldType type)
        => type is PdfFieldType.Text or PdfFieldType.ComboBox or PdfFieldType.ListBox or PdfFieldType.CheckBox
            or PdfFieldType.RadioButton or PdfFieldType.PushButton;

    /// <summary>AcroForm-Objekt als Änderung markieren (der /Fields-Eintrag hängt daran).</summary>
    private void TouchAcroForm(PdfEditor editor, PdfDictionary acroForm)
    {
        // /Fields lives in the AcroForm, so its own object is touched when it is indirect.
        if (_acroFormId is { } id)
        {
            editor.Touch(id);
            return;
        }
        // AcroForm nicht eigenständig referenziert — Dokumentbaum als Ganzes markieren.
        if (editor.Document.Trailer["Root"] is PdfReference root)
        {
            editor.Touch(root.Id);
        }
    }

    /// <summary>Eine (indirekte) Referenz auf eine Objektnummer aus einem Arrayschlüssel
    /// entfernen. Liefert <see langword="true"/> bei wirklicher Entfernung.</summary>
    private static bool RemoveReference(ObjectResolver resolver, PdfDictionary owner, string key, int number)
    {
        // A missing or non-array key returns false. Direct items are always kept, and the key gets
        // a new array only when something was removed.
        if (resolver.Resolve<PdfArray>(owner[key]) is not { } array)
        {
            return false;
        }
        var kept = new PdfArray();
        var removed = false;
        foreach (var item in array)
        {
            if (item is PdfReference reference && reference.Id.Number == number)
            {
                removed = true;
                continue;
            }
            kept.Add(item);
        }
        if (removed)
        {
            owner[key] = kept;
        }
        return removed;
    }

    /// <summary>Widget-Referenz aus dem /Annots der Seite entfernen, auf der es liegt.</summary>
    private static void RemoveWidgetFromPages(PdfEditor editor, int widgetNumber)
    {
        var resolver = editor.Document.Resolver;
        // Stops at the first page where the reference was removed, so at most one page is touched
        // per widget; pages without /Annots are skipped.
        foreach (var pageId in editor.PageIds)
        {
            if (editor.Get(pageId) is not PdfDictionary page
                || resolver.Resolve<PdfArray>(page["Annots"]) is null)
            {
                continue;
            }
            if (RemoveReference(resolver, page, "Annots", widgetNumber))
            {
                editor.Touch(pageId);
                return;
            }
        }
    }


    /// <summary>Ff-Bitfeld des Feldknotens, mit Parent-Vererbung.</summary>
    private static int ReadFlags(ObjectResolver resolver, PdfDictionary node)
        => InheritedInteger(resolver, node, "Ff") ?? 0;

    /// <summary>Geerbte Integerdaten mit Parent-Zyklusschutz.</summary>
    private static int? InheritedInteger(ObjectResolver resolver, PdfDictionary node, string key)
    {
        // Walks node, parent, grandparent and so on, and returns the first integer found. The
        // reference-based visited set and the 64-step guard end cyclic or very deep /Parent chains
        // with null. A node without Ff under a parent with Ff 2 yields 2.
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var guard = 0;
        for (PdfDictionary? current = node; current is not null && visited.Add(current) && guard++ < 64; current = resolver.Resolve(current["Parent"]) as PdfDictionary)
        {
            if (resolver.Resolve(current[key]) is PdfInteger value)
            {
                return (int)value.Value;
            }
        }
        return null;
    }

    /// <summary>Gespeicherter Wert als Text (String, Name, oder erster Eintrag bei Listen).</summary>
    private static string? ReadValue(ObjectResolver resolver, PdfObject? raw)
        => resolver.Resolve(raw) switch
        {
            PdfString text => PdfText.DecodeString(text.Bytes),
            PdfName name => name.Value,
            PdfArray { Count: > 0 } array => ReadValue(resolver, array[0]),
            _ => null,
        };

    /// <summary>Lage als PDF-Rechteck (unten-links..oben-rechts) oder null.</summary>
    private static PdfRectangle? ReadRect(ObjectResolver resolver, PdfObject? raw)
    {
        if (resolver.Resolve<PdfArray>(raw) is not { Count: 4 } array)
        {
            return null;
        }
        // Coordinates are taken in stored order and not normalized, so a reversed Rect stays
        // reversed.
        var n = new double[4];
        for (var i = 0; i < 4; i++)
        {
            n[i] = PageEditing.Number(resolver.Resolve(array[i]));
        }
        return new PdfRectangle(n[0], n[1], n[2], n[3]);
    }

    /// <summary>/Opt-Liste als Optionstexte (Paare auf den ersten Eintrag reduziert).</summary>
    private static IReadOnlyList<string> ReadOptions(ObjectResolver resolver, PdfDictionary node)
    {
        if (resolver.Resolve<PdfArray>(node["Opt"]) is not { } options)
        {
            return [];
        }
        var list = new List<string>(options.Count);
        foreach (var raw in options)
        {
            var option = resolver.Resolve(raw);
            // A pair is reduced to its first element. Entries that are neither a string nor a pair
            // starting with a string are skipped, so the list can be shorter than /Opt.
            string? text = option switch
            {
                PdfString t => PdfText.DecodeString(t.Bytes),
                PdfArray pair when pair.Count > 0
                    => resolver.Resolve(pair[0]) is PdfString t0 ? PdfText.DecodeString(t0.Bytes) : null,
                _ => null,
            };
            if (text is not null)
            {
                list.Add(text);
            }
        }
        return list;
    }

    /// <summary>Standard-Darstellung (/DA) des Feldknotens, ersatzweise die des AcroForm.</summary>
    private static PdfDefaultAppearance ReadAppearance(ObjectResolver resolver, PdfDictionary node,
        PdfDictionary acroForm)
    {
        // Only the node's own /DA is read, not a parent's; failing that the AcroForm /DA, and
        // otherwise a font size of 0 with no colour components.
        var da = resolver.Resolve(node["DA"]) as PdfString
            ?? resolver.Resolve(acroForm["DA"]) as PdfString;
        return da is not null
            ? DefaultAppearanceParser.Parse(PdfText.DecodeString(da.Bytes))
            : new PdfDefaultAppearance(null, 0, []);
    }

    /// <summary>Eine MK-Farbe (G/RGB/CMYK) auf ihre 1/3/4 Komponenten in 0..1 — andere
    /// Längen sind keine Farbe.</summary>
    private static IReadOnlyList<double>? ReadColor(ObjectResolver resolver, PdfObject? raw)
    {
        if (resolver.Resolve(raw) is not PdfArray array
            || array.Count is not (1 or 3 or 4))
        {
            return null;
        }
        var values = new double[array.Count];
        for (var i = 0; i < array.Count; i++)
        {
            // One non-numeric component rejects the whole colour; values are clamped, so [1.5 0
            // -0.2] becomes [1 0 0].
            if (resolver.Resolve(array[i]) is not (PdfInteger or PdfReal))
            {
                return null;
            }
            values[i] = Math.Clamp(PageEditing.Number(resolver.Resolve(array[i])), 0, 1);
        }
        return values;
    }

    /// <summary>Die Randlinienbreite /BS/W des Widgets (0 = kein Rand).</summary>
    private static double ReadBorderWidth(ObjectResolver resolver, PdfDictionary? widget)
    {
        if (widget is null
            || resolver.Resolve(widget["BS"]) is not PdfDictionary border
            || resolver.Resolve(border["W"]) is not (PdfInteger or PdfReal))
        {
            return 0;
        }
        var width = PageEditing.Number(resolver.Resolve(border["W"]));
        // Negative, zero and non-finite widths all become 0.
        return double.IsFinite(width) && width > 0 ? width : 0;
    }

    /// <summary>Der Auswahlwert eines Buttons — der erste Zustand im N-Eintrag der
    /// Darstellung außer /Off.</summary>
    private static string? ReadOnValue(ObjectResolver resolver, PdfDictionary? widget)
    {
        if (widget is null
            || resolver.Resolve(widget["AP"]) is not PdfDictionary ap
            || resolver.Resolve(ap["N"]) is not PdfDictionary states)
        {
            return null;
        }
        // The first key in the order of the /N entries that is not Off wins; for /Yes and /Off it
        // returns "Yes", and with only Off it returns null.
        foreach (var (state, _) in states.Entries)
        {
            if (!string.Equals(state, "Off", StringComparison.Ordinal))
            {
                return state;
            }
        }
        return null;
    }
}
