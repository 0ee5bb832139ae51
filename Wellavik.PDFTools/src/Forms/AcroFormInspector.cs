using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Forms;

/// <summary>
/// Lifts the interactive-form data (ISO 32000-2:2020, 12.6 / 12.7) out of an
/// <c>AcroForm</c> dictionary. The inspector is the read-only half of the
/// workflow: it resolves the field tree (12.7.3.1), inherited attributes
/// (12.7.3.1), the widget geometry (12.5) and the default appearance (12.7.3.3),
/// and stops there. Rewriting values is a separate step the caller owns.
/// </summary>
public sealed class AcroFormInspector
{
    /// <summary>The deepest field hierarchy walked before the branch is dropped.</summary>
    private const int MaxDepth = 50;

    private readonly ObjectResolver _resolver;
    private readonly PageMap _pageMap;

    /// <summary>
    /// Create the inspector over a resolver. The catalog is optional: it is only
    /// needed to locate each widget's page, so the field values still come back
    /// when it is not supplied (<c>/P</c> is an optional widget entry).
    /// </summary>
    public AcroFormInspector(ObjectResolver resolver, PdfDictionary? catalog = null)
    {
        _resolver = resolver;
        // Without a catalog the map stays null even though the field type is non-nullable, so
        // PageIndex must keep its null-conditional access.
        _pageMap = catalog is null ? null! : PageMap.Build(resolver, catalog);
    }

    /// <summary>
    /// Flatten the AcroForm's field tree into one <see cref="PdfFormField"/> per
    /// terminal field. A field whose kids are themselves fields is not recorded;
    /// its kids are walked instead.
    /// </summary>
    public IReadOnlyList<PdfFormField> InspectFields(PdfDictionary acroForm)
    {
        ArgumentNullException.ThrowIfNull(acroForm);
        var results = new List<PdfFormField>();
        if (_resolver.Resolve(acroForm["Fields"]) is not PdfArray roots)
        {
            return results;
        }
        // Nodes are compared by reference, so two distinct dictionaries with equal contents both
        // get walked.
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var entry in roots)
        {
            // Every root starts with an empty name and no inherited attributes. An entry that does
            // not resolve to a dictionary is dropped by Walk's null check.
            Walk(_resolver.Resolve(entry) as PdfDictionary, "", Inherited.Empty, 0, visited, results);
        }
        return results;
    }

    private void Walk(
        PdfDictionary? node,
        string parentName,
        Inherited inherited,
        int depth,
        HashSet<PdfDictionary> visited,
        List<PdfFormField> result)
    {
        // A dictionary reached a second time is skipped, whether through a reference cycle or a
        // node shared by two parents, so a shared field is recorded once, under the first path
        // that reaches it. Roots start at depth 0, so up to 51 levels are walked and deeper
        // branches vanish without notice.
        if (node is null || depth > MaxDepth || !visited.Add(node))
        {
            return;
        }

        PdfString? partialText = _resolver.Resolve(node["T"]) as PdfString;
        string? partial = partialText is null ? null : PdfText.DecodeString(partialText.Bytes);
        // A node without /T adds no segment and passes its parent's name through. For example,
        // parent "a" and partial "b" give "a.b", and a root with partial "b" gives "b".
        var fullName = partial is null ? parentName
            : parentName.Length == 0 ? partial
            : parentName + "." + partial;

        // Each attribute falls back to the parent's when this node's entry is missing or has the
        // wrong type. /V is the exception: it is taken whenever the key is present, whatever it
        // resolves to. /Ff replaces the inherited bits rather than adding to them.
        Inherited next = inherited with
        {
            FieldType = _resolver.Resolve(node["FT"]) as PdfName ?? inherited.FieldType,
            Flags = _resolver.Resolve(node["Ff"]) is PdfInteger flags ? (int)flags.Value : inherited.Flags,
            Value = node.ContainsKey("V") ? _resolver.Resolve(node["V"]) : inherited.Value,
            DefaultAppearance = _resolver.Resolve(node["DA"]) is PdfString da ? PdfText.DecodeString(da.Bytes) : inherited.DefaultAppearance,
            Quadding = _resolver.Resolve(node["Q"]) is PdfInteger q ? (int)q.Value : inherited.Quadding,
        };

        var kids = _resolver.Resolve(node["Kids"]) as PdfArray;
        // Only kids carrying /T count as fields. Once one does, the node is not recorded, and its
        // kids without /T are neither walked nor collected as widgets.
        var childFields = ChildFields(kids);
        if (childFields.Count > 0)
        {
            foreach (var child in childFields)
            {
                Walk(child, fullName, next, depth + 1, visited, result);
            }
            return;
        }

        // A terminal node without /T gets an empty partial name but still carries its parent's
        // full name.
        result.Add(BuildField(node, kids, fullName, partial ?? "", next));
    }

    private List<PdfDictionary> ChildFields(PdfArray? kids)
    {
        var result = new List<PdfDictionary>();
        if (kids is null)
        {
            return result;
        }
        foreach (var entry in kids)
        {
            if (_resolver.Resolve(entry) is PdfDictionary child && child.ContainsKey("T"))
            {
                result.Add(child);
            }
        }
        return result;
    }

    private PdfFormField BuildField(
        PdfDictionary node,
        PdfArray? kids,
        string fullName,
        string partial,
        Inherited inherited)
    {
        var type = DetermineType(inherited.FieldType?.Value, inherited.Flags);
        var flags = (PdfFieldFlags)inherited.Flags;
        var valueText = ValueToString(inherited.Value);
        var valueList = ValuesToStringList(inherited.Value);
        // /DV, /Opt, /MaxLen and /TU are read from the terminal node only and are never taken from
        // ancestors.
        var defaultText = ValueToString(_resolver.Resolve(node["DV"]));
        var options = ReadOptions(node);
        var onStates = ReadOnStates(node, kids);
        var defaultAppearance = inherited.DefaultAppearance is null
            ? null : DefaultAppearanceParser.Parse(inherited.DefaultAppearance);
        int? maxLength = _resolver.Resolve(node["MaxLen"]) is PdfInteger ml ? (int)ml.Value : null;
        var tooltipText = _resolver.Resolve(node["TU"]) as PdfString;
        var tooltip = tooltipText is null ? null : PdfText.DecodeString(tooltipText.Bytes);
        var widgets = CollectWidgets(node, kids);

        return new PdfFormField(
            fullName,
            partial,
            type,
            flags,
            valueText,
            defaultText,
            options,
            onStates,
            defaultAppearance,
            maxLength,
            inherited.Quadding,
            widgets)
        {
            SelectedValues = valueList,
            Tooltip = tooltip,
        };
    }

    /// <summary>
    /// The field type comes from <c>/FT</c>, which is inherited (12.7.3.1), then
    /// refined by the flag bits: a btn field is a push button when bit 17 is set,
    /// otherwise a radio button when bit 16 is set and a check box when not, and
    /// a ch field is a combo box when bit 18 is set.
    /// </summary>
    private static PdfFieldType DetermineType(string? fieldType, int flags)
    {
        switch (fieldType)
        {
            case "Btn":
                // The push-button bit is tested first, so a button with both the push-button and
                // radio bits set is reported as a push button.
                if ((flags & (int)PdfFieldFlags.PushButton) != 0)
                {
                    return PdfFieldType.PushButton;
                }
                return (flags & (int)PdfFieldFlags.Radio) != 0
                    ? PdfFieldType.RadioButton
                    : PdfFieldType.CheckBox;
            case "Tx":
                return PdfFieldType.Text;
            case "Ch":
                return (flags & (int)PdfFieldFlags.Combo) != 0
                    ? PdfFieldType.ComboBox
                    : PdfFieldType.ListBox;
            case "Sig":
                return PdfFieldType.Signature;
            default:
                return PdfFieldType.Unknown;
        }
    }

    private string? ValueToString(PdfObject? value)
        => ValueToString(value, 0);

    // A value that is itself a reference, or an array of references, must be
    // resolved before it can be read as text.
    private string? ValueToString(PdfObject? value, int depth)
    {
        if (depth > 16)
        {
            return null;
        }
        switch (value)
        {
            case PdfString text:
                return PdfText.DecodeString(text.Bytes);
            case PdfName name:
                return name.Value;
            case PdfArray array:
                // Only the first element is read. For example, ["A", "B"] gives "A" and an empty
                // array gives null. The depth limit of 16 stops arrays nested inside arrays from
                // recursing without end.
                return array.Count > 0 ? ValueToString(_resolver.Resolve(array[0]), depth + 1) : null;
            default:
                return null;
        }
    }

    private IReadOnlyList<string> ValuesToStringList(PdfObject? value)
        => ValuesToStringList(value, 0);

    // /V of a multi-select list box is an array of text strings, one per
    // selected option (12.7.3.2).
    private IReadOnlyList<string> ValuesToStringList(PdfObject? value, int depth)
    {
        if (depth > 16)
        {
            return [];
        }
        if (value is PdfArray array)
        {
            var results = new List<string>(array.Count);
            foreach (var entry in array)
            {
                // An entry that is itself an array contributes only its first element. An entry
                // that is not text or a name is skipped, so the list can be shorter than /V.
                var text = ValueToString(_resolver.Resolve(entry), depth + 1);
                if (text is not null)
                {
                    results.Add(text);
                }
            }
            return results;
        }
        // A single string or name becomes a one-element list, and anything else becomes an empty
        // list.
        var single = ValueToString(value, depth);
        return single is null ? [] : [single];
    }

    /// <summary>
    /// Choice options come back as either text strings or two-element arrays of
    /// <c>[export, display]</c> (12.7.4.4). The export side is what the field
    /// records, so a pair contributes its first element and a lone export
    /// string passes through.
    /// </summary>
    private IReadOnlyList<string> ReadOptions(PdfDictionary node)
    {
        if (_resolver.Resolve(node["Opt"]) is not PdfArray opt)
        {
            return [];
        }
        var results = new List<string>(opt.Count);
        foreach (var entry in opt)
        {
            var resolved = _resolver.Resolve(entry);
            string? exportValue;
            if (resolved is PdfString text)
            {
                exportValue = PdfText.DecodeString(text.Bytes);
            }
            else if (resolved is PdfArray pair && pair.Count > 0 && _resolver.Resolve(pair[0]) is PdfString exportText)
            {
                exportValue = PdfText.DecodeString(exportText.Bytes);
            }
            else
            {
                exportValue = null;
            }
            if (exportValue is not null)
            {
                results.Add(exportValue);
            }
        }
        return results;
    }

    /// <summary>
    /// Checkboxes and radio buttons pick a state name out of a set rather than
    /// storing an arbitrary string, and that set lives in each widget's normal
    /// appearance dictionary (12.7.4.2, Table 232). <c>/Off</c> is always
    /// available and is left out of the result.
    /// </summary>
    private IReadOnlyList<string> ReadOnStates(PdfDictionary node, PdfArray? kids)
    {
        // The set merges duplicate state names across widgets. The result follows the set's
        // enumeration order, not widget order.
        var states = new HashSet<string>(StringComparer.Ordinal);
        // The node itself is checked first because a field can be merged with its own widget.
        CollectOnStates(node, states);
        if (kids is not null)
        {
            foreach (var entry in kids)
            {
                if (_resolver.Resolve(entry) is PdfDictionary child)
                {
                    CollectOnStates(child, states);
                }
            }
        }
        return states.ToArray();
    }

    private void CollectOnStates(PdfDictionary widget, HashSet<string> states)
    {
        if (_resolver.Resolve(widget["AP"]) is not PdfDictionary ap || _resolver.Resolve(ap["N"]) is not PdfDictionary normal)
        {
            return;
        }
        foreach (var (state, _) in normal.Entries)
        {
            if (!string.Equals(state, "Off", StringComparison.Ordinal))
            {
                states.Add(state);
            }
        }
    }

    /// <summary>
    /// The widget annotations belonging to a field (12.5.2). A field that is
    /// also its own widget contributes itself; otherwise the widgets are the
    /// kids that describe their rectangle rather than naming further fields.
    /// </summary>
    private IReadOnlyList<PdfWidget> CollectWidgets(PdfDictionary node, PdfArray? kids)
    {
        var widgets = new List<PdfWidget>();
        if (IsWidget(node))
        {
            widgets.Add(BuildWidget(node));
        }
        if (kids is not null)
        {
            foreach (var entry in kids)
            {
                if (_resolver.Resolve(entry) is PdfDictionary child && IsWidget(child))
                {
                    widgets.Add(BuildWidget(child));
                }
            }
        }
        return widgets;
    }

    /// <summary>
    /// A dictionary with a /Rect array counts as a widget even without /Subtype /Widget.
    /// </summary>
    private bool IsWidget(PdfDictionary dictionary)
        => (_resolver.Resolve(dictionary["Subtype"]) as PdfName)?.Value == "Widget"
           || _resolver.Resolve(dictionary["Rect"]) is PdfArray;

    private PdfWidget BuildWidget(PdfDictionary widget)
    {
        var rectangle = ReadRectangle(_resolver.Resolve(widget["Rect"]) as PdfArray);
        var appearanceCharacteristics = _resolver.Resolve(widget["MK"]) as PdfDictionary;
        var border = ReadNumberArray(_resolver.Resolve(appearanceCharacteristics?["BC"]) as PdfArray);
        var background = ReadNumberArray(_resolver.Resolve(appearanceCharacteristics?["BG"]) as PdfArray);
        var borderStyle = _resolver.Resolve(widget["BS"]) as PdfDictionary;
        // When /BS or /W is missing or not a number, the width defaults to 1. Likewise the style
        // defaults to S when /S is missing or not a name.
        double borderWidth = _resolver.Resolve(borderStyle?["W"]) is PdfInteger w ? w.Value
            : _resolver.Resolve(borderStyle?["W"]) is PdfReal wr ? wr.Value : 1;
        string borderStyleName = _resolver.Resolve(borderStyle?["S"]) is PdfName style ? style.Value : "S";

        return new PdfWidget(
            PageIndex(widget),
            rectangle,
            border,
            background,
            borderWidth,
            borderStyleName);
    }

    /// <summary>
    /// This gives -1 whenever no catalog was supplied.
    /// </summary>
    private int PageIndex(PdfDictionary widget)
        => _pageMap?.IndexOf(widget) ?? -1;

    private static PdfRectangle? ReadRectangle(PdfArray? array)
    {
        // The rectangle needs exactly four numbers, and one non-number makes the whole rectangle
        // null. Elements are not resolved here, so an indirect reference counts as a non-number.
        if (array is null || array.Count != 4)
        {
            return null;
        }
        var values = new double[4];
        for (var index = 0; index < 4; index++)
        {
            if (array[index] is PdfInteger integer)
            {
                values[index] = integer.Value;
            }
            else if (array[index] is PdfReal real)
            {
                values[index] = real.Value;
            }
            else
            {
                return null;
            }
        }
        return new PdfRectangle(values[0], values[1], values[2], values[3]);
    }

    private static IReadOnlyList<double> ReadNumberArray(PdfArray? array)
    {
        if (array is null)
        {
            return [];
        }
        var results = new List<double>(array.Count);
        // Entries are not resolved, and anything that is not a direct integer or real is dropped.
        // This can shorten the colour array.
        foreach (var entry in array)
        {
            if (entry is PdfInteger integer)
            {
                results.Add(integer.Value);
            }
            else if (entry is PdfReal real)
            {
                results.Add(real.Value);
            }
        }
        return results;
    }

    // ---- XFA (ISO 32000-2:2020, 12.7.8) ----

    /// <summary>
    /// Classify the form as plain AcroForm, hybrid or dynamic XFA. A form
    /// without an <c>XFA</c> entry is plain AcroForm; one that also has
    /// AcroForm fields and does not ask for rendering through
    /// <c>NeedsRendering</c> is hybrid; anything else is dynamic XFA.
    /// </summary>
    /// <param name="catalog">The document catalog, where <c>NeedsRendering</c> lives.</param>
    public XfaClassification ClassifyXfa(PdfDictionary? acroForm, PdfDictionary catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // A missing AcroForm counts as plain, not XFA.
        if (acroForm is null || !acroForm.ContainsKey("XFA"))
        {
            return XfaClassification.None;
        }

        // An empty /Fields array counts as having no fields.
        bool hasFields = _resolver.Resolve(acroForm["Fields"]) is PdfArray { Count: > 0 };
        // NeedsRendering false is the conventional way a producer switches an
        // otherwise dynamic file over to its AcroForm half.
        bool renders = _resolver.Resolve(catalog["NeedsRendering"]) is PdfBoolean { Value: true };
        return hasFields && !renders
            ? XfaClassification.Hybrid
            : XfaClassification.Dynamic;
    }

    private readonly record struct Inherited(
        PdfName? FieldType,
        int Flags,
        PdfObject? Value,
        string? DefaultAppearance,
        int Quadding)
    {
        /// <summary>
        /// Flags 0 means no bits set, and quadding 0 means left-justified text.
        /// </summary>
        public static Inherited Empty => new(null, 0, null, null, 0);
    }
}
