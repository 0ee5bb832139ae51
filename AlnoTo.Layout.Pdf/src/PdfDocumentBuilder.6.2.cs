/*
 * Builds the PDF dictionaries that a page and its form fields need when the document is written. A
 * list-box widget becomes a choice-field dictionary whose flags, selection, default appearance
 * string, border, tooltip and actions come from its options, while its rendered appearance is
 * handed to the emit context to be written later. A page's resource dictionary is assembled from
 * what its canvas recorded as used. Images, placed pages, embedded fonts, tiling patterns and
 * layers are looked up in precomputed reference maps. Color spaces, shadings and shading patterns
 * are built on first use and cached in caller-owned dictionaries keyed by resource key, so later
 * pages reuse one indirect object. Used font handles are also grouped across all pages in
 * first-seen order.
 */
namespace AlnoTo.Layout.Pdf;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Forms;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;

public sealed partial class PdfDocumentBuilder : ISprungziele
{
    private static PdfDictionary EmitListBoxField(FormFieldEmitContext context, PendingListBoxField field, PdfReference pageRef)
    {
        _ = context.Store;
        ListBoxOptions options = field.ListOptions;
        PdfRectangle outer = field.Rect;
        double width = outer.Right - outer.Left;
        double height = outer.Top - outer.Bottom;
        // Field flag bits accumulate here. If no option is set, ff stays 0 and the Ff entry is
        // left out entirely.
        int ff = 0;
        if (options.MultiSelect)
        {
            ff |= FfMultiSelect;
        }

        if (options.Sort)
        {
            ff |= FfSort;
        }

        if (options.ReadOnly)
        {
            ff |= FfReadOnly;
        }

        if (options.Required)
        {
            ff |= FfRequired;
        }

        // Selection is matched by ordinal, case-sensitive comparison and only against the field's
        // own options, so a selected value that is not an option is dropped. The result follows
        // option order, not the given order: with options [A, B, C] and selected [C, A, X], the
        // indices are [0, 2] and the values are [A, C].
        HashSet<string>? selectedSet = options.SelectedValues == null ? null : new HashSet<string>(options.SelectedValues, StringComparer.Ordinal);
        List<int> selectedIndices = new();
        List<string> selectedValues = new();
        if (selectedSet != null)
        {
            for (int optionIndex = 0; optionIndex < field.Options.Count; optionIndex++)
            {
                if (selectedSet.Contains(field.Options[optionIndex]))
                {
                    selectedIndices.Add(optionIndex);
                    selectedValues.Add(field.Options[optionIndex]);
                }
            }
        }

        ResolvedFont choiceFont = ResolveFieldFont(context, options.Font);
        // The appearance renderer receives only the first selected index, or -1 when nothing is
        // selected, so a multi-selection passes just its lowest index to the rendered appearance.
        RenderedAppearance appearance = ChoiceAppearanceRenderer.Render(new ChoiceAppearanceRequest(field.Options, selectedIndices.Count > 0 ? selectedIndices[0] : -1, width, height, 0d, options.TextColor, options.BackgroundColor, options.BorderColor, options.BorderWidth), choiceFont, context.Fonts, context.ColorSpaces);
        // The reference is returned now while the stream itself is written later; the AP /N entry
        // points at it.
        PdfReference apRef = context.DeferAppearance(appearance, width, height);

        // Field and widget are merged into one dictionary, so it carries both annotation keys
        // (Type, Subtype, Rect, P, F) and field keys (FT, T, Opt, DA). F 4 is the PDF annotation
        // Print flag.
        PdfDictionary fieldDict = new()
        {
            ["Type"] = new PdfName("Annot"),
            ["Subtype"] = new PdfName("Widget"),
            ["FT"] = new PdfName("Ch"),
            ["T"] = new PdfString(PdfText.EncodeString(field.Name)),
            ["Rect"] = BuildRectArray(outer),
            ["P"] = pageRef,
            ["F"] = new PdfInteger(4),
            ["DA"] = BuildFieldDefaultAppearance(context, appearance, options.TextColor),
            ["Opt"] = BuildOptArray(field.Options),
            ["AP"] = new PdfDictionary { ["N"] = apRef },
        };
        if (ff != 0)
        {
            fieldDict["Ff"] = new PdfInteger(ff);
        }

        ApplyBorderStyle(fieldDict, options.BorderColor, options.BorderWidth);
        ApplyTooltip(fieldDict, options.Tooltip);
        ApplyAppearanceCharacteristics(fieldDict, options.BackgroundColor, options.BorderColor);
        ApplyActions(fieldDict, options.Actions);
        // A single selection is stored as a string and several as an array of strings. With none,
        // V and DV are absent. The same object serves as both the value and the default value.
        if (selectedValues.Count == 1)
        {
            PdfString value = new(PdfText.EncodeString(selectedValues[0]));
            fieldDict["V"] = value;
            fieldDict["DV"] = value;
        }
        else if (selectedValues.Count > 1)
        {
            PdfArray state = new(selectedValues.Select(value => (PdfObject)new PdfString(PdfText.EncodeString(value))));
            fieldDict["V"] = state;
            fieldDict["DV"] = state;
        }

        if (selectedIndices.Count > 0)
        {
            fieldDict["I"] = new PdfArray(selectedIndices.Select(index => (PdfObject)new PdfInteger(index)));
        }

        return fieldDict;
    }

    /// <summary>
    /// Null or empty tooltips leave the dictionary untouched; otherwise the text is stored as TU.
    /// </summary>
    private static void ApplyTooltip(PdfDictionary fieldDict, string? tooltip)
    {
        if (!string.IsNullOrEmpty(tooltip))
        {
            fieldDict["TU"] = new PdfString(PdfText.EncodeString(tooltip!));
        }
    }

    /// <summary>
    /// Only JavaScript actions are emitted, and entries with a null or empty script are skipped.
    /// The trigger "A" goes to the field's primary A entry, or is dropped when allowPrimaryAction
    /// is false. Every other trigger string becomes a key in the AA dictionary, so a later action
    /// with the same trigger overwrites an earlier one.
    /// </summary>
    private static void ApplyActions(PdfDictionary fieldDict, IReadOnlyList<FieldActionScript> actions, bool allowPrimaryAction = true)
    {
        if (actions.Count == 0)
        {
            return;
        }

        PdfDictionary? additionalActions = null;
        foreach (FieldActionScript action in actions)
        {
            if (string.IsNullOrEmpty(action.JavaScript))
            {
                continue;
            }

            PdfDictionary actionDictionary = new()
            {
                ["S"] = new PdfName("JavaScript"),
                ["JS"] = new PdfString(PdfText.EncodeString(action.JavaScript!)),
            };
            if (action.Trigger == "A")
            {
                if (allowPrimaryAction)
                {
                    fieldDict["A"] = actionDictionary;
                }

                continue;
            }

            // AA is created lazily, so a field whose actions are all primary or empty gets no AA
            // entry.
            additionalActions ??= new PdfDictionary();
            additionalActions[action.Trigger] = actionDictionary;
        }

        if (additionalActions is { Count: > 0 })
        {
            fieldDict["AA"] = additionalActions;
        }
    }

    /// <summary>
    /// No BS entry is written when the border color is empty or the width is zero, negative, NaN or
    /// infinite. Otherwise the border is written as solid (S /S) with the given width.
    /// </summary>
    private static void ApplyBorderStyle(PdfDictionary fieldDict, AppearanceColor borderColor, double borderWidth)
    {
        if (borderColor.IsEmpty || borderWidth <= 0d || !double.IsFinite(borderWidth))
        {
            return;
        }

        fieldDict["BS"] = new PdfDictionary
        {
            ["Type"] = new PdfName("Border"),
            ["W"] = new PdfReal(borderWidth),
            ["S"] = new PdfName("S"),
        };
    }

    /// <summary>
    /// A null per-field font means the context's shared font is used. Otherwise a resolved font is
    /// built from the handle: from its embedded program bytes when it is embedded, or from its
    /// standard font value when it is not.
    /// </summary>
    private static ResolvedFont ResolveFieldFont(FormFieldEmitContext context, PdfFont? perField)
    {
        if (perField == null)
        {
            return context.Font;
        }

        PdfFont font = perField;
        // There are no fallback fonts here, so a glyph the font lacks is substituted or throws, as
        // FallbackMode.Substitute dictates.
        return new ResolvedFont(
            font.IsEmbedded ? PhysicalFont.Embedded(font.Program!.Bytes, font.EmbedFullFont) : PhysicalFont.Standard(font.StandardFontValue),
            fallbacks: null,
            mode: FallbackMode.Substitute);
    }

    /// <summary>
    /// Builds the default appearance string (/DA) for a widget, from the rendered appearance's font name and size and the given text color. A rendered appearance without a font name falls back to the context's font resource name.
    /// </summary>
    private static PdfString BuildFieldDefaultAppearance(FormFieldEmitContext context, RenderedAppearance rendered, AppearanceColor textColor)
    {
        // The size is formatted with the invariant culture, so the decimal separator is always a
        // period, and with up to three decimals. For example, a font name F1, size 12.34567 and a
        // gray color give "/F1 12.346 Tf 0.5 g", and a size of 10 prints as "10".
        string fontName = rendered.FontName ?? context.FontResourceName;
        string size = rendered.FontSize.ToString("0.###", CultureInfo.InvariantCulture);
        string colorOperator = BuildDefaultAppearanceColor(textColor);
        return new PdfString(PdfText.EncodeString($"/{fontName} {size} Tf {colorOperator}"));
    }

    /// <summary>
    /// Builds a nonstroking color operator ("rg", "k", or "g") from a form-field color setting, clamping each component to [0, 1]. A device RGB color (three components) maps to "rg", CMYK (four) to "k", and gray (one) to "g"; an empty or unrecognized color falls back to "0 g" (black), PDF's default nonstroking gray.
    /// </summary>
    private static string BuildDefaultAppearanceColor(AppearanceColor color)
    {
        // A color that carries its own Space also yields "0 g", even when it has components.
        if (color.Space is not null || color.Components is not { Count: > 0 } components)
        {
            return "0 g";
        }

        // Each component is clamped, and non-finite values become 0. For example, [1.2, 0.5, NaN]
        // yields "1 0.5 0 rg", while a two-component color reaches the default arm and yields "0
        // g".
        string values = string.Join(' ', components.Select(component =>
            (double.IsFinite(component) ? Math.Clamp(component, 0d, 1d) : 0d).ToString("0.###", CultureInfo.InvariantCulture)));
        return components.Count switch
        {
            3 => values + " rg",
            4 => values + " k",
            1 => values + " g",
            _ => "0 g",
        };
    }

    /// <summary>
    /// When compression is off, the same stream instance is returned. Otherwise a new
    /// Flate-compressed stream is built from the original dictionary and raw data.
    /// </summary>
    public static PdfStream MaybeCompressApStream(PdfStream apXObject, bool compressStreams)
    {
        if (!compressStreams)
        {
            return apXObject;
        }

        return FlateEncoder.CompressStream(apXObject.Dictionary, apXObject.RawData);
    }

    /// <summary>
    /// The order is left, bottom, right, top, the lower-left then upper-right corner layout that
    /// PDF expects for Rect.
    /// </summary>
    private static PdfArray BuildRectArray(PdfRectangle rect) => new()
    {
        new PdfReal(rect.Left),
        new PdfReal(rect.Bottom),
        new PdfReal(rect.Right),
        new PdfReal(rect.Top),
    };

    /// <summary>
    /// Groups every font handle used on any page: embedded handles by EmbeddedFontKey and standard
    /// ones by StandardFontValue. Separate order lists keep groups in first-seen order, because
    /// Dictionary enumeration order is not guaranteed. A handle used on several pages is added once
    /// per page, so a group can hold the same handle more than once.
    /// </summary>
    private (List<KeyValuePair<StandardFont, List<PdfFont>>> standard, List<KeyValuePair<string, List<PdfFont>>> embedded) GroupUsedFontHandles()
    {
        List<StandardFont> standardOrder = new();
        Dictionary<StandardFont, List<PdfFont>> standardGroups = new();
        List<string> embeddedOrder = new();
        Dictionary<string, List<PdfFont>> embeddedGroups = new();
        // Only the canvas element of each page tuple matters here; the other elements are
        // discarded.
        foreach ((PageSize _, bool _, PageCanvas canvas, int _, PageBleed _, PageBleed _) in _pages)
        {
            foreach (PdfFont handle in canvas.UsedPdfFonts)
            {
                if (handle.IsEmbedded)
                {
                    string key = handle.EmbeddedFontKey;
                    if (!embeddedGroups.TryGetValue(key, out List<PdfFont>? members))
                    {
                        members = new List<PdfFont>();
                        embeddedGroups[key] = members;
                        embeddedOrder.Add(key);
                    }

                    members.Add(handle);
                }
                else
                {
                    StandardFont key = handle.StandardFontValue;
                    if (!standardGroups.TryGetValue(key, out List<PdfFont>? members))
                    {
                        members = new List<PdfFont>();
                        standardGroups[key] = members;
                        standardOrder.Add(key);
                    }

                    members.Add(handle);
                }
            }
        }

        // Groups are rebuilt as key/list pairs in the order their keys were first met.
        List<KeyValuePair<StandardFont, List<PdfFont>>> standard = standardOrder.Select(key => new KeyValuePair<StandardFont, List<PdfFont>>(key, standardGroups[key])).ToList();
        List<KeyValuePair<string, List<PdfFont>>> embedded = embeddedOrder.Select(key => new KeyValuePair<string, List<PdfFont>>(key, embeddedGroups[key])).ToList();
        return (standard, embedded);
    }

    /// <summary>
    /// Returns the shared shading object for <paramref name="shading"/>, building and registering it on first use and reusing the same indirect object afterwards, so every page drawing this shading references one object rather than emitting one per page.
    /// </summary>
    private static PdfObject ResolveShadingObject(PdfShading shading, Dictionary<string, PdfObject> shadingObjects, Func<PdfObject, PdfReference> addIndirect)
    {
        // Shadings with equal ResourceKey share whichever object was built first. BuildObject
        // receives addIndirect so that nested objects can be made indirect too.
        if (!shadingObjects.TryGetValue(shading.ResourceKey, out PdfObject? reference))
        {
            reference = addIndirect(shading.BuildObject(addIndirect));
            shadingObjects[shading.ResourceKey] = reference;
        }

        return reference;
    }

    /// <summary>
    /// Each resource category is added only when the canvas used something from it, so an empty
    /// canvas gets an empty dictionary. Names are looked up with the indexer, so a used name
    /// missing from its precomputed map throws KeyNotFoundException. The cache dictionaries are
    /// shared with the caller and change across calls.
    /// </summary>
    private static PdfDictionary BuildResources(PageCanvas canvas, IReadOnlyDictionary<string, PdfReference> imageRefs, IReadOnlyDictionary<string, PdfReference> placedPageRefs, IReadOnlyDictionary<string, PdfReference> erweiterungsXObjects, IReadOnlyDictionary<string, PdfReference> referenceRefs, IReadOnlyDictionary<string, PdfReference> tilingRefs, IReadOnlyDictionary<string, PdfObject> softMaskDicts, IReadOnlyDictionary<string, PdfReference> embeddedFontRefs, IReadOnlyDictionary<PdfFont, string> resourceNameByFont, IReadOnlyDictionary<PdfLayer, PdfReference> layerOcgRefs, Dictionary<string, PdfObject> colorSpaceObjects, Dictionary<string, PdfObject> shadingObjects, Dictionary<string, PdfObject> patternObjects, Func<PdfObject, PdfReference> addIndirect)
    {
        PdfDictionary resources = new();

        // Standard 14, Type3 and symbolic fonts are built as dictionaries for each page. Only
        // embedded PdfFont handles point at shared indirect objects.
        if (canvas.UsedFonts.Count > 0 || canvas.UsedPdfFonts.Count > 0 || canvas.UsedSymbolicFonts.Count > 0 || canvas.UsedType3Fonts.Count > 0)
        {
            PdfDictionary fonts = new();
            foreach ((string resourceName, StandardFont font) in canvas.UsedFonts)
            {
                fonts[resourceName] = Standard14FontPdf.BuildFontDict(font);
            }

            foreach ((string resourceName, Type3Font font) in canvas.UsedType3Fonts)
            {
                fonts[resourceName] = font.BuildFontDict(addIndirect);
            }

            foreach ((string resourceName, SymbolicFont font) in canvas.UsedSymbolicFonts)
            {
                fonts[resourceName] = SymbolicFonts.BuildFontDict(font);
            }

            foreach (PdfFont handle in canvas.UsedPdfFonts)
            {
                // The resource name comes from the handle-to-name map, and that same name is the
                // key into embeddedFontRefs.
                string resourceName = resourceNameByFont[handle];
                fonts[resourceName] = handle.IsEmbedded ? embeddedFontRefs[resourceName] : Standard14FontPdf.BuildFontDict(handle.StandardFontValue);
            }

            resources["Font"] = fonts;
        }

        if (canvas.UsedImageNames.Count > 0 || canvas.UsedPlacedPageNames.Count > 0 || canvas.UsedErweiterungsXObjects.Count > 0 || canvas.UsedReferenceNames.Count > 0)
        {
            // All four XObject sources share one namespace, so if a name repeats, the later loop's
            // entry wins.
            PdfDictionary xObjects = new();
            foreach (string resourceName in canvas.UsedImageNames)
            {
                xObjects[resourceName] = imageRefs[resourceName];
            }

            foreach (string resourceName in canvas.UsedPlacedPageNames)
            {
                xObjects[resourceName] = placedPageRefs[resourceName];
            }

            foreach (string resourceName in canvas.UsedErweiterungsXObjects)
            {
                xObjects[resourceName] = erweiterungsXObjects[resourceName];
            }

            foreach (string resourceName in canvas.UsedReferenceNames)
            {
                xObjects[resourceName] = referenceRefs[resourceName];
            }

            resources["XObject"] = xObjects;
        }

        if (canvas.UsedColorSpaces.Count > 0)
        {
            PdfDictionary colorSpaces = new();
            foreach (KeyValuePair<string, PdfColorSpace> entry in canvas.UsedColorSpaces)
            {
                (string resourceName, PdfColorSpace colorSpace) = entry;
                // Color spaces use the same build-once cache as shadings: the first page to use a
                // ResourceKey creates the indirect object, and later pages reference it.
                if (!colorSpaceObjects.TryGetValue(colorSpace.ResourceKey, out PdfObject? reference))
                {
                    reference = addIndirect(colorSpace.BuildObject(addIndirect));
                    colorSpaceObjects[colorSpace.ResourceKey] = reference;
                }

                colorSpaces[resourceName] = reference;
            }

            resources["ColorSpace"] = colorSpaces;
        }

        if (canvas.UsedShadings.Count > 0)
        {
            PdfDictionary shadings = new();
            foreach (KeyValuePair<string, PdfShading> entry in canvas.UsedShadings)
            {
                (string resourceName, PdfShading shading) = entry;
                shadings[resourceName] = ResolveShadingObject(shading, shadingObjects, addIndirect);
            }

            resources["Shading"] = shadings;
        }

        if (canvas.UsedShadingPatterns.Count > 0 || canvas.UsedTilingPatternNames.Count > 0)
        {
            PdfDictionary patterns = new();
            foreach (KeyValuePair<string, PdfShading> entry in canvas.UsedShadingPatterns)
            {
                (string resourceName, PdfShading shading) = entry;
                // Shading patterns are cached separately, keyed by the shading's ResourceKey. A
                // shading used both directly and as a pattern still resolves to one shading object
                // through ResolveShadingObject. PatternType 2 is the PDF shading-pattern type.
                if (!patternObjects.TryGetValue(shading.ResourceKey, out PdfObject? patternRef))
                {
                    patternRef = addIndirect(new PdfDictionary
                    {
                        ["Type"] = new PdfName("Pattern"),
                        ["PatternType"] = new PdfInteger(2),
                        ["Shading"] = ResolveShadingObject(shading, shadingObjects, addIndirect),
                    });
                    patternObjects[shading.ResourceKey] = patternRef;
                }

                patterns[resourceName] = patternRef;
            }

            foreach (string resourceName in canvas.UsedTilingPatternNames)
            {
                // Tiling patterns were built earlier and are only referenced here by name.
                patterns[resourceName] = tilingRefs[resourceName];
            }

            resources["Pattern"] = patterns;
        }

        if (canvas.UsedExtGStates.Count > 0)
        {
            PdfDictionary extGStates = new();
            foreach ((string resourceName, ExtGStateSettings settings) in canvas.UsedExtGStates)
            {
                // ExtGState dictionaries are built directly for each page, without caching, and
                // contain only the settings that have values.
                PdfDictionary resource = new() { ["Type"] = new PdfName("ExtGState") };
                if (settings.Alpha is double alpha)
                {
                    // One alpha value drives both fill (ca) and stroke (CA) opacity.
                    resource["ca"] = new PdfReal(alpha);
                    resource["CA"] = new PdfReal(alpha);
                }

                if (settings.FillOverprint is bool fillOverprint)
                {
                    resource["op"] = PdfBoolean.Of(fillOverprint);
                }

                if (settings.StrokeOverprint is bool strokeOverprint)
                {
                    resource["OP"] = PdfBoolean.Of(strokeOverprint);
                }

                if (settings.OverprintMode is int overprintMode)
                {
                    resource["OPM"] = new PdfInteger(overprintMode);
                }

                if (settings.BlendMode is string blendMode)
                {
                    resource["BM"] = new PdfName(blendMode);
                }

                if (settings.SoftMask is string softMask)
                {
                    // The literal "None" becomes the PDF name /None. Any other value is a key into
                    // softMaskDicts.
                    resource["SMask"] = softMask == "None" ? new PdfName("None") : softMaskDicts[softMask];
                }

                if (settings.BlackPointComp is string blackPointComp)
                {
                    resource["UseBlackPtComp"] = new PdfName(blackPointComp);
                }

                extGStates[resourceName] = resource;
            }

            resources["ExtGState"] = extGStates;
        }

        if (canvas.UsedLayers.Count > 0)
        {
            PdfDictionary propertiesDictionary = new();
            foreach ((string resourceName, PdfLayer layer) in canvas.UsedLayers)
            {
                // Properties maps each layer resource name on the canvas to its optional content
                // group reference, which is needed for marked-content references to the layer.
                propertiesDictionary[resourceName] = layerOcgRefs[layer];
            }

            resources["Properties"] = propertiesDictionary;
        }

        return resources;
    }
}
