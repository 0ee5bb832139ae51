/*
 * Turns a pending list-box field into a PDF widget dictionary and builds the pieces it needs:
 * field flags, the selection, the default appearance string, border style, tooltip, colors and
 * actions. It also supplies shared helpers that group the fonts used across the builder's pages
 * and assemble each page's resource dictionary. Color spaces, shadings and shading patterns are
 * built once per resource key and shared between pages through caller-owned lookup dictionaries.
 * Every indirect object is registered through a supplied addIndirect callback. Appearance streams
 * are rendered first and then deferred on the emit context, which returns the reference stored
 * under /AP /N.
 */
using System.Globalization;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Kernel;
using AlnoTo.Layout.Absatz;
using AlnoTo.Layout.Bilder;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Geometry;
using AlnoTo.Layout.Kompaktdatensystem;
using AlnoTo.Layout.Tabelle;
using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Annotations;
using AlnoTo.Pdf.Archive;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Forms;
using AlnoTo.Pdf.Annotations.Open3d;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.CryptFilter;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Geometrie;
using AlnoTo.Pdf.Images;
using AlnoTo.Pdf.Metadata;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Optional;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Save;
using AlnoTo.Pdf.Signatures;
using AlnoTo.Pdf.Stream;
using AlnoTo.Text.Hyph;
using AlnoTo.Text.Satz;

namespace AlnoTo.Layout.Pdf;

public sealed partial class PdfDocumentBuilder : ISprungziele
{
    /// <summary>
    /// Builds the widget dictionary of a list-box field: its type, name, rectangle, parent, print flag,
    /// /DA default appearance, /Opt options and the deferred /AP normal appearance, plus the field flags,
    /// border style, tooltip, colors, actions and the selected value(s) and indices.
    /// </summary>
    private static PdfDictionary BuildListBoxParentOrWidget(FormFieldEmitContext ctx, PendingListBoxField lb,
        PdfReference kidReference)
    {
        _ = ctx.Store;

        // Width and height come from the field rectangle; the same size is used to render the
        // appearance and to defer it.
        var opts = lb.ListOptions;
        var rect = lb.Rect;
        var w = rect.Right - rect.Left;
        var h = rect.Top - rect.Bottom;

        // /Ff flags
        var ff = 0; // non-required, non-readonly by default
        // Example: a list with MultiSelect and Required set gives ff = 2097152 | 2 = 2097154; with
        // no option set, ff stays 0 and /Ff is left out below.
        if (opts.MultiSelect) ff |= 2097152; // MultiSelect
        if (opts.Sort) ff |= 524288;         // Sort
        if (opts.ReadOnly) ff |= 1;          // ReadOnly
        if (opts.Required) ff |= 2;          // Required

        // Selections are gathered in option order, not in the order of SelectedValues. Example:
        // options [A, B, C] with SelectedValues [C, A] give indices [0, 2] and values [A, C].
        // Values not among the options are dropped, and the ordinal set makes matching
        // case-sensitive.
        var selectedIndices = new List<int>();
        var selectedValues = new List<string>();
        if (opts.SelectedValues != null)
        {
            var selectedSet = new HashSet<string>(opts.SelectedValues, StringComparer.Ordinal);
            for (var i = 0; i < lb.Options.Count; i++)
            {
                if (selectedSet.Contains(lb.Options[i]))
                {
                    selectedIndices.Add(i);
                    selectedValues.Add(lb.Options[i]);
                }
            }
        }

        var font = ResolveFieldFont(ctx, opts.Font);
        // The renderer gets only the first selected index, or -1 when nothing matched, even for a
        // multi-select list.
        var listAppearance = ChoiceAppearanceRenderer.Render(
            new ChoiceAppearanceRequest(
                lb.Options,
                selectedIndices.Count > 0 ? selectedIndices[0] : -1,
                w, h, 0,
                opts.TextColor, opts.BackgroundColor, opts.BorderColor, opts.BorderWidth),
            font, ctx.Fonts, ctx.ColorSpaces);
        // The rendered stream is not written here; the context hands back the reference that /AP
        // /N will point to.
        var listApReference = ctx.DeferAppearance(listAppearance, w, h);

        var kid = new PdfDictionary
        {
            [FormPdf.Type] = new PdfName(PdfResourceNames.Annot),
            [FormPdf.Subtype] = new PdfName(FormPdf.Widget),
            [FormPdf.FieldType] = new PdfName(FormPdf.Choice),
            [FormPdf.FieldNameT] = new PdfString(PdfText.EncodeString(lb.Name)),
            [FormPdf.Rect] = BuildRectArray(rect),
            [FormPdf.Parent] = kidReference,
            [FormPdf.FlagsF] = new PdfInteger(4), // print
            [FormPdf.DefaultAppearance] = BuildDefaultAppearance(ctx, listAppearance, opts.TextColor),
            [FormPdf.Options] = BuildOptionsArray(lb.Options),
            [FormPdf.ApDictionary] = new PdfDictionary { [PdfResourceNames.N] = listApReference }
        };

        // /Ff is written only when at least one flag is set, so a plain list carries no flags
        // entry.
        if (ff != 0)
            kid[FormPdf.FieldFlags] = new PdfInteger(ff);

        EmitBorderStyle(kid, opts.BorderColor, opts.BorderWidth); // /BS border width
        EmitTooltip(kid, opts.Tooltip); // /TU alternate field name
        EmitAppearanceColors(kid, opts.BackgroundColor, opts.BorderColor); // /MK /BG /BC
        EmitFieldActions(kid, opts.Actions); // trigger scripts

        // One selection is written as a single string and several as an array. /V and /DV share
        // the same object. When nothing is selected, neither key is written.
        if (selectedValues.Count == 1)
        {
            var str = new PdfString(PdfText.EncodeString(selectedValues[0]));
            kid[FormPdf.FieldValue] = str;
            kid[FormPdf.DefaultValue] = str;
        }
        else if (selectedValues.Count > 1)
        {
            var arr = new PdfArray(selectedValues.Select(v => (PdfObject)new PdfString(PdfText.EncodeString(v))));
            kid[FormPdf.FieldValue] = arr;
            kid[FormPdf.DefaultValue] = arr;
        }

        // /I lists the selected option indices in ascending order and appears only when something
        // is selected.
        if (selectedIndices.Count > 0)
            kid[FormPdf.SelectedIndices] = new PdfArray(selectedIndices.Select(i => (PdfObject)new PdfInteger(i)));

        return kid;
    }

    // ---------------------------------------------------------------------------------------
    // Field-level widget formatting (tooltip, border style, trigger actions, per-field font).

    /// <summary>Emits the field's alternate name /TU when it has one.</summary>
    private static void EmitTooltip(PdfDictionary widget, string? tooltip)
    {
        // A null or empty tooltip writes nothing, so no empty /TU entry is produced.
        if (!string.IsNullOrEmpty(tooltip))
            widget[FormPdf.AlternateFieldName] = new PdfString(PdfText.EncodeString(tooltip));
    }

    /// <summary>
    /// Emits a widget's <c>/AA</c> additional-actions dictionary from the field's action scripts: each
    /// script with JavaScript is rendered as an action dictionary (<c>{/S /JavaScript /JS (script)}</c>)
    /// under its trigger key; a later entry for the same trigger replaces an earlier one. Scripts for the
    /// blur trigger are written on the widget itself when <paramref name="emitBlurTrigger"/> is set and
    /// dropped otherwise.
    /// </summary>
    private static void EmitFieldActions(PdfDictionary widget, IReadOnlyList<FieldActionScript> actions,
        bool emitBlurTrigger = true)
    {
        // Actions with no script are skipped. The /AA dictionary is created only when the first
        // non-blur action arrives, so a widget whose actions are all empty or all blur gets no /AA
        // entry.
        if (actions.Count == 0) return;

        PdfDictionary? aa = null;
        foreach (var action in actions)
        {
            if (string.IsNullOrEmpty(action.JavaScript)) continue;
            var a = new PdfDictionary
            {
                [PdfSignatures.SAction] = new PdfName(FormPdf.JavaScript),
                [FormPdf.JavaScriptJs] = new PdfString(PdfText.EncodeString(action.JavaScript))
            };
            // Blur scripts bypass /AA and are keyed directly on the widget. When emitBlurTrigger
            // is false they are discarded rather than moved into /AA.
            if (action.Trigger == FormPdf.BlurTrigger)
            {
                if (emitBlurTrigger) widget[FormPdf.BlurTrigger] = a;
                continue;
            }
            aa ??= [];
            aa[action.Trigger] = a;
        }
        if (aa is { Count: > 0 }) widget[FormPdf.AdditionalActions] = aa;
    }

    /// <summary>
    /// Emits the widget's border style dictionary with the border width when a border color is set and
    /// the width is finite and positive.
    /// </summary>
    private static void EmitBorderStyle(PdfDictionary widget, AppearanceColor borderColor, double borderWidth)
    {
        // NaN passes the <= 0 test but fails IsFinite, so NaN and infinite widths return here just
        // like zero or negative widths.
        if (borderColor.IsEmpty || borderWidth <= 0 || !double.IsFinite(borderWidth)) return;

        widget[FormPdf.BorderStyle] = new PdfDictionary
        {
            [PdfResourceNames.Type] = new PdfName(FormPdf.Border),
            [FormPdf.BorderWidth] = new PdfReal(borderWidth),
            [PdfSignatures.SAction] = new PdfName(PdfSignatures.SAction)
        };
    }

    /// <summary>
    /// A per-field font for the writer's own appearance-stream text: the field's embedded
    /// <see cref="PdfFont"/> or its standard font. Falls back to the document font when
    /// <paramref name="perField"/> is null.
    /// </summary>
    private static ResolvedFont ResolveFieldFont(FormFieldEmitContext ctx, PdfFont? perField)
    {
        // With no per-field font, the document font from the context is used. Otherwise an
        // embedded font is rebuilt from its program bytes and full-embed flag, and a standard font
        // from its standard font value.
        var font = perField as PdfFont;
        if (font is null) return ctx.Font;
        var physical = font.IsEmbedded
            ? PhysicalFont.Embedded(font.Program.Bytes, font.EmbedFullFont)
            : PhysicalFont.Standard(font.StandardFontValue);
        return new ResolvedFont(physical);
    }

    /// <summary>Builds a /DA string for a widget: the font resource name, its size, and the non-stroking color operands.</summary>
    private static PdfString BuildDefaultAppearance(FormFieldEmitContext ctx, RenderedAppearance appearance,
        AppearanceColor textColor)
    {
        // The font name comes from the rendered appearance when it has one; otherwise the
        // context's resource name is used. This keeps /DA in line with the font the appearance
        // stream actually uses.
        var font = appearance.FontName ?? ctx.FontResourceName;
        // The size is formatted with the invariant culture, so the decimal separator stays a dot
        // on every locale.
        var size = appearance.FontSize.ToString(FormPdf.DefaultAppearanceNumber, CultureInfo.InvariantCulture);
        var da = $"{FormPdf.DefaultAppearanceFont}{font}{FormPdf.DefaultAppearanceSeparator}{size}{FormPdf.DefaultAppearanceColorOp}{FormatColorComponents(textColor)}";
        return new PdfString(PdfText.EncodeString(da));
    }

    /// <summary>
    /// Formats an appearance color's components as PDF non-stroking color operands; a color with a color
    /// space or without components yields the default text color operands.
    /// </summary>
    private static string FormatColorComponents(AppearanceColor color)
    {
        // A color with its own color space, or with no components, cannot be written as plain
        // gray, RGB or CMYK operands, so the default text color is used.
        if (color.Space is not null || color.Components is not { Count: > 0 } comps) return FormPdf.DefaultTextColorOperands;
        var values = string.Join(' ', comps.Select(v => v.ToPdfNumber()));
        // The component count picks the operator: 1 is gray, 3 is RGB and 4 is CMYK. Two
        // components, or five or more, fall back to the default operands.
        return comps.Count switch
        {
            3 => values + FormPdf.RgbNonStrokingOperator,
            4 => values + FormPdf.CmykNonStrokingOperator,
            1 => values + FormPdf.GrayNonStrokingOperator,
            _ => FormPdf.DefaultTextColorOperands
        };
    }

    /// <summary>
    /// Returns the appearance stream, compressed with <c>/Filter /FlateDecode</c> when <paramref name="compressStreams"/> is set; otherwise the stream is returned unchanged.
    /// </summary>
    public static PdfStream MaybeCompressApStream(PdfStream apXObject, bool compressStreams) =>
        compressStreams ? FlateEncoder.CompressStream(apXObject.Dictionary, apXObject.RawData) : apXObject;

    /// <summary>Builds a four-element <c>[left, bottom, right, top]</c> array from a <see cref="PdfRectangle"/>.</summary>
    private static PdfArray BuildRectArray(PdfRectangle rect) => new()
    {
        new PdfReal(rect.Left), new PdfReal(rect.Bottom), new PdfReal(rect.Right), new PdfReal(rect.Top)
    };

    /// <summary>
    /// Groups the fonts used on the builder's pages in first-encounter order: standard fonts by their
    /// standard font value, embedded fonts by their embedded font key.
    /// </summary>
    private (
        List<KeyValuePair<StandardFont, List<PdfFont>>> standard,
        List<KeyValuePair<string, List<PdfFont>>> embedded)
        CollectFontGroups()
    {
        // The separate order lists keep first-encounter order across pages, because dictionary
        // enumeration order is not something to rely on. The dictionaries collect the fonts under
        // each key.
        var standardOrder = new List<StandardFont>();
        var standardFonts = new Dictionary<StandardFont, List<PdfFont>>();
        var embeddedOrder = new List<string>();
        var embeddedFonts = new Dictionary<string, List<PdfFont>>();
        // Pages are walked in builder order and only each canvas is used. A font that several
        // canvases report is added once per canvas, because the lists are not deduplicated.
        foreach (var (_, _, canvas, _, _, _) in _pages)
        {
            foreach (var font in canvas.UsedPdfFonts)
            {
                // Embedded fonts are grouped by their embedded font key and standard fonts by
                // their standard font value, so fonts sharing a key land in one group.
                if (font.IsEmbedded)
                {
                    var key = font.EmbeddedFontKey;
                    if (!embeddedFonts.TryGetValue(key, out var list))
                    {
                        list = [];
                        embeddedFonts[key] = list;
                        embeddedOrder.Add(key);
                    }
                    list.Add(font);
                }
                else
                {
                    var fontName = font.StandardFontValue;
                    if (!standardFonts.TryGetValue(fontName, out var list))
                    {
                        list = [];
                        standardFonts[fontName] = list;
                        standardOrder.Add(fontName);
                    }
                    list.Add(font);
                }
            }
        }
        // Each key is paired with its collected list in the recorded order. Example: fonts seen as
        // Helvetica, Courier, Helvetica give two groups, Helvetica with two fonts first and then
        // Courier.
        var standard = standardOrder.Select(f => new KeyValuePair<StandardFont, List<PdfFont>>(f, standardFonts[f])).ToList();
        var embedded = embeddedOrder.Select(name => new KeyValuePair<string, List<PdfFont>>(name, embeddedFonts[name])).ToList();
        return (standard, embedded);
    }

    /// <summary>
    /// Returns the output object for a shading resource: the first object built for each <see cref="PdfShading.ResourceKey"/> is shared by every name using it; the shading is built and registered as an indirect object at most once per distinct key.
    /// </summary>
    private static PdfObject GetOrAddShadingObject(PdfShading shading, Dictionary<string, PdfObject> map,
        Func<PdfObject, PdfReference> addIndirect)
    {
        // The map caches the reference that addIndirect returns. Because BuildObject also receives
        // addIndirect, it can register nested objects, such as functions, as indirect objects too.
        if (!map.TryGetValue(shading.ResourceKey, out var obj))
        {
            obj = addIndirect(shading.BuildObject(addIndirect));
            map[shading.ResourceKey] = obj;
        }
        return obj;
    }

    /// <summary>
    /// Builds one page's /Resources dictionary from what the canvas recorded as used, writing each
    /// category only when the canvas used something in it. XObjects, tiling patterns, soft masks,
    /// embedded fonts and layers must already be built: they are looked up by name, and a missing
    /// name throws from the dictionary indexer. The color space, shading and shading-pattern
    /// lookups are mutable and are meant to be passed to every page, so each distinct resource key
    /// is built and registered only once for the document.
    /// </summary>
    private static PdfDictionary BuildResourceDict(PageCanvas canvas,
        IReadOnlyDictionary<string, PdfReference> imageXObjects,
        IReadOnlyDictionary<string, PdfReference> placedPageXObjects,
        IReadOnlyDictionary<string, PdfReference> erweiterungsXObjects,
        IReadOnlyDictionary<string, PdfReference> referenceXObjects,
        IReadOnlyDictionary<string, PdfReference> patternNames,
        IReadOnlyDictionary<string, PdfObject> softMaskResources,
        IReadOnlyDictionary<string, PdfReference> embeddedFontReferences,
        IReadOnlyDictionary<PdfFont, string> uniqueFontNames,
        IReadOnlyDictionary<PdfLayer, PdfReference> ocgLookup,
        Dictionary<string, PdfObject> colorSpaceLookup,
        Dictionary<string, PdfObject> shadingLookup,
        Dictionary<string, PdfObject> shadingPatternLookup,
        Func<PdfObject, PdfReference> addIndirect)
    {
        var resources = new PdfDictionary();

        if (canvas.UsedFonts.Count > 0 || canvas.UsedPdfFonts.Count > 0
            || canvas.UsedSymbolicFonts.Count > 0 || canvas.UsedType3Fonts.Count > 0)
        {
            // Entries are filled in a fixed order: standard, Type 3, symbolic, then PdfFont. If
            // two sources use the same resource name, the later loop overwrites the earlier entry.
            var fontDict = new PdfDictionary();
            foreach (var (name, fontName) in canvas.UsedFonts)
                fontDict[name] = Standard14FontPdf.BuildFontDict(fontName);
            foreach (var (name, type3) in canvas.UsedType3Fonts)
                fontDict[name] = type3.BuildFontDict(addIndirect);
            foreach (var (name, symbolic) in canvas.UsedSymbolicFonts)
                fontDict[name] = SymbolicFonts.BuildFontDict(symbolic);
            foreach (var font in canvas.UsedPdfFonts)
            {
                // PdfFonts are keyed by their unique name. Embedded fonts point to their prebuilt
                // indirect font reference, while standard fonts get an inline standard font
                // dictionary.
                var uniqueName = uniqueFontNames[font];
                fontDict[uniqueName] = font.IsEmbedded
                    ? embeddedFontReferences[uniqueName]
                    : Standard14FontPdf.BuildFontDict(font.StandardFontValue);
            }
            resources[PdfResourceNames.Font] = fontDict;
        }

        if (canvas.UsedImageNames.Count > 0 || canvas.UsedPlacedPageNames.Count > 0
            || canvas.UsedErweiterungsXObjects.Count > 0 || canvas.UsedReferenceNames.Count > 0)
        {
            // All four kinds of XObject share one /XObject dictionary and are looked up by
            // resource name in their prebuilt reference maps.
            var xObjectDict = new PdfDictionary();
            foreach (var name in canvas.UsedImageNames)
                xObjectDict[name] = imageXObjects[name];
            foreach (var name in canvas.UsedPlacedPageNames)
                xObjectDict[name] = placedPageXObjects[name];
            foreach (var name in canvas.UsedErweiterungsXObjects)
                xObjectDict[name] = erweiterungsXObjects[name];
            foreach (var name in canvas.UsedReferenceNames)
                xObjectDict[name] = referenceXObjects[name];
            resources[PdfResourceNames.Xobject] = xObjectDict;
        }

        if (canvas.UsedColorSpaces.Count > 0)
        {
            var csDict = new PdfDictionary();
            foreach (var (name, cs) in canvas.UsedColorSpaces)
            {
                // The cache is keyed by the color space's resource key, not by the page-local
                // name. Two pages that name the same space differently therefore still share one
                // indirect object.
                if (!colorSpaceLookup.TryGetValue(cs.ResourceKey, out var obj))
                {
                    obj = addIndirect(cs.BuildObject(addIndirect));
                    colorSpaceLookup[cs.ResourceKey] = obj;
                }
                csDict[name] = obj;
            }
            resources[PdfResourceNames.ColorSpace] = csDict;
        }

        if (canvas.UsedShadings.Count > 0)
        {
            var shDict = new PdfDictionary();
            foreach (var (name, shading) in canvas.UsedShadings)
                shDict[name] = GetOrAddShadingObject(shading, shadingLookup, addIndirect);
            resources[PdfResourceNames.Shading] = shDict;
        }

        if (canvas.UsedShadingPatterns.Count > 0 || canvas.UsedTilingPatternNames.Count > 0)
        {
            var pDict = new PdfDictionary();
            foreach (var (name, shading) in canvas.UsedShadingPatterns)
            {
                // A type 2 (shading) pattern wraps the shading. Its /Shading entry goes through
                // the shading cache, so a shading used both directly and as a pattern is built
                // only once.
                if (!shadingPatternLookup.TryGetValue(shading.ResourceKey, out var obj))
                {
                    obj = addIndirect(new PdfDictionary
                    {
                        [PdfResourceNames.Type] = new PdfName(PdfResourceNames.Pattern),
                        [PdfResourceNames.PatternType] = new PdfInteger(2),
                        [PdfResourceNames.Shading] = GetOrAddShadingObject(shading, shadingLookup, addIndirect)
                    });
                    shadingPatternLookup[shading.ResourceKey] = obj;
                }
                pDict[name] = obj;
            }
            // Tiling patterns are prebuilt and only referenced here. They share the /Pattern
            // dictionary with shading patterns.
            foreach (var name in canvas.UsedTilingPatternNames)
                pDict[name] = patternNames[name];
            resources[PdfResourceNames.Pattern] = pDict;
        }

        if (canvas.UsedExtGStates.Count > 0)
        {
            var gsDict = new PdfDictionary();
            foreach (var (name, settings) in canvas.UsedExtGStates)
            {
                // Graphics-state dictionaries are built inline for each name and are not cached.
                // Only the settings that are present are written.
                var entry = new PdfDictionary { [PdfResourceNames.Type] = new PdfName(PdfResourceNames.ExtGState) };
                if (settings.Alpha is { } alpha)
                {
                    // One alpha value sets both the stroking and the non-stroking constant.
                    entry[PdfResourceNames.AlphaConstant] = new PdfReal(alpha);
                    entry[PdfResourceNames.NonStrokingAlphaConstant] = new PdfReal(alpha);
                }
                if (settings.FillOverprint is { } fillOp)
                    entry[PdfResourceNames.FillOverprint] = PdfBoolean.Of(fillOp);
                if (settings.StrokeOverprint is { } strokeOp)
                    entry[PdfResourceNames.StrokeOverprint] = PdfBoolean.Of(strokeOp);
                if (settings.OverprintMode is { } opm)
                    entry[PdfResourceNames.OverprintMode] = new PdfInteger(opm);
                if (settings.BlendMode is { } blend)
                    entry[PdfResourceNames.BlendMode] = new PdfName(blend);
                // The special none key writes the name /None and clears the soft mask. Any other
                // key must exist in softMaskResources.
                if (settings.SoftMask is { } smKey)
                    entry[PdfResourceNames.SoftMask] = smKey == PdfResourceNames.SoftMaskNone
                        ? new PdfName(PdfResourceNames.SoftMaskNone)
                        : softMaskResources[smKey];
                if (settings.BlackPointComp is { } bpc)
                    entry[PdfResourceNames.BlackPointComp] = new PdfName(bpc);
                gsDict[name] = entry;
            }
            resources[PdfResourceNames.ExtGState] = gsDict;
        }

        if (canvas.UsedLayers.Count > 0)
        {
            // Layers used by the page are mapped to their optional content group references in
            // /Properties, so marked-content operators in the content stream can name them.
            var properties = new PdfDictionary();
            foreach (var (name, layer) in canvas.UsedLayers)
                properties[name] = ocgLookup[layer];
            resources[PdfResourceNames.Properties] = properties;
        }

        return resources;
    }
}
