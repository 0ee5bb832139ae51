/*
 * Turns one page of a PDF into a display list of drawing operations. Build finds the page by
 * index, gathers its content bytes under size caps, parses them into operations and passes them to
 * DisplayListWalker together with the page's font decoders and a ResourceSource. During the walk,
 * the ResourceSource answers form, colour-space, ExtGState and soft-mask lookups. It keeps a stack
 * of font-decoder scopes in step with FormXObjectDescender, so each successful Enter is paired
 * with a Leave. Soft masks are built by walking the mask group again through a nested
 * ResourceSource one level deeper, and recoverable exceptions end in an empty list or a null mask
 * rather than a throw.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Syntax;

namespace AlnoTo.Pdf.Rendering;

/// <summary>Builds a <see cref="DisplayList"/> from a page's content streams.</summary>
public static class DisplayListBuilder
{
    /// <summary>
    /// Per-stream decode cap (64 MiB), passed to CollectContentBytes together with the 128 MiB
    /// total for all of a page's content streams.
    /// </summary>
    private const long MaxDecodedBytesPerStream = 64L * 1024 * 1024;
    private const long MaxPageContentBytes = 128L * 1024 * 1024;

    /// <summary>
    /// Returns an empty list with an all-zero box for a negative or out-of-range index. For
    /// example, with three pages, index 3 gives Empty(3).
    /// </summary>
    public static DisplayList Build(PdfDocument document, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(document);
        try
        {
            var pageIds = PageEditing.EnumeratePages(document.Resolver, document.Catalog);
            if (pageIndex < 0 || pageIndex >= pageIds.Count) return Empty(pageIndex);
            return BuildCore(document, pageIds[pageIndex], pageIndex);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return Empty(pageIndex);
        }
    }

    public static DisplayList Build(ReadOnlyMemory<byte> pdf, int pageIndex)
    {
        try
        {
            var load    = PdfDocument.Load(pdf);
            // Only a Success or Repaired load yields a document; any other status gives an empty
            // list for the requested index.
            var document = load.Status is (PdfLoadStatus.Success or PdfLoadStatus.Repaired) ? load.Document : null;
            return document is null ? Empty(pageIndex) : Build(document, pageIndex);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return Empty(pageIndex);
        }
    }

    private static DisplayList BuildCore(PdfDocument document, PdfObjectId pageId, int pageIndex)
    {
        var resolver = document.Resolver;
        // A page id that does not resolve to a dictionary is treated like a missing page.
        if (resolver.GetObject(pageId) is not PdfDictionary page) return Empty(pageIndex);

        var (x0, y0, x1, y1) = PageEditing.MediaBox(resolver, page);
        var content = PageEditing.CollectContentBytes(resolver, page, MaxPageContentBytes, MaxDecodedBytesPerStream);
        // A page with no content still reports its real media box, unlike Empty, which zeroes it.
        if (content.Length == 0) return new DisplayList(pageIndex, [], x0, y0, x1, y1);

        var operations     = ContentStreamParser.Parse(content);
        var resources      = PageEditing.EffectiveResources(resolver, page);
        var decoders       = PageFontDecoders.Build(resolver, resources);
        // The page source starts at soft-mask depth 0; each mask level adds one.
        var resourceSource = new ResourceSource(resolver, resources, decoders, new MediaBox(x0, y0, x1, y1), 0);
        // No start matrix is passed here, whereas BuildSoftMask passes the mask's starting
        // transform.
        var ops            = DisplayListWalker.Walk(operations, PageFontDecoders.WidthSource(decoders), resourceSource);
        return new DisplayList(pageIndex, ops, x0, y0, x1, y1);
    }

    /// <summary>
    /// Keeps the page index so the result can still be matched to its request, even though the box
    /// is zero.
    /// </summary>
    private static DisplayList Empty(int pageIndex) => new(pageIndex, [], 0, 0, 0, 0);

    // Recoverable per-page faults only; keep OOM and other process-fatal exceptions lethal.
    private static bool IsRecoverable(Exception exception) => exception is not (OutOfMemoryException or StackOverflowException);

    /// <summary>
    /// Carried into ResourceSource so that soft-mask display lists use the page's bounds, not the
    /// mask group's.
    /// </summary>
    private readonly record struct MediaBox(double X0, double Y0, double X1, double Y1);

    /// <summary>
    /// Resolves Form XObjects (descending the shared <see cref="FormXObjectDescender"/> guards)
    /// and ExtGState dictionaries against the page's resources, parsing the transparency
    /// parameters a renderer can act on.
    /// </summary>
    private sealed class ResourceSource : IDisplayResourceSource
    {
        // Soft-mask nesting cap: a mask group may itself carry a soft mask, but chains are bounded.
        private const int MaxSoftMaskDepth = 4;
        // A soft-mask group's content is capped like any other decode.
        private const long MaxMaskContentBytes = 16L * 1024 * 1024;

        private readonly ObjectResolver _resolver;
        private readonly FormXObjectDescender _descender;
        private readonly MediaBox _media;
        /// <summary>
        /// Number of soft-mask levels above this source, compared against MaxSoftMaskDepth before
        /// another mask is built.
        /// </summary>
        private readonly int _softMaskDepth;
        // Resources fall back inward: a form without its own /Font resolves against the enclosing scope.
        private readonly Stack<Dictionary<string, IFontDecoder>> _decoders = new();

        public ResourceSource(ObjectResolver resolver, PdfDictionary? pageResources,
                              Dictionary<string, IFontDecoder> pageDecoders, MediaBox media, int softMaskDepth)
        {
            _resolver      = resolver;
            _descender     = new FormXObjectDescender(resolver, pageResources);
            // The page decoders sit at the bottom of the stack, and Leave never pops the last
            // entry, so Peek always has a scope.
            _decoders.Push(pageDecoders);
            _media         = media;
            _softMaskDepth = softMaskDepth;
        }

        /// <summary>
        /// Returns null when the descender refuses the form; in that case no decoder scope is
        /// pushed. Otherwise the enclosing scope is copied and the form's fonts overwrite matching
        /// names. For example, page fonts F1 and F2 plus a form's own F1 give the form's F1 and the
        /// page's F2.
        /// </summary>
        public DisplayRenderForm? Enter(string resourceName)
        {
            if (_descender.Enter(resourceName) is not { } entered) return null;
            // Copying, rather than editing the parent, keeps a form's fonts from leaking back into
            // the enclosing scope after Leave.
            var scope = new Dictionary<string, IFontDecoder>(_decoders.Peek(), StringComparer.Ordinal);
            foreach (var (name, decoder) in PageFontDecoders.Build(_resolver, entered.Resources)) scope[name] = decoder;
            _decoders.Push(scope);
            return new DisplayRenderForm(entered.Operations, PageFontDecoders.WidthSource(scope),
                entered.Matrix, entered.Path, entered.BBox);
        }

        /// <summary>
        /// True only when the named colour-space entry is an array headed by the name Separation or
        /// DeviceN. A bare name, a missing entry, or a syntax or decode error gives false.
        /// </summary>
        public bool IsSeparationSpace(string resourceName)
        {
            try
            {
                if (_descender.CurrentResources?["ColorSpace"] is not PdfObject cs || _resolver.Resolve(cs) is not PdfDictionary list
                    || _resolver.Resolve(list[resourceName]) is not PdfArray array || array.Count == 0
                    || _resolver.Resolve(array[0]) is not PdfName head) return false;
                return head.Value is "Separation" or "DeviceN";
            }
            catch (PdfSyntaxException) { return false; }
            catch (System.IO.InvalidDataException) { return false; }
        }

        public void Leave()
        {
            _descender.Leave();
            // The count guard keeps the page scope even if Leave is called more often than Enter
            // pushed a scope.
            if (_decoders.Count > 1) _decoders.Pop();
        }

        /// <summary>
        /// Looks the name up in the descender's current resources, which belong to the innermost
        /// open form. A missing dictionary or a non-dictionary entry gives null.
        /// </summary>
        public DisplayExtGState? ResolveExtGState(string resourceName)
        {
            if (_descender.CurrentResources?["ExtGState"] is not PdfObject extGState
                || _resolver.Resolve(extGState) is not PdfDictionary states
                || _resolver.Resolve(states[resourceName]) is not PdfDictionary gs) return null;
            return Parse(gs);
        }

        /// <summary>
        /// False means the state has no SMask at all. True with a null mask means a clear, or a
        /// mask that could not be built or was too deeply nested.
        /// </summary>
        public bool TryResolveSoftMask(string resourceName, TextMatrix ctm, out DisplaySoftMask? mask)
        {
            mask = null;
            if (_descender.CurrentResources?["ExtGState"] is not PdfObject extGState
                || _resolver.Resolve(extGState) is not PdfDictionary states
                || _resolver.Resolve(states[resourceName]) is not PdfDictionary gs
                || gs["SMask"] is not PdfObject smask) return false;

            var resolved = _resolver.Resolve(smask);
            if (resolved is PdfName { Value: "None" }) { mask = null; return true; } // explicit clear
            // At the cap, the mask is dropped but the result is still true. A source at depth 4
            // never builds another level, so masks nest at most four deep below the page.
            mask = resolved is PdfDictionary maskDict && _softMaskDepth < MaxSoftMaskDepth
                ? BuildSoftMask(maskDict, ctm) : null;
            return true;
        }

        private DisplaySoftMask? BuildSoftMask(PdfDictionary smask, TextMatrix ctm)
        {
            try
            {
                if (_resolver.Resolve(smask["G"]) is not PdfStream group) return null;
                // Any S other than Luminosity, or a missing or non-name S, makes the mask an alpha
                // mask. For example, /S /Alpha gives true and /S /Luminosity gives false.
                var alpha = _resolver.Resolve(smask["S"]) is PdfName { Value: var kind } ? kind != "Luminosity" : true;

                var bytes      = PdfStreamDecoder.Decode(group, _resolver.Resolve, _resolver.Options.Filters, MaxMaskContentBytes);
                var operations = ContentStreamParser.Parse(bytes);
                var resources  = _resolver.Resolve(group.Dictionary["Resources"]) as PdfDictionary;
                var formMatrix = ReadMatrix(group.Dictionary["Matrix"]);
                // The mask form rides the CTM at capture.
                var start      = formMatrix.Multiply(ctm);
                var decoders   = PageFontDecoders.Build(_resolver, resources);
                // The nested source resolves only against the group's own resources, so its font
                // fallback starts from the group's decoders, not the page's.
                var nested     = new ResourceSource(_resolver, resources, decoders, _media, _softMaskDepth + 1);
                var ops        = DisplayListWalker.Walk(operations, PageFontDecoders.WidthSource(decoders), nested, start);
                // Page index -1 marks this list as a mask rather than a page, and it takes the
                // page's media box.
                return new DisplaySoftMask(new DisplayList(-1, ops, _media.X0, _media.Y0, _media.X1, _media.Y1), alpha);
            }
            catch (Exception exception) when (DisplayListBuilder.IsRecoverable(exception)) { return null; }
        }

        /// <summary>
        /// Needs at least six numeric entries, and entries past the sixth are ignored. For example,
        /// [1 0 0 1 5 5] is used as given, but [1 0 0 1 5 /x] falls back to identity.
        /// </summary>
        private TextMatrix ReadMatrix(PdfObject? raw)
        {
            if (_resolver.Resolve(raw) is PdfArray array && array.Count >= 6
                && Number(array[0]) is { } a && Number(array[1]) is { } b && Number(array[2]) is { } c
                && Number(array[3]) is { } d && Number(array[4]) is { } e && Number(array[5]) is { } f)
            {
                return new TextMatrix(a, b, c, d, e, f);
            }
            return TextMatrix.Identity; // a missing or malformed group matrix degrades to identity
        }

        /// <summary>
        /// Each field is null when its key is absent or has the wrong type, so the renderer can
        /// leave the current value unchanged.
        /// </summary>
        private DisplayExtGState Parse(PdfDictionary gs)
        {
            var dash = DashArray(gs["D"], out var phase);
            return new DisplayExtGState(Number(gs["ca"]), Number(gs["CA"]), BlendMode(gs["BM"]),
                Number(gs["LW"]), Int(gs["LC"]), Int(gs["LJ"]), dash, phase,
                Bool(gs["OP"]), Bool(gs["op"]), Int(gs["OPM"]));
        }

        private double? Number(PdfObject? raw)
        {
            return _resolver.Resolve(raw) switch
            {
                PdfInteger integer => integer.Value,
                PdfReal real       => real.Value,
                _                  => null,
            };
        }

        private bool? Bool(PdfObject? raw) => _resolver.Resolve(raw) is PdfBoolean boolean ? boolean.Value : null;

        /// <summary>
        /// Reals are truncated toward zero, so 1.9 gives 1 and -1.5 gives -1.
        /// </summary>
        private int? Int(PdfObject? raw)
        {
            return _resolver.Resolve(raw) switch
            {
                PdfInteger integer => (int)integer.Value,
                PdfReal real       => (int)real.Value,
                _                  => null,
            };
        }

        private string? BlendMode(PdfObject? raw)
        {
            return _resolver.Resolve(raw) switch
            {
                PdfName { Value: var name }                                                        => name,
                PdfArray { Count: > 0 } array when _resolver.Resolve(array[0]) is PdfName { Value: var first } => first, // first entry wins
                _                                                                                  => null,
            };
        }

        /// <summary>
        /// Expects [pattern phase]. For example, [[3 2] 1] yields {3, 2} with phase 1, and
        /// non-numeric pattern entries are skipped. An empty pattern [[]] gives an empty list
        /// rather than null, and a missing phase stays 0.
        /// </summary>
        private IReadOnlyList<double>? DashArray(PdfObject? raw, out double phase)
        {
            phase = 0;
            if (_resolver.Resolve(raw) is not PdfArray array || array.Count < 1 || _resolver.Resolve(array[0]) is not PdfArray pattern) return null;
            var dash = new List<double>(pattern.Count);
            foreach (var item in pattern) if (Number(item) is { } value) dash.Add(value);
            if (array.Count >= 2 && Number(array[1]) is { } offset) phase = offset;
            return dash;
        }
    }
}
