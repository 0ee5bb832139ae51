/*
 * Builds the PDF form-field dictionaries for text fields, check boxes, push buttons, radio groups
 * and combo boxes from pending field records. Each Emit method reads the field's options and
 * rectangle, folds the boolean options into an /Ff flags integer, has a renderer produce the
 * appearance, and gets a reference for it from context.DeferAppearance. It then builds a widget
 * dictionary and passes it through the shared helpers for border style, tooltip, actions and /MK.
 * Text, check box, push button and combo box fields return their dictionary to the caller without
 * storing it. The radio group instead stores its kid widgets and its parent in the object store
 * itself, and appends the kids to the caller's page annotation list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Layout.Pdf;

public sealed partial class PdfDocumentBuilder : ISprungziele
{

    /// <summary>
    /// Builds a single-widget text field (/FT /Tx) whose field and widget share one dictionary. The
    /// /AP stream comes from TextAppearanceRenderer, and /DA is built from that same rendered
    /// result, so the stored default appearance matches what is drawn.
    /// </summary>
    private static PdfDictionary EmitTextField(FormFieldEmitContext context, PendingTextField field, PdfReference pageRef)
    {
        _ = context.Store;
        var options = field.Options;
        var rect = field.Rect;
        // Width and height come from the rectangle edges; for Rect (10, 20, 110, 40) this gives
        // 100 by 20 for the appearance box.
        double width = rect.Right - rect.Left;
        double height = rect.Top - rect.Bottom;

        int flags = 0;
        if (options.ReadOnly)
        {
            flags |= FfReadOnly;
        }

        if (options.Required)
        {
            flags |= FfRequired;
        }

        if (options.Multiline)
        {
            flags |= FfMultiline;
        }

        if (options.Password)
        {
            flags |= FfPassword;
        }

        if (options.Comb)
        {
            flags |= FfComb;
        }

        // Maps alignment to PDF quadding: 0 left, 1 centered, 2 right. Any alignment other than
        // Center or Right falls back to 0.
        int widgetQuadding = options.Alignment switch
        {
            TextAlignment.Center => 1,
            TextAlignment.Right => 2,
            _ => 0,
        };
        // A null value is rendered as an empty box but, unlike an empty string, writes no /V or
        // /DV below.
        string value = options.Value ?? "";
        // Only a positive MaxLen is kept; 0 or a negative value yields null, so no /MaxLen key is
        // written and the renderer gets no length limit.
        int? maxLen = options.MaxLen > 0 ? options.MaxLen : null;

        ResolvedFont font = ResolveFieldFont(context, options.Font);
        RenderedAppearance rendered = TextAppearanceRenderer.Render(
            new TextAppearanceRequest(
                value,
                width,
                height,
                options.FontSize,
                options.TextColor,
                widgetQuadding,
                options.Multiline,
                options.Comb,
                maxLen,
                options.BackgroundColor,
                options.BorderColor,
                options.BorderWidth),
            font,
            context.Fonts,
            context.ColorSpaces,
            AppearanceTextGeometry.FormField);

        PdfReference apRef = context.DeferAppearance(rendered, width, height);
        var dict = new PdfDictionary
        {
            ["Type"] = new PdfName("Annot"),
            ["Subtype"] = new PdfName("Widget"),
            ["FT"] = new PdfName("Tx"),
            ["T"] = new PdfString(PdfText.EncodeString(field.Name)),
            ["Rect"] = BuildRectArray(rect),
            ["P"] = pageRef,
            ["F"] = new PdfInteger(4),
            ["DA"] = BuildFieldDefaultAppearance(context, rendered, options.TextColor),
            ["AP"] = new PdfDictionary { ["N"] = apRef },
        };

        // /Ff is omitted when no option set a flag, since 0 is the default.
        if (flags != 0)
        {
            dict["Ff"] = new PdfInteger(flags);
        }

        if (options.Value is not null)
        {
            var valueString = new PdfString(PdfText.EncodeString(options.Value));
            dict["V"] = valueString;
            dict["DV"] = valueString;
        }

        ApplyBorderStyle(dict, options.BorderColor, options.BorderWidth);
        ApplyTooltip(dict, options.Tooltip);
        ApplyActions(dict, options.Actions, allowPrimaryAction: true);
        ApplyAppearanceCharacteristics(dict, options.BackgroundColor, options.BorderColor);
        if (maxLen is int max)
        {
            dict["MaxLen"] = new PdfInteger(max);
        }

        // Left quadding is the default, so /Q is written only for centered or right text.
        if (widgetQuadding != 0)
        {
            dict["Q"] = new PdfInteger(widgetQuadding);
        }

        return dict;
    }

    /// <summary>
    /// Builds a single-widget check box (/FT /Btn with no radio or pushbutton flag), drawing both
    /// the on and the off appearance up front.
    /// </summary>
    private static PdfDictionary EmitCheckBoxField(FormFieldEmitContext context, PendingCheckBoxField field, PdfReference pageRef)
    {
        _ = context.Store;
        var options = field.Options;
        var rect = field.Rect;
        double width = rect.Right - rect.Left;
        double height = rect.Top - rect.Bottom;

        int flags = 0;
        if (options.ReadOnly)
        {
            flags |= FfReadOnly;
        }

        if (options.Required)
        {
            flags |= FfRequired;
        }

        // An empty or null OnValue falls back to "Yes". This name is both the key of the on
        // appearance and the state written to /AS, /V and /DV when checked.
        string onValue = string.IsNullOrEmpty(options.OnValue) ? "Yes" : options.OnValue;
        // Example: OnValue "Agree" and Checked true give /AS /V /DV all /Agree; Checked false
        // gives /Off for all three.
        string asName = options.Checked ? onValue : "Off";

        // The false argument, unlike the true passed for radio options, requests the check box
        // form of the button appearance.
        var request = new ButtonAppearanceRequest(width, height, false, options.BackgroundColor, options.BorderColor, options.BorderWidth);
        PdfReference onRef = context.DeferAppearance(
            ButtonAppearanceRenderer.RenderOn(request, context.ColorSpaces),
            width,
            height);
        PdfReference offRef = context.DeferAppearance(
            ButtonAppearanceRenderer.RenderOff(request, context.ColorSpaces),
            width,
            height);

        var dict = new PdfDictionary
        {
            ["Type"] = new PdfName("Annot"),
            ["Subtype"] = new PdfName("Widget"),
            ["FT"] = new PdfName("Btn"),
            ["T"] = new PdfString(PdfText.EncodeString(field.Name)),
            ["Rect"] = BuildRectArray(rect),
            ["P"] = pageRef,
            ["F"] = new PdfInteger(4),
            ["AP"] = new PdfDictionary
            {
                ["N"] = new PdfDictionary
                {
                    [onValue] = onRef,
                    ["Off"] = offRef,
                },
            },
            ["AS"] = new PdfName(asName),
            ["V"] = new PdfName(asName),
            ["DV"] = new PdfName(asName),
        };

        if (flags != 0)
        {
            dict["Ff"] = new PdfInteger(flags);
        }

        ApplyBorderStyle(dict, options.BorderColor, options.BorderWidth);
        ApplyTooltip(dict, options.Tooltip);
        ApplyActions(dict, options.Actions, allowPrimaryAction: true);
        ApplyAppearanceCharacteristics(dict, options.BackgroundColor, options.BorderColor);
        return dict;
    }

    /// <summary>
    /// Builds a push button widget whose visible face is either an embedded icon or a centered
    /// caption, with its click action in /A.
    /// </summary>
    private static PdfDictionary EmitPushButtonField(FormFieldEmitContext context, PendingPushButtonField field, PdfReference pageRef)
    {
        _ = context.Store;
        var options = field.Options;
        var rect = field.Rect;
        double width = rect.Right - rect.Left;
        double height = rect.Top - rect.Bottom;

        string caption = options.Caption ?? "";
        ResolvedFont font = ResolveFieldFont(context, options.Font);
        // FfPushButton is always set, so /Ff is always written for push buttons, unlike for text
        // fields.
        int flags = FfPushButton;
        if (options.ReadOnly)
        {
            flags |= FfReadOnly;
        }

        // The MK dictionary carries the caption and the background and border colors;
        // an icon is emitted as a form XObject drawing the image, otherwise the
        // caption is rendered as text and the widget gets an explicit DA.
        var mk = BuildAppearanceCharacteristics(options.BackgroundColor, options.BorderColor, caption);
        // Stays null on the icon path; it is non-null only when a caption was rendered, and that
        // alone decides whether /DA is added.
        RenderedAppearance? captionAppearance = null;
        PdfReference apRef;
        if (options.Icon is { } icon)
        {
            PdfReference formRef = EmitIconAppearance(context, icon, width, height);
            mk["I"] = formRef;
            // /TP 1 is the PDF caption position "icon only, no caption". The icon form doubles as
            // the normal appearance, so /MK /I and /AP /N point to the same object.
            mk["TP"] = new PdfInteger(1);
            apRef = formRef;
        }
        else
        {
            // Quadding 1 centers the caption; the three following arguments turn off multiline,
            // comb and a length limit.
            captionAppearance = TextAppearanceRenderer.Render(
                new TextAppearanceRequest(
                    caption,
                    width,
                    height,
                    options.FontSize,
                    options.TextColor,
                    1,
                    false,
                    false,
                    null,
                    options.BackgroundColor,
                    options.BorderColor,
                    options.BorderWidth),
                font,
                context.Fonts,
                context.ColorSpaces,
                AppearanceTextGeometry.FormField);
            apRef = context.DeferAppearance(captionAppearance, width, height);
        }

        var dict = new PdfDictionary
        {
            ["Type"] = new PdfName("Annot"),
            ["Subtype"] = new PdfName("Widget"),
            ["FT"] = new PdfName("Btn"),
            ["T"] = new PdfString(PdfText.EncodeString(field.Name)),
            ["Rect"] = BuildRectArray(rect),
            ["P"] = pageRef,
            ["F"] = new PdfInteger(4),
            ["Ff"] = new PdfInteger(flags),
            ["MK"] = mk,
            ["AP"] = new PdfDictionary { ["N"] = apRef },
            ["A"] = BuildButtonAction(options.Action),
        };
        if (captionAppearance is not null)
        {
            dict["DA"] = BuildFieldDefaultAppearance(context, captionAppearance, options.TextColor);
        }

        ApplyBorderStyle(dict, options.BorderColor, options.BorderWidth);
        ApplyTooltip(dict, options.Tooltip);
        // Push buttons keep their own /A action; an "A" script does not replace it.
        ApplyActions(dict, options.Actions, allowPrimaryAction: false);
        return dict;
    }

    /// <summary>
    /// Emits the pushbutton icon as a form XObject that draws the image scaled
    /// to fit the field and centered in it.
    /// </summary>
    private static PdfReference EmitIconAppearance(FormFieldEmitContext context, ReadOnlyMemory<byte> imageBytes, double width, double height)
    {
        // Unlike the other emitters, this writes straight into the object store instead of
        // deferring, because the image objects must exist before the form references them.
        PdfObjectStore store = context.Store;
        IRasterImage image = RasterImage.Parse(imageBytes);
        // Embed the image starting at the store's next free object number and
        // register its objects under their ids.
        EmbeddedImage embedded = image.Embed(store.NextNumber);
        foreach (var (id, value) in embedded.Objects)
        {
            store.AddWithId(id, value);
        }

        // Moves the store's counter past the numbers the image used, so later Add or Reserve calls
        // do not reuse them.
        store.SeedNextNumber(embedded.NextObjectNumber);

        // Scale the image to fit the field and center it.
        double ownWidth = width;
        double ownHeight = height;
        // Fits the image inside the field while keeping its aspect ratio; if any dimension is
        // zero, the image is stretched to the full field instead.
        if (image.Width > 0 && image.Height > 0 && width > 0 && height > 0)
        {
            // Example: a 50 by 50 image in a 100 by 40 field gives scale min(2, 0.8) = 0.8, so the
            // image is drawn 40 by 40.
            double scale = Math.Min(width / image.Width, height / image.Height);
            ownWidth = image.Width * scale;
            ownHeight = image.Height * scale;
        }

        // Centers the scaled image; continuing the example, x = (100 - 40) / 2 = 30 and y = 0.
        double x = (width - ownWidth) / 2d;
        double y = (height - ownHeight) / 2d;
        var builder = new ContentStreamBuilder();
        builder.SaveState();
        // An image XObject is painted in the unit square, so this matrix scales it to ownWidth by
        // ownHeight and moves it to (x, y).
        builder.Transform(ownWidth, 0, 0, ownHeight, x, y);
        builder.DrawXObject("KIcon");
        builder.RestoreState();

        // The resource name KIcon used in the content stream is bound here to the embedded image
        // reference; the two names must match.
        var form = AppearanceStreamBuilder.BuildFormXObject(
            builder.ToBytes(),
            width,
            height,
            fontResources: null,
            xObjectResources: new Dictionary<string, PdfObject> { ["KIcon"] = embedded.ImageReference });
        // The form is added directly, compressed or not according to context.CompressStreams.
        return store.Add(MaybeCompressApStream(form, context.CompressStreams));
    }

    /// <summary>Maps a typed pushbutton action to its <c>/A</c> action dictionary.</summary>
    private static PdfDictionary BuildButtonAction(PushButtonAction action) => action switch
    {
        SubmitFormAction submit => new PdfDictionary
        {
            ["Type"] = new PdfName("Action"),
            ["S"] = new PdfName("SubmitForm"),
            ["F"] = new PdfDictionary
            {
                ["FS"] = new PdfName("URL"),
                ["F"] = new PdfString(PdfText.EncodeString(submit.Url)),
            },
            ["Flags"] = new PdfInteger(4),
        },
        // Any other action resets the form.
        _ => new PdfDictionary
        {
            ["Type"] = new PdfName("Action"),
            ["S"] = new PdfName("ResetForm"),
        },
    };

    /// <summary>
    /// Array of a color's device-space components, as used by <c>/BC</c> and <c>/BG</c>.
    /// </summary>
    private static PdfArray ColorArray(IReadOnlyList<double> components)
    {
        // Writes one real per component in order, so gray gives one entry, RGB three and CMYK
        // four; an empty list yields an empty array, which the callers here do not pass.
        var array = new PdfArray();
        foreach (double component in components)
        {
            array.Add(new PdfReal(component));
        }

        return array;
    }

    /// <summary>
    /// <c>/MK</c> appearance-characteristics dictionary: the caption (<c>/CA</c>)
    /// and the background (<c>/BG</c>) and border (<c>/BC</c>) device colors.
    /// Returns <see langword="null"/> when nothing is set; colors bound to a
    /// color space are omitted.
    /// </summary>
    private static PdfDictionary? BuildAppearanceCharacteristics(
        AppearanceColor background,
        AppearanceColor border,
        string? caption = null)
    {
        // The dictionary is created only when the first entry is needed, so a caller can tell from
        // a null result that there is nothing to write.
        PdfDictionary? mk = null;
        if (caption is not null)
        {
            (mk ??= new()) ["CA"] = new PdfString(PdfText.EncodeString(caption));
        }

        // Only device colors are written. A color with a Space set, or with null or empty
        // components, is skipped; for example, a gray background [0.9] with a space-bound border
        // gives /MK with /BG only.
        if (background.Space is null && background.Components is { Count: > 0 } backgroundComponents)
        {
            (mk ??= new()) ["BG"] = ColorArray(backgroundComponents);
        }

        if (border.Space is null && border.Components is { Count: > 0 } borderComponents)
        {
            (mk ??= new()) ["BC"] = ColorArray(borderComponents);
        }

        return mk;
    }

    /// <summary>
    /// Sets the widget's <c>/MK</c> dictionary to the background and border
    /// device colors. No-op when neither color is set.
    /// </summary>
    private static void ApplyAppearanceCharacteristics(
        PdfDictionary fieldDict,
        AppearanceColor background,
        AppearanceColor border)
    {
        // No caption is passed, so the /MK written here never has /CA. It replaces any /MK already
        // on the dictionary.
        if (BuildAppearanceCharacteristics(background, border) is { } colors)
        {
            fieldDict["MK"] = colors;
        }
    }

    /// <summary>
    /// Emits a radio group as one field dictionary (<c>/FT</c> <c>/Btn</c> +
    /// <c>/Ff</c> + <c>/T</c> + <c>/Kids</c> + <c>/V</c> + <c>/DV</c>) with widget Kid
    /// dictionaries on the page's <c>/Annots</c>. Each Kid carries a two-state
    /// <c>/AP</c> for its export value and the off state, and its <c>/AS</c>
    /// matches the group's <c>/V</c> when it is the selected option.
    /// </summary>
    private static PdfReference EmitRadioGroupField(FormFieldEmitContext context, PendingRadioGroupField field, PdfReference pageRef, List<PdfObject> pageAnnotRefs)
    {
        // Unlike the single-widget emitters, this stores objects itself and returns a reference to
        // the parent field instead of a dictionary.
        PdfObjectStore store = context.Store;
        var group = field.GroupOptions;
        int ff = FfRadio;
        if (group.NoToggleToOff)
        {
            ff |= FfNoToggleToOff;
        }

        if (group.ReadOnly)
        {
            ff |= FfReadOnly;
        }

        if (group.Required)
        {
            ff |= FfRequired;
        }

        // The selection counts only if it matches an export value exactly (ordinal,
        // case-sensitive). Otherwise the group is written as /Off; with options "A" and "B", a
        // SelectedValue of "b" gives /V /Off.
        string selected = group.SelectedValue is not null
            && field.Options.Any(o => string.Equals(o.ExportValue, group.SelectedValue, StringComparison.Ordinal))
            ? group.SelectedValue
            : "Off";

        // The parent is reserved first so the Kids can point to it.
        PdfReference parentRef = store.Reserve();
        var kidRefs = new List<PdfObject>();
        foreach (RadioOption option in field.Options)
        {
            // Option geometry is origin plus size. For X 100, Y 200, Width 12, Height 12, the Rect
            // is [100 200 112 212].
            var optionRect = new PdfRectangle(option.X, option.Y, option.X + option.Width, option.Y + option.Height);
            // The true argument requests the radio style of the button appearance, sized per
            // option rather than per group.
            var request = new ButtonAppearanceRequest(option.Width, option.Height, true, group.BackgroundColor, group.BorderColor, group.BorderWidth);
            PdfReference onRef = context.DeferAppearance(
                ButtonAppearanceRenderer.RenderOn(request, context.ColorSpaces),
                option.Width,
                option.Height);
            PdfReference offRef = context.DeferAppearance(
                ButtonAppearanceRenderer.RenderOff(request, context.ColorSpaces),
                option.Width,
                option.Height);
            // Each kid whose export value equals the selection shows its on state. If two options
            // share that export value, both show on.
            string kidAs = string.Equals(option.ExportValue, selected, StringComparison.Ordinal)
                ? option.ExportValue
                : "Off";
            var kid = new PdfDictionary
            {
                ["Type"] = new PdfName("Annot"),
                ["Subtype"] = new PdfName("Widget"),
                ["Parent"] = parentRef,
                ["Rect"] = BuildRectArray(optionRect),
                ["P"] = pageRef,
                ["F"] = new PdfInteger(4),
                ["AP"] = new PdfDictionary
                {
                    ["N"] = new PdfDictionary
                    {
                        [option.ExportValue] = onRef,
                        ["Off"] = offRef,
                    },
                },
                ["AS"] = new PdfName(kidAs),
            };
            ApplyBorderStyle(kid, group.BorderColor, group.BorderWidth);
            ApplyAppearanceCharacteristics(kid, group.BackgroundColor, group.BorderColor);
            PdfReference kidRef = store.Add(kid);
            kidRefs.Add(kidRef);
            // Only the kids go into the page's /Annots; the parent is a field without a widget and
            // is reached through the form's field tree.
            pageAnnotRefs.Add(kidRef);
        }

        var parent = new PdfDictionary
        {
            ["FT"] = new PdfName("Btn"),
            ["T"] = new PdfString(PdfText.EncodeString(field.Name)),
            ["Ff"] = new PdfInteger(ff),
            ["Kids"] = new PdfArray(kidRefs),
            ["V"] = new PdfName(selected),
            ["DV"] = new PdfName(selected),
        };
        ApplyTooltip(parent, group.Tooltip);
        ApplyActions(parent, group.Actions, allowPrimaryAction: true);
        // Fills the reserved number; until this call, the kids refer to an object without content.
        store.Set(parentRef, parent);
        return parentRef;
    }

    private static PdfArray BuildOptArray(IReadOnlyList<string> options)
    {
        // Keeps the caller's order, and /Opt lists the plain strings without export/display pairs.
        // With the Sort flag set, the order given here is the one the viewer shows.
        var array = new PdfArray();
        foreach (string option in options)
        {
            array.Add(new PdfString(PdfText.EncodeString(option)));
        }

        return array;
    }

    /// <summary>
    /// Builds a combo box (/FT /Ch with the combo flag) whose appearance shows the current
    /// selection, or nothing if there is none.
    /// </summary>
    private static PdfDictionary EmitComboBoxField(FormFieldEmitContext context, PendingComboBoxField field, PdfReference pageRef)
    {
        _ = context.Store;
        var options = field.ComboOptions;
        var rect = field.Rect;
        double width = rect.Right - rect.Left;
        double height = rect.Top - rect.Bottom;

        int flags = FfCombo;
        if (options.Editable)
        {
            flags |= FfComboEdit;
        }

        if (options.Sort)
        {
            flags |= FfSort;
        }

        if (options.ReadOnly)
        {
            flags |= FfReadOnly;
        }

        if (options.Required)
        {
            flags |= FfRequired;
        }

        // A SelectedValue that is not one of the options (ordinal comparison) is dropped, so the
        // box is rendered empty and no /V or /DV is written.
        string? value = options.SelectedValue is { } selectedValue && field.Options.Contains(selectedValue, StringComparer.Ordinal)
            ? selectedValue
            : null;

        ResolvedFont font = ResolveFieldFont(context, options.Font);
        // A font size of 0 is passed here instead of an option value, and quadding 0 draws the
        // text left-aligned. Multiline, comb and a length limit are off.
        RenderedAppearance rendered = TextAppearanceRenderer.Render(
            new TextAppearanceRequest(
                value ?? "",
                width,
                height,
                0,
                options.TextColor,
                0,
                false,
                false,
                null,
                options.BackgroundColor,
                options.BorderColor,
                options.BorderWidth),
            font,
            context.Fonts,
            context.ColorSpaces,
            AppearanceTextGeometry.FormField);

        PdfReference apRef = context.DeferAppearance(rendered, width, height);
        var dict = new PdfDictionary
        {
            ["Type"] = new PdfName("Annot"),
            ["Subtype"] = new PdfName("Widget"),
            ["FT"] = new PdfName("Ch"),
            ["T"] = new PdfString(PdfText.EncodeString(field.Name)),
            ["Rect"] = BuildRectArray(rect),
            ["P"] = pageRef,
            ["F"] = new PdfInteger(4),
            ["Ff"] = new PdfInteger(flags),
            ["DA"] = BuildFieldDefaultAppearance(context, rendered, options.TextColor),
            ["Opt"] = BuildOptArray(field.Options),
            ["AP"] = new PdfDictionary { ["N"] = apRef },
        };
        ApplyBorderStyle(dict, options.BorderColor, options.BorderWidth);
        ApplyTooltip(dict, options.Tooltip);
        ApplyAppearanceCharacteristics(dict, options.BackgroundColor, options.BorderColor);
        ApplyActions(dict, options.Actions, allowPrimaryAction: true);
        if (value is not null)
        {
            var valueString = new PdfString(PdfText.EncodeString(value));
            dict["V"] = valueString;
            dict["DV"] = valueString;
        }

        return dict;
    }
}
