using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Extraction;

/// <summary>
/// The operations, matrix and resources of one Form XObject, ready for the
/// receiver's existing per-page walk.
/// </summary>
/// <param name="Operations">The form's content stream.</param>
/// <param name="Matrix">The form's /Matrix; identity when absent.</param>
/// <param name="Path">Accumulated provenance path, e.g. <c>Fm1/Fm2</c>.</param>
/// <param name="Resources">The form's resource dictionary, or the enclosing one when the form has none.</param>
public readonly record struct FormXObjectDescent(
    IReadOnlyList<ContentOperation> Operations,
    TextMatrix Matrix,
    string Path,
    PdfDictionary Resources,
    string? ParentPath,
    double[]? BBox = null);

/// <summary>
/// Walks the Fm* Form XObjects reachable from a page's content streams, so
/// that their glyphs reach the same receiver machinery as page content.
/// </summary>
/// <remarks>
/// A stack of form scopes tracks each descent. Each entry carries
/// its own resource dictionary, because resource names are scoped to the form
/// that declares them — resolving an inner name against the page dictionary
/// would silently pick up the page's same-named font.
///
/// Two limits bound the pathological inputs: a form's stream and any cycle are
/// rejected when they would revisit an object already on the stack, and the
/// whole extraction — every inner form of a page included — spends against one
/// shared byte budget rather than minting a fresh one per form.
/// </remarks>
public sealed class FormXObjectDescender
{
    private const long MaxDecodedBytesPerStream = 64L * 1024 * 1024;
    /// <summary>
    /// Both limits are equal, so a single maximal stream can spend the whole extraction budget at
    /// once.
    /// </summary>
    private const long MaxTotalXObjectBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Bounds the acyclic expansion of a shared form, not only true cycles:
    /// a stack holding hundreds of copies of one logo otherwise multiplies
    /// work with no growing tell. Lifetime-scoped per extraction, never
    /// re-armed on q/Q.
    /// </summary>
    private const int MaxDescents = 10_000;

    private readonly ObjectResolver _resolver;
    private readonly Stack<Scope> _scopes = new();
    private readonly HashSet<int> _active = [];
    /// <summary>
    /// Neither counter is ever reset, so one instance bounds the entire extraction it is used for.
    /// </summary>
    private long _consumedBytes;
    private int _descents;

    public FormXObjectDescender(ObjectResolver resolver, PdfDictionary? pageResources)
    {
        _resolver = resolver;
        // This base scope carries the page resources, a null path and -1. Leave never pops it, so
        // Peek always has an entry.
        _scopes.Push(new Scope(pageResources, null, -1));
    }

    /// <summary>The resource dictionary of the form currently being walked.</summary>
    public PdfDictionary? CurrentResources => _scopes.Peek().Resources;

    /// <summary>
    /// Descends into the Form XObject named by <paramref name="resourceName"/>
    /// in the current scope's /XObject dictionary.
    /// </summary>
    /// <returns>The inner content to walk, or <c>null</c> when the name is
    /// unresolvable, not a Form, recursive, or over budget.</returns>
    public FormXObjectDescent? Enter(string resourceName)
    {
        try
        {
            return EnterCore(resourceName);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return null;
        }
    }

    /// <summary>Returns from the innermost descended form to its caller's scope.</summary>
    public void Leave()
    {
        // An unbalanced Leave is a no-op rather than emptying the stack.
        if (_scopes.Count <= 1)
            return;

        var scope = _scopes.Pop();
        if (scope.ObjectNumber >= 0)
            _active.Remove(scope.ObjectNumber);
    }

    private FormXObjectDescent? EnterCore(string resourceName)
    {
        // Descent-count breaker FIRST, unconditionally: the lifetime-scoped
        // descents budget must terminate a shared-Form expansion on EVERY
        // re-Do path, including repeats the _active cycle set permits (the
        // caller has already Leave()d by then, clearing _active).
        if (_descents >= MaxDescents)
            return null;

        // Budget checkpoint BEFORE any expensive Fm* Resolve + decode +
        // tokenize. Best-effort semantics: spent budget yields null (page
        // glyphs still stand), never an abort.
        if (_consumedBytes >= MaxTotalXObjectBytes)
            return null;

        var scope = _scopes.Peek();
        // A scope without resources or without /XObject cannot name any form.
        if (scope.Resources == null || !(_resolver.Resolve(scope.Resources["XObject"]) is PdfDictionary xobjects))
            return null;

        var xObject = xobjects[resourceName];

        // An indirect /Do target is keyed in the active set by its object
        // number; a direct object is not tracked.
        var number = xObject is PdfReference reference ? reference.Id.Number : -1;
        // The number is claimed before resolving. A form that invokes itself while still on the
        // stack is refused. Once it is left, the same form may be entered again; only MaxDescents
        // bounds those repeats.
        if (number >= 0 && !_active.Add(number))
            return null;

        var form = _resolver.Resolve(xObject) as PdfStream;
        if (form == null || _resolver.Resolve(form.Dictionary["Subtype"]) is not PdfName subtype || subtype.Value != "Form")
        {
            // No scope is pushed on this path, so no Leave will follow. Keeping the number would
            // block later, valid uses of the same form.
            Release(number);
            return null;
        }

        var content = DecodeStreamBestEffort(form);
        // An empty stream and a failed decode look the same here. Neither spends budget nor counts
        // as a descent.
        if (content.Length == 0)
        {
            Release(number);
            return null;
        }
        // The budget is checked before this addition, so the final form may overshoot. For
        // example, 63 MiB spent plus a 64 MiB form gives 127 MiB, after which every Enter returns
        // null.
        _consumedBytes += content.Length;
        // Only successful descents count; rejected names cost nothing.
        _descents++;

        // A form that declares no resources draws from the enclosing ones;
        // treating it as resource-less would drop every glyph it paints.
        var resources = _resolver.Resolve(form.Dictionary["Resources"]) as PdfDictionary ?? scope.Resources;
        var path = scope.Path == null ? resourceName : $"{scope.Path}/{resourceName}";

        // Each non-null result must be paired with exactly one Leave. That pops this scope and
        // releases its number.
        FormXObjectDescent descent;
        try
        {
            descent = new FormXObjectDescent(
                ContentStreamParser.Parse(content),
                ReadMatrix(_resolver, form.Dictionary["Matrix"]),
                path,
                resources,
                scope.Path,
                ReadBBox(_resolver, form.Dictionary["BBox"]));
        }
        catch
        {
            Release(number);
            throw;
        }

        _scopes.Push(new Scope(resources, path, number));

        return descent;
    }

    private void Release(int number)
    {
        if (number >= 0)
            _active.Remove(number);
    }

    private byte[] DecodeStreamBestEffort(PdfStream stream)
    {
        try
        {
            return PdfStreamDecoder.Decode(stream, _resolver.Resolve, FilterRegistry.Default,
                maxDecodedBytes: MaxDecodedBytesPerStream);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            // One malformed Form must not take down the page's other glyphs.
            return Array.Empty<byte>();
        }
    }

    private static TextMatrix ReadMatrix(ObjectResolver resolver, PdfObject? raw)
    {
        // Entries beyond the sixth are ignored.
        if (!(resolver.Resolve(raw) is PdfArray array) || array.Count < 6)
            return TextMatrix.Identity;

        var components = new double[6];
        for (var i = 0; i < 6; i++)
        {
            // A non-numeric entry reads as 0, whereas in a /BBox it rejects the whole box.
            components[i] = resolver.Resolve(array[i]) switch
            {
                PdfInteger integer => integer.Value,
                PdfReal real => real.Value,
                _ => 0d
            };

            // A non-finite Matrix would push NaN through every downstream
            // translation; the identity is the safe reading of a broken one.
            if (!double.IsFinite(components[i]))
                return TextMatrix.Identity;
        }

        return new TextMatrix(components[0], components[1], components[2],
            components[3], components[4], components[5]);
    }

    /// <summary>
    /// Returns a form's /BBox as {x0,y0,x1,y1} in the form's own
    /// pre-Matrix space, or <c>null</c> for a missing, malformed,
    /// non-finite, or degenerate (either axis "x0 == x1", "y0 == y1") box.
    /// </summary>
    private static double[]? ReadBBox(ObjectResolver resolver, PdfObject? raw)
    {
        if (!(resolver.Resolve(raw) is PdfArray array) || array.Count != 4)
            return null;

        var components = new double[4];
        for (var i = 0; i < 4; i++)
        {
            var value = resolver.Resolve(array[i]) switch
            {
                PdfInteger integer => integer.Value,
                PdfReal real => real.Value,
                _ => double.NaN
            };

            if (!double.IsFinite(value))
                return null;

            components[i] = value;
        }

        // Corners are not normalised, so an inverted box with x0 greater than x1 is returned as
        // given.
        if (components[0] == components[2] || components[1] == components[3])
            return null;

        return components;
    }

    /// <summary>
    /// Only resource exhaustion and stack exhaustion propagate; any other
    /// failure is a malformed Form and contributes no text rather than
    /// discarding the page's other glyphs.
    /// </summary>
    private static bool IsRecoverable(Exception exception) =>
        exception is not (OutOfMemoryException or StackOverflowException);

    private sealed record Scope(PdfDictionary? Resources, string? Path, int ObjectNumber);
}
