/*
 * Walks the AcroForm field tree depth-first from /Fields and collects every terminal field that is
 * stored as an indirect object, with its object id, dotted full name, derived type and widget
 * annotations. Walk carries the parent's name, /FT and /Ff down to each child, so a child without
 * its own entries inherits them. A node with titled kids only recurses; any other node becomes one
 * LocatedField. Its widgets are the node itself, when it looks like a widget, plus its untitled
 * widget kids. One visited set is shared by all roots, and together with a depth limit it stops
 * cycles and runaway nesting.
 */
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Forms;

/// <summary>
/// Finds the terminal fields of an AcroForm together with their object ids, so that they can be
/// rewritten. Types are derived like in <see cref="AcroFormInspector"/>: <c>/FT</c> and <c>/Ff</c>
/// are inherited from the ancestors.
/// </summary>
public sealed class AcroFormFieldLocator
{
    /// <summary>
    /// Walk returns once depth exceeds this, so depths 0 through 50 are visited, which is 51
    /// levels.
    /// </summary>
    private const int MaxDepth = 50;
    private readonly ObjectResolver _resolver;

    public AcroFormFieldLocator(ObjectResolver resolver) => _resolver = resolver;

    /// <summary>Every terminal field reachable through <c>/Fields</c> that is stored as an indirect object.</summary>
    public IReadOnlyList<LocatedField> Locate(PdfDictionary acroForm)
    {
        ArgumentNullException.ThrowIfNull(acroForm);
        var result = new List<LocatedField>();
        if (_resolver.Resolve(acroForm["Fields"]) is not PdfArray roots)
        {
            return result;
        }
        // Keyed by object number only, so a node reached twice, from two roots or through a cycle
        // in /Kids, is handled once.
        var visited = new HashSet<int>();
        foreach (var entry in roots)
        {
            // A root entry that is not a reference arrives as null and is dropped by the first
            // check in Walk.
            Walk(entry as PdfReference, "", null, 0, 0, visited, result);
        }
        return result;
    }

    private void Walk(PdfReference? reference, string parentName, string? fieldType, int flags, int depth,
        HashSet<int> visited, List<LocatedField> result)
    {
        if (reference is null || depth > MaxDepth || !visited.Add(reference.Id.Number)
            || _resolver.Resolve(reference) is not PdfDictionary node)
        {
            return;
        }
        // Example: parent "addr" with /T "city" gives "addr.city"; a top-level node gets "city"; a
        // node without /T keeps its parent's name unchanged.
        string? partial = _resolver.Resolve(node["T"]) is PdfString t ? PdfText.DecodeString(t.Bytes) : null;
        string fullName = partial is null ? parentName
            : parentName.Length == 0 ? partial
            : parentName + "." + partial;
        // A node's own /FT or /Ff replaces the inherited value; otherwise the ancestor's value
        // passes through, and flags start at 0 at the roots.
        fieldType = (_resolver.Resolve(node["FT"]) as PdfName)?.Value ?? fieldType;
        flags = _resolver.Resolve(node["Ff"]) is PdfInteger ff ? (int)ff.Value : flags;

        var kids = _resolver.Resolve(node["Kids"]) as PdfArray;
        var childFields = new List<PdfReference>();
        var widgets = new List<LocatedWidget>();
        if (IsWidget(node))
        {
            widgets.Add(Widget(reference.Id, node));
        }
        if (kids is not null)
        {
            foreach (var entry in kids)
            {
                if (entry is not PdfReference kidReference || _resolver.Resolve(kidReference) is not PdfDictionary kid)
                {
                    continue;
                }
                // A kid with /T counts as a child field even if it also looks like a widget; only
                // untitled widget-like kids merge into this field.
                if (kid.ContainsKey("T"))
                {
                    childFields.Add(kidReference);
                }
                else if (IsWidget(kid))
                {
                    widgets.Add(Widget(kidReference.Id, kid));
                }
            }
        }
        // Any titled kid makes this node non-terminal, and the widgets gathered above are
        // discarded with it.
        if (childFields.Count > 0)
        {
            foreach (var child in childFields)
            {
                Walk(child, fullName, fieldType, flags, depth + 1, visited, result);
            }
            return;
        }
        result.Add(new LocatedField
        {
            Id = reference.Id,
            Node = node,
            FullyQualifiedName = fullName,
            Type = DetermineType(fieldType, flags),
            Widgets = widgets,
        });
    }

    /// <summary>
    /// Either a /Subtype of Widget or a /Rect array is enough to count as a widget.
    /// </summary>
    private bool IsWidget(PdfDictionary dictionary)
        => (_resolver.Resolve(dictionary["Subtype"]) as PdfName)?.Value == "Widget"
           || _resolver.Resolve(dictionary["Rect"]) is PdfArray;

    private LocatedWidget Widget(PdfObjectId id, PdfDictionary widget)
    {
        var states = new List<string>();
        // Example: /N keys "Yes" and "Off" give on-states ["Yes"]; when /AP or /N is missing or is
        // not a dictionary, the list stays empty.
        if (_resolver.Resolve(widget["AP"]) is PdfDictionary ap && _resolver.Resolve(ap["N"]) is PdfDictionary normal)
        {
            foreach (var (state, _) in normal.Entries)
            {
                if (!string.Equals(state, "Off", StringComparison.Ordinal))
                {
                    states.Add(state);
                }
            }
        }
        return new LocatedWidget { Id = id, Dictionary = widget, OnStates = states };
    }

    /// <summary>
    /// PushButton is tested before Radio, so a Btn with both flags is a push button; a Btn with
    /// neither flag is a check box, a Ch without Combo is a list box, and a missing or unknown /FT
    /// is Unknown.
    /// </summary>
    private static PdfFieldType DetermineType(string? fieldType, int flags) => fieldType switch
    {
        "Btn" when (flags & (int)PdfFieldFlags.PushButton) != 0 => PdfFieldType.PushButton,
        "Btn" when (flags & (int)PdfFieldFlags.Radio) != 0 => PdfFieldType.RadioButton,
        "Btn" => PdfFieldType.CheckBox,
        "Tx" => PdfFieldType.Text,
        "Ch" when (flags & (int)PdfFieldFlags.Combo) != 0 => PdfFieldType.ComboBox,
        "Ch" => PdfFieldType.ListBox,
        "Sig" => PdfFieldType.Signature,
        _ => PdfFieldType.Unknown,
    };
}
