/*
 * Turns one page of a loaded or raw PDF into a DisplayList of paint operations. It returns an
 * empty list with a zero media box when the page is missing or out of range, or when processing
 * throws a recoverable exception. The public Build overloads find the page and gather its content
 * bytes within size caps, then parse them and hand the operations to
 * GlyphMasking.DisplayListInterpreter with font widths and a DisplayListWalker. The walker answers
 * the interpreter's lookups: each successful FindNamedResource pushes a merged font map, and Reset
 * leaves that descent and pops the map. Soft masks are interpreted by a new walker one depth level
 * deeper.
 */
using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Syntax;
using Strings;

namespace AlnoTo.Pdf.Rendering;

/// <summary>Builds replayable display lists from loaded PDF documents.</summary>
public static class DisplayListBuilder
{
    /// <summary>
    /// 64L &lt;&lt; 20 is 67,108,864 bytes (64 MiB) and the next constant is 128 MiB; both are
    /// passed to CollectContentBytes to bound how much content is read.
    /// </summary>
    private const long MaxContentBytes = 64L << 20;
    private const long MaxDecodedStream = 128L << 20;

    /// <summary>Builds a display list for a zero-based page.</summary>
    public static DisplayList Build(PdfDocument document, int pageIndex)
    {
        // Checked before the try block, so a null document throws instead of producing an empty
        // list.
        ArgumentNullException.ThrowIfNull(document);

        try
        {
            // Page enumeration runs inside the try, so a malformed page tree gives an empty list;
            // an index of -1 or pages.Count also gives Empty.
            var pages = PageEditing.EnumeratePages(document.Resolver, document.Catalog);
            return pageIndex < 0 || pageIndex >= pages.Count
                ? Empty(pageIndex)
                : Build(document, pages[pageIndex], pageIndex);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            // Any exception except out-of-memory and stack overflow lands here.
            return Empty(pageIndex);
        }
    }

    /// <summary>Loads PDF bytes and builds a display list for a zero-based page.</summary>
    public static DisplayList Build(ReadOnlyMemory<byte> pdf, int pageIndex)
    {
        try
        {
            // Only an Ok or Recovered load with a non-null document goes on to page lookup; other
            // statuses return an empty list without throwing.
            var load = PdfDocument.Load(pdf);
            return load.Status is not (PdfLoadStatus.Ok or PdfLoadStatus.Recovered)
                || load.Document is not { } document
                    ? Empty(pageIndex)
                    : Build(document, pageIndex);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return Empty(pageIndex);
        }
    }

    private static DisplayList Build(
        PdfDocument document,
        PdfObjectId pageId,
        int pageIndex)
    {
        ObjectResolver resolver = document.Resolver;
        // A page object that is not a dictionary gets the zeroed media box from Empty, unlike the
        // no-content case below, which keeps the real box.
        if (resolver.GetObject(pageId) is not PdfDictionary page)
            return Empty(pageIndex);

        (double MediaX0, double MediaY0, double MediaX1, double MediaY1) =
            PageEditing.MediaBox(resolver, page);

        byte[] contents = PageEditing.CollectContentBytes(
            resolver,
            page,
            MaxDecodedStream,
            MaxContentBytes);

        // With no content bytes the real media box is still returned, so a blank page keeps its
        // size.
        if (contents.Length == 0)
        {
            return new DisplayList(
                pageIndex,
                [],
                MediaX0,
                MediaY0,
                MediaX1,
                MediaY1);
        }

        IReadOnlyList<ContentOperation> parsed = ContentStreamParser.Parse(contents);
        PdfDictionary? resources = PageEditing.EffectiveResources(resolver, page);
        // Font decoders keyed by resource name; this map becomes the root of the walker's font
        // stack.
        Dictionary<string, IFontDecoder> fonts = PageFontDecoders.Build(resolver, resources);
        MediaBox2 mediaBox = new(
            MediaX0,
            MediaY0,
            MediaX1,
            MediaY1);
        // Depth 0 marks the page itself; soft-mask walkers count up from here.
        var walker = new DisplayListWalker(resolver, resources, fonts, mediaBox, 0);

        // No starting matrix is passed here, while soft masks pass their combined group matrix
        // explicitly.
        IReadOnlyList<DisplayOp> operations = GlyphMasking.DisplayListInterpreter.Interpret(
            parsed,
            PageFontDecoders.WidthSource(fonts),
            walker);

        return new DisplayList(
            pageIndex,
            operations,
            MediaX0,
            MediaY0,
            MediaX1,
            MediaY1);
    }

    private static DisplayList Empty(int pageIndex) => new(pageIndex, [], 0, 0, 0, 0);

    /// <summary>
    /// Filter shared by every catch in this class: everything except OutOfMemoryException and
    /// StackOverflowException is treated as recoverable.
    /// </summary>
    private static bool IsRecoverable(Exception exception) =>
        exception is not (OutOfMemoryException or StackOverflowException);

    /// <summary>
    /// Carries the page media box into walkers so soft-mask display lists reuse the page's bounds.
    /// </summary>
    private readonly record struct MediaBox2(
        double X0,
        double Y0,
        double X1,
        double Y1);

    private sealed class DisplayListWalker : GlyphMasking.IMaskResolver
    {
        /// <summary>
        /// Masks are parsed only while softMaskDepth is below 4, so walkers at depths 0 to 3 can
        /// build nested masks and a depth-4 walker reports null masks.
        /// </summary>
        private const int MaxNestedSoftMaskDepth = 4;
        private const long MaxSoftMaskBytes = 16L << 20;

        private readonly ObjectResolver resolver;
        private readonly FormXObjectDescender descender;
        /// <summary>
        /// Top of the stack is the font map for the current content level; the root page map is
        /// never popped.
        /// </summary>
        private readonly Stack<Dictionary<string, IFontDecoder>> fontStack = new();
        private readonly MediaBox2 mediaBox;
        private readonly int softMaskDepth;

        public DisplayListWalker(
            ObjectResolver resolver,
            PdfDictionary? pageResources,
            Dictionary<string, IFontDecoder> rootFonts,
            MediaBox2 mediaBox,
            int softMaskDepth)
        {
            this.resolver = resolver;
            this.mediaBox = mediaBox;
            this.softMaskDepth = softMaskDepth;
            descender = new FormXObjectDescender(resolver, pageResources);
            fontStack.Push(rootFonts);
        }

        /// <summary>
        /// Copies the enclosing font map and overlays the form's own fonts, so inner names shadow
        /// outer ones: outer F1 and F2 plus a form F1 gives the form's F1 and the inherited F2.
        /// </summary>
        public GlyphMasking.FormXObject? FindNamedResource(string name)
        {
            if (descender.Enter(name) is not { } descent)
                return null;

            var fonts = new Dictionary<string, IFontDecoder>(
                fontStack.Peek(),
                StringComparer.Ordinal);
            foreach (var pair in PageFontDecoders.Build(resolver, descent.Resources))
            {
                string resourceName = pair.Key;
                IFontDecoder decoder = pair.Value;
                fonts[resourceName] = decoder;
            }

            fontStack.Push(fonts);
            return new GlyphMasking.FormXObject(
                descent.Operations,
                PageFontDecoders.WidthSource(fonts),
                descent.Matrix,
                descent.Path,
                descent.BBox);
        }

        /// <summary>
        /// True only when the named entry in a sub-dictionary of the current resources is a
        /// non-empty array whose first element is one of two names; syntax and invalid-data errors
        /// give false, other exceptions propagate.
        /// </summary>
        public bool HasResource(string name)
        {
            try
            {
                if (resolver.Resolve(descender.CurrentResources?[StringTable.CachedString064()])
                    is not PdfDictionary xobjects)
                    return false;
                if (resolver.Resolve(xobjects[name]) is not PdfArray { Count: > 0 } path)
                    return false;
                return resolver.Resolve(path[0]) is PdfName kind
                    && (kind.Value == StringTable.CachedString329()
                        || kind.Value == StringTable.CachedString330());
            }
            catch (AlnoTo.Pdf.Syntax.PdfSyntaxException)
            {
                return false;
            }
            catch (System.IO.InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>
        /// Leaves the current descent; the count check keeps the root font map on the stack even if
        /// Reset is called more often than entries.
        /// </summary>
        public void Reset()
        {
            descender.Leave();
            if (fontStack.Count > 1)
                fontStack.Pop();
        }

        /// <summary>
        /// Looks the name up in a sub-dictionary of the current resources and returns null when
        /// either level is absent or not a dictionary.
        /// </summary>
        public GlyphMasking.TextState? FindPattern(string name)
        {
            PdfDictionary? resources = descender.CurrentResources;
            if (resources is null
                || resolver.Resolve(resources[StringTable.CachedString331()])
                    is not PdfDictionary states
                || resolver.Resolve(states[name])
                    is not PdfDictionary state)
                return null;

            return ReadTextState(state);
        }

        /// <summary>
        /// False means no entry exists; true with a null mask covers a specific name value, a
        /// non-dictionary value, the depth cap, or a failed parse.
        /// </summary>
        public bool TryGetSoftMask(
            string name,
            TextMatrix ctm,
            out DisplaySoftMask? mask)
        {
            mask = null;
            PdfDictionary? resources = descender.CurrentResources;
            if (resources is null
                || resolver.Resolve(resources[StringTable.CachedString331()])
                    is not PdfDictionary states
                || resolver.Resolve(states[name])
                    is not PdfDictionary state
                || state[StringTable.CachedString089()] is not { } encoded)
                return false;

            PdfObject decoded = resolver.Resolve(encoded);
            if (decoded is PdfName none && none.Value == StringTable.CachedString332())
            {
                mask = null;
                return true;
            }
            mask = decoded is PdfDictionary maskDictionary
                && softMaskDepth < MaxNestedSoftMaskDepth
                    ? ParseSoftMask(maskDictionary, ctm)
                    : null;
            return true;
        }

        /// <summary>
        /// Subtype defaults to luminosity: a missing subtype or any name other than one specific
        /// value sets luminosity to true.
        /// </summary>
        private DisplaySoftMask? ParseSoftMask(PdfDictionary dictionary, TextMatrix ctm)
        {
            try
            {
                if (resolver.Resolve(dictionary[StringTable.CachedString068()]) is not PdfStream group)
                    return null;

                bool luminosity = resolver.Resolve(dictionary[StringTable.CachedString103()])
                    is not PdfName subtype
                    || subtype.Value != StringTable.CachedString333();
                // Decoding is capped at MaxSoftMaskBytes (16 MiB) for each mask group stream.
                ReadOnlyMemory<byte> bytes = PdfStreamDecoder.Decode(
                    group,
                    resolver.Resolve,
                    resolver.Options.Filters,
                    MaxSoftMaskBytes);
                IReadOnlyList<ContentOperation> operations =
                    ContentStreamParser.Parse(bytes);
                PdfDictionary? resources =
                    resolver.Resolve(group.Dictionary[StringTable.CachedString015()])
                        as PdfDictionary;

                TextMatrix formMatrix = ReadMatrix(
                    group.Dictionary[StringTable.CachedString017()]);
                // The group's own matrix is combined with the current transformation matrix passed
                // by the caller before interpretation.
                TextMatrix groupCtm = formMatrix.Multiply(ctm);

                var fonts = PageFontDecoders.Build(resolver, resources);
                var walker = new DisplayListWalker(
                    resolver,
                    resources,
                    fonts,
                    mediaBox,
                    softMaskDepth + 1);
                IReadOnlyList<DisplayOp> maskOps =
                    GlyphMasking.DisplayListInterpreter.Interpret(
                        operations,
                        PageFontDecoders.WidthSource(fonts),
                        walker,
                        groupCtm);
                // Page index -1 marks the list as a mask, not a page.
                return new DisplaySoftMask(
                    new DisplayList(
                        -1,
                        maskOps,
                        mediaBox.X0,
                        mediaBox.Y0,
                        mediaBox.X1,
                        mediaBox.Y1),
                    luminosity);
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
                return null;
            }
        }

        /// <summary>
        /// Needs six numeric leading entries; any non-number among them, or fewer than six, falls
        /// back to Identity, and entries after the sixth are ignored.
        /// </summary>
        private TextMatrix ReadMatrix(PdfObject? value)
        {
            if (resolver.Resolve(value) is PdfArray { Count: >= 6 } m
                && Number(m[0]) is { } a
                && Number(m[1]) is { } b
                && Number(m[2]) is { } c
                && Number(m[3]) is { } d
                && Number(m[4]) is { } e
                && Number(m[5]) is { } f)
                return new TextMatrix(a, b, c, d, e, f);
            return TextMatrix.Identity;
        }

        /// <summary>
        /// Each field is null when its key is absent or has the wrong type, so callers can tell
        /// unset values from zeros.
        /// </summary>
        private GlyphMasking.TextState ReadTextState(PdfDictionary state)
        {
            return new GlyphMasking.TextState(
                Number(state[StringTable.CachedString334()]),
                Number(state[StringTable.CachedString335()]),
                WriteSimpleName(state[StringTable.CachedString336()]),
                Number(state[StringTable.CachedString337()]),
                ReadInt(state[StringTable.CachedString338()]),
                ReadInt(state[StringTable.CachedString339()]),
                ReadDoubleArray(state[StringTable.CachedString000()], out double trailing),
                trailing,
                ReadBoolean(state[StringTable.CachedString340()]),
                ReadBoolean(state[StringTable.CachedString341()]),
                ReadInt(state[StringTable.CachedString342()]));
        }

        private double? Number(PdfObject? value)
        {
            return resolver.Resolve(value) switch
            {
                PdfInteger i => i.Value,
                PdfReal r => r.Value,
                _ => null
            };
        }

        private bool? ReadBoolean(PdfObject? value) =>
            resolver.Resolve(value) is PdfBoolean b ? b.Value : null;

        /// <summary>
        /// Reals are truncated toward zero by the cast: 2.9 gives 2 and -2.9 gives -2.
        /// </summary>
        private int? ReadInt(PdfObject? value) =>
            resolver.Resolve(value) switch
            {
                PdfInteger i => (int)i.Value,
                PdfReal r => (int)r.Value,
                _ => null
            };

        /// <summary>
        /// Accepts a bare name or an array whose first element is a name, for example [/A /B] gives
        /// A.
        /// </summary>
        private string? WriteSimpleName(PdfObject? value)
        {
            return resolver.Resolve(value) switch
            {
                PdfName n => n.Value,
                PdfArray { Count: > 0 } a =>
                    resolver.Resolve(a[0]) is PdfName n ? n.Value : null,
                _ => null
            };
        }

        /// <summary>
        /// For [[3 2] 1] this returns [3, 2] with extra 1; non-numeric inner items are skipped, and
        /// a missing or non-array first element returns null with extra 0.
        /// </summary>
        private IReadOnlyList<double>? ReadDoubleArray(
            PdfObject? value,
            out double extra)
        {
            extra = 0.0;
            if (resolver.Resolve(value) is not PdfArray { Count: >= 1 } array
                || resolver.Resolve(array[0]) is not PdfArray inner)
                return null;
            var output = new List<double>(inner.Count);
            foreach (PdfObject item in inner)
                if (Number(item) is { } n)
                    output.Add(n);
            if (array.Count >= 2)
                if (Number(array[1]) is { } n)
                    extra = n;
            return output;
        }
    }
}
