using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using Strings;
namespace AlnoTo.Pdf.Extraction;

/// <summary>The payload of a successful Form-XObject descent.</summary>
public readonly record struct FormXObjectDescent(
    IReadOnlyList<ContentOperation> Operations,
    TextMatrix Matrix,
    string Path,
    PdfDictionary Resources,
    string ParentPath,
    double[]? BBox = null);

/// <summary>
/// Tracks the nested-resource scope of a content-stream walk. As a parent stream walk crosses a
/// <c>Do</c> operator on a <c>/Subtype /Form</c> XObject, the caller calls
/// <see cref="Enter"/> to push the XObject's own <c>/Resources</c> onto a stack;
/// while inside the XObject's content stream, ops that look up resources (<c>Tf</c>)
/// resolve names against the innermost stack entry. <see cref="Leave"/> pops the
/// entry when the caller exits the XObject's content stream.
/// </summary>
public sealed class FormXObjectDescender
{
    /// <summary>
    /// 67108864 is 64 × 1024 × 1024, i.e. 64 MiB summed over every form entered through this
    /// instance; Leave never lowers the running total.
    /// </summary>
    private const long maxCumulativeDecodedBytes = 67108864L;

    private const long maxInputBytes = 67108864L;

    private const int maxFormXObjects = 10000;

    private readonly ObjectResolver resolver;

    private readonly Stack<DescentState> stack = new Stack<DescentState>();

    private readonly HashSet<int> currentDescentObjectNumbers = new HashSet<int>();

    private long cumulativeDecodedBytes;

    private int formXObjectCount;

    /// <summary>
    /// Page Resources sit at the bottom of the ancestor chain; the walk starts there.
    /// </summary>
    public FormXObjectDescender(ObjectResolver resolver, PdfDictionary pageResources)
    {
        this.resolver = resolver;
        // The base frame has object number -1 and a null path, which marks the top level.
        stack.Push(new DescentState(pageResources, null!, -1));
    }

    /// <summary>Returns the innermost <c>/Resources</c> dictionary that can be consulted right now.</summary>
    public PdfDictionary CurrentResources => stack.Peek().Resources;

    /// <summary>
    /// Descends into <c>/Resources/XObject/&lt;resourceName&gt;</c> when it resolves to a
    /// <c>/Subtype /Form</c> stream. Returns the ready-to-walk producer state, or null when
    /// the name is not a Form XObject, is cyclic, exceeds a safety budget, or any read/filter
    /// step fails — in which case the caller skips the <c>Do</c> op.
    /// </summary>
    public FormXObjectDescent? Enter(string resourceName)
    {
        try
        {
            return EnterForm(resourceName);
        }
        catch (Exception ex) when (IsCatchable(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Pops the innermost Form XObject frame. The page-Resources base entry is never popped; unbalanced
    /// calls leave the stack unchanged.
    /// </summary>
    public void Leave()
    {
        // Keeps the page-Resources base frame, so an extra Leave cannot empty the stack and break
        // CurrentResources.
        if (stack.Count <= 1)
        {
            return;
        }

        DescentState frame = stack.Pop();
        if (frame.ObjectNumber >= 0)
        {
            currentDescentObjectNumbers.Remove(frame.ObjectNumber);
        }
    }

    private FormXObjectDescent? EnterForm(string resourceName)
    {
        // Budgets are checked before decoding, so the form that crosses the byte cap is still
        // admitted. At 60 MiB, a 30 MiB form brings the total to 90 MiB, and only the next Enter
        // is refused.
        if (formXObjectCount >= maxFormXObjects || cumulativeDecodedBytes >= maxCumulativeDecodedBytes)
        {
            return null;
        }
        DescentState frame = stack.Peek();
        if (frame.Resources is null || !(resolver.Resolve(frame.Resources[StringTable.CachedString012()]) is PdfDictionary xObjects))
        {
            return null;
        }
        PdfObject raw = xObjects[resourceName];
        PdfReference reference = raw as PdfReference;
        int objectNumber = ((reference != null) ? reference.Id.Number : (-1));
        // The set holds only forms on the current descent path. Recursion into an ancestor is
        // refused, while reusing the same form as a sibling after Leave is allowed. Inline streams
        // carry -1 and are not tracked.
        if (objectNumber >= 0 && !currentDescentObjectNumbers.Add(objectNumber))
        {
            return null;
        }
        try
        {
            PdfStream stream = resolver.Resolve(raw) as PdfStream;
            if (stream == null || (resolver.Resolve(stream.Dictionary[StringTable.CachedString013()]) as PdfName)?.Value != StringTable.CachedString014())
            {
                // Every refusal after the Add releases the number; otherwise a failed form would block
                // later entries of the same object.
                ReleaseObjectNumber(objectNumber);
                return null;
            }
            byte[] decoded = TryDecodeForm(stream);
            // A decode failure and an empty stream look alike here. Both skip the Do without using any
            // budget.
            if (decoded.Length == 0)
            {
                ReleaseObjectNumber(objectNumber);
                return null;
            }
            cumulativeDecodedBytes += decoded.Length;
            formXObjectCount++;
            // A form without its own resources inherits the enclosing frame's dictionary.
            PdfDictionary resources = resolver.Resolve(stream.Dictionary[StringTable.CachedString015()]) as PdfDictionary ?? frame.Resources;
            // The base frame's path is null, so a top-level form's path is its bare name; deeper ones
            // are joined to the parent path.
            string path = ((frame.Path == null) ? resourceName : (frame.Path + StringTable.CachedString016() + resourceName));
            FormXObjectDescent descent = new FormXObjectDescent(ContentStreamParser.Parse(decoded), DecodeMatrix(resolver, stream.Dictionary[StringTable.CachedString017()]), path, resources, frame.Path, DecodeBBox(resolver, stream.Dictionary[StringTable.CachedString018()]));
            stack.Push(new DescentState(resources, path, objectNumber));
            return descent;
        }
        catch
        {
            ReleaseObjectNumber(objectNumber);
            throw;
        }
    }

    private void ReleaseObjectNumber(int objectNumber)
    {
        if (objectNumber >= 0)
        {
            currentDescentObjectNumbers.Remove(objectNumber);
        }
    }

    private byte[] TryDecodeForm(PdfStream stream)
    {
        try
        {
            return PdfStreamDecoder.Decode(stream, resolver.Resolve, FilterRegistry.Default, maxInputBytes);
        }
        catch (Exception ex) when (IsCatchable(ex))
        {
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Decodes the Form XObject's <c>/Matrix</c>. Absent, short or non-finite matrices fall back
    /// to identity; non-numeric entries read as 0.
    /// </summary>
    private static TextMatrix DecodeMatrix(ObjectResolver resolver, PdfObject? raw)
    {
        if (resolver.Resolve(raw) is not PdfArray array || array.Count < 6)
        {
            return TextMatrix.Identity;
        }

        var values = new double[6];
        for (int i = 0; i < 6; i++)
        {
            PdfObject element = resolver.Resolve(array[i]);
            double value;
            if (element is PdfInteger pdfInteger)
            {
                value = pdfInteger.Value;
            }
            else if (element is PdfReal pdfReal)
            {
                value = pdfReal.Value;
            }
            else
            {
                // A non-numeric entry becomes 0 rather than rejecting the matrix; only non-finite
                // values force identity. Elements past the sixth are ignored.
                value = 0d;
            }

            values[i] = value;
            if (!double.IsFinite(values[i]))
            {
                return TextMatrix.Identity;
            }
        }
        return new TextMatrix(values[0], values[1], values[2], values[3], values[4], values[5]);
    }

    private static double[]? DecodeBBox(ObjectResolver resolver, PdfObject? raw)
    {
        if (resolver.Resolve(raw) is not PdfArray array || array.Count != 4)
        {
            return null;
        }

        var values = new double[4];
        for (int i = 0; i < 4; i++)
        {
            PdfObject element = resolver.Resolve(array[i]);
            double value;
            if (element is PdfInteger pdfInteger)
            {
                value = pdfInteger.Value;
            }
            else if (element is PdfReal pdfReal)
            {
                value = pdfReal.Value;
            }
            else
            {
                // NaN makes any non-numeric entry fail the finiteness check below, rejecting the
                // whole box.
                value = double.NaN;
            }

            if (!double.IsFinite(value))
            {
                return null;
            }

            values[i] = value;
        }

        // A zero-width or zero-height box, e.g. [0 0 0 100], is treated as absent.
        return values[0] == values[2] || values[1] == values[3] ? null : values;
    }

    private static bool IsCatchable(Exception ex)
    {
        bool result = ex is OutOfMemoryException or StackOverflowException;
        return !result;
    }

    /// <summary>
    /// Frame on the descender's internal stack. Carries the active resource dictionary, the
    /// <c>Do</c>-name path to it, and the object number of the Form XObject that introduced it
    /// (<c>-1</c> for the page-Resources base), so <see cref="FormXObjectDescender.Enter"/> can
    /// refuse Form XObject cycles.
    /// </summary>
    private sealed record DescentState(PdfDictionary Resources, string Path, int ObjectNumber);
}
