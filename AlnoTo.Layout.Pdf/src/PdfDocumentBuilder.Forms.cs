/*
 * Builds the PDF widget annotation and field dictionaries for text fields, check boxes, push
 * buttons, radio groups and combo boxes on the page that appUnder refers to. A
 * FormFieldEmitContext supplies the object store, fonts, color spaces and appearance deferral.
 * Each builder turns its options into a field-flags integer and renders normal appearance streams
 * that it passes to context.DeferAppearance. It then fills the common widget keys, and the shared
 * helpers add border style, tooltip, actions and MK colors. Radio groups reserve their parent
 * object before the kids are built, and push-button icons embed image objects straight into the
 * store.
 */
using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

partial class PdfDocumentBuilder
{
    /// <summary>
    /// Builds a single-widget text field from flag bits, one rendered appearance for the current
    /// value, and V/DV only when a value was given. The box size comes from the rectangle: Left 10,
    /// Right 110, Bottom 700 and Top 720 give a 100 by 20 appearance.
    /// </summary>
    private static PdfDictionary MakeTextFieldDictionary(FormFieldEmitContext context, PendingTextField entry, PdfReference appUnder)
    {
        _ = context.Store;
        var options = entry.Options;
        var rect = entry.Rect;
        var width = rect.Right - rect.Left;
        var height = rect.Top - rect.Bottom;
        // Field flags (Ff): each option ORs in its bit at the PDF bit position minus one. The key
        // is left out below when no bit is set.
        var ff = 0;

        if (options.ReadOnly)
        {
            ff |= 1;     // ReadOnly
        }

        if (options.Required)
        {
            ff |= 1 << 1; // Required
        }

        if (options.Multiline)
        {
            ff |= 1 << 12; // Multiline
        }

        if (options.Password)
        {
            ff |= 1 << 13; // Password
        }

        if (options.Comb)
        {
            ff |= 1 << 24; // Comb
        }

        // Quadding (Q) follows the PDF values 0 left, 1 centered and 2 right. Left and any other
        // alignment map to 0, and 0 is not written because it is the default.
        var alignment = options.Alignment switch
        {
            TextAlignment.Center => 1,
            TextAlignment.Right => 2,
            _ => 0,
        };

        // A null value renders as an empty box. The null check for V/DV happens later, so an
        // explicit empty string still writes V and DV.
        var value = options.Value ?? string.Empty;
        // A MaxLen of zero or below means no limit: the renderer gets null and no MaxLen key is
        // written.
        var maxLen = options.MaxLen > 0 ? (int?)options.MaxLen : null;
        var resolved = MapFontRef(context, options.Font);
        var apNormal = TextAppearanceRenderer.Render(
            new TextAppearanceRequest(value, width, height, options.FontSize, options.TextColor, alignment, options.Multiline, options.Comb, maxLen, options.BackgroundColor, options.BorderColor, options.BorderWidth),
            resolved, context.Fonts, context.ColorSpaces, AppearanceTextGeometry.FormField);
        var apRef = context.DeferAppearance(apNormal, width, height);

        var dict = new PdfDictionary
        {
            [PdfName.Type] = new PdfName("Annot"),
            [PdfName.Subtype] = new PdfName("Widget"),
            [PdfName.FT] = new PdfName("Tx"),
            [PdfName.T] = new PdfString(PdfText.EncodeString(entry.Name)),
            [PdfName.Rect] = RectArray(rect),
            [PdfName.P] = appUnder,
            [PdfName.F] = new PdfInteger(4), // Print
            [PdfName.DA] = MakeDefaultAppearance(context, apNormal, options.TextColor),
            [PdfName.AP] = new PdfDictionary { [PdfName.N] = apRef },
        };
        if (ff != 0)
        {
            dict[PdfName.Ff] = new PdfInteger(ff);
        }

        // V and DV share one PdfString, so the current and default values start out identical.
        if (options.Value is not null)
        {
            var vVal = new PdfString(PdfText.EncodeString(options.Value));
            dict[PdfName.V] = vVal;
            dict[PdfName.DV] = vVal;
        }

        // The helpers run after the initializer so they add keys beside the base entries. For a
        // text field, AddWidgetColors writes MK only when a background or border color has
        // components and no Space.
        AddBorderStyle(dict, options.BorderColor, options.BorderWidth);
        AddTooltip(dict, options.Tooltip);
        AddFormFieldActions(dict, options.Actions, inheritedCoOnly: true);
        AddWidgetColors(dict, options.BackgroundColor, options.BorderColor);

        if (maxLen is int ml)
        {
            dict[PdfName.MaxLen] = new PdfInteger(ml);
        }

        if (alignment != 0)
        {
            dict[PdfName.Q] = new PdfInteger(alignment);
        }

        return dict;
    }

    /// <summary>
    /// Builds a two-state check box widget. Both the on and off appearances are rendered and
    /// deferred up front, and AS, V and DV all name the current state.
    /// </summary>
    private static PdfDictionary MakeCheckBoxDictionary(FormFieldEmitContext context, PendingCheckBoxField entry, PdfReference appUnder)
    {
        _ = context.Store;
        var options = entry.Options;
        var rect = entry.Rect;
        var width = rect.Right - rect.Left;
        var height = rect.Top - rect.Bottom;
        var ff = 0;

        if (options.ReadOnly)
        {
            ff |= 1; // ReadOnly
        }

        if (options.Required)
        {
            ff |= 1 << 1; // Required
        }

        // A null or empty OnValue falls back to "Yes". That name keys the on appearance, so a
        // checked box gets AS, V and DV of "Yes" and an unchecked one gets "Off".
        var onValue = string.IsNullOrEmpty(options.OnValue) ? "Yes" : options.OnValue;
        var state = options.Checked ? onValue : "Off";

        // The third argument is false here, while radio-group kids build the same request with
        // true.
        var appearanceRequest = new ButtonAppearanceRequest(width, height, false, options.BackgroundColor, options.BorderColor, options.BorderWidth);
        var apOn = context.DeferAppearance(ButtonAppearanceRenderer.RenderOn(appearanceRequest, context.ColorSpaces), width, height);
        var apOff = context.DeferAppearance(ButtonAppearanceRenderer.RenderOff(appearanceRequest, context.ColorSpaces), width, height);

        var dict = new PdfDictionary
        {
            [PdfName.Type] = new PdfName("Annot"),
            [PdfName.Subtype] = new PdfName("Widget"),
            [PdfName.FT] = new PdfName("Btn"),
            [PdfName.T] = new PdfString(PdfText.EncodeString(entry.Name)),
            [PdfName.Rect] = RectArray(rect),
            [PdfName.P] = appUnder,
            [PdfName.F] = new PdfInteger(4),
            [PdfName.AP] = new PdfDictionary
            {
                [PdfName.N] = new PdfDictionary
                {
                    [onValue] = apOn,
                    ["Off"] = apOff,
                },
            },
            [PdfName.AS] = new PdfName(state),
            [PdfName.V] = new PdfName(state),
            [PdfName.DV] = new PdfName(state),
        };
        if (ff != 0)
        {
            dict[PdfName.Ff] = new PdfInteger(ff);
        }

        AddBorderStyle(dict, options.BorderColor, options.BorderWidth);
        AddTooltip(dict, options.Tooltip);
        AddFormFieldActions(dict, options.Actions, inheritedCoOnly: true);
        AddWidgetColors(dict, options.BackgroundColor, options.BorderColor);

        return dict;
    }

    /// <summary>
    /// Builds a push-button widget whose Ff always carries the push-button bit. It gets either an
    /// icon appearance or a centered caption appearance, plus an A action from
    /// MakeNamedActionOrFormAction.
    /// </summary>
    private static PdfDictionary MakePushButtonDictionary(FormFieldEmitContext context, PendingPushButtonField entry, PdfReference appUnder)
    {
        _ = context.Store;
        var options = entry.Options;
        var rect = entry.Rect;
        var width = rect.Right - rect.Left;
        var height = rect.Top - rect.Bottom;
        // The caption is never null, so MakeWidgetColorsDictionary always creates MK with a CA
        // entry. That lets the icon branch index mk without a null check.
        var caption = options.Caption ?? string.Empty;
        var resolved = MapFontRef(context, options.Font);
        // PushButton — bit 17.
        var ff = 1 << 16;

        if (options.ReadOnly)
        {
            ff |= 1;
        }

        var mk = MakeWidgetColorsDictionary(options.BackgroundColor, options.BorderColor, caption);
        PdfReference apNormal;
        // With an icon, the deferred icon stream serves both as the normal appearance and as MK/I,
        // and TP 1 selects icon-only layout with no caption drawn.
        if (options.Icon is { } icon)
        {
            apNormal = DeferIcon(context, icon, width, height);
            mk[PdfName.I] = apNormal;
            mk[PdfName.TP] = new PdfInteger(1);
        }
        else
        {
            // Alignment 1 centers the caption, and multiline, comb and max length are all off.
            var normal = TextAppearanceRenderer.Render(
                new TextAppearanceRequest(caption, width, height, options.FontSize, options.TextColor, 1, false, false, null,
                    options.BackgroundColor, options.BorderColor, options.BorderWidth),
                resolved, context.Fonts, context.ColorSpaces, AppearanceTextGeometry.FormField);
            apNormal = context.DeferAppearance(normal, width, height);
        }

        var dict = new PdfDictionary
        {
            [PdfName.Type] = new PdfName("Annot"),
            [PdfName.Subtype] = new PdfName("Widget"),
            [PdfName.FT] = new PdfName("Btn"),
            [PdfName.T] = new PdfString(PdfText.EncodeString(entry.Name)),
            [PdfName.Rect] = RectArray(rect),
            [PdfName.P] = appUnder,
            [PdfName.F] = new PdfInteger(4),
            [PdfName.Ff] = new PdfInteger(ff),
            [PdfName.MK] = mk,
            [PdfName.AP] = new PdfDictionary { [PdfName.N] = apNormal },
            [PdfName.A] = MakeNamedActionOrFormAction(options.Action),
        };
        // DA is added only for caption buttons. It comes from a second render of the same caption
        // request, not from apNormal.
        if (options.Icon is null)
        {
            var captionAppearance = TextAppearanceRenderer.Render(
                new TextAppearanceRequest(caption, width, height, options.FontSize, options.TextColor, 1, false, false, null,
                    options.BackgroundColor, options.BorderColor, options.BorderWidth),
                resolved, context.Fonts, context.ColorSpaces, AppearanceTextGeometry.FormField);
            dict[PdfName.DA] = MakeDefaultAppearance(context, captionAppearance, options.TextColor);
        }

        AddBorderStyle(dict, options.BorderColor, options.BorderWidth);
        AddTooltip(dict, options.Tooltip);
        // Push buttons pass inheritedCoOnly false, while the other field builders here pass true.
        AddFormFieldActions(dict, options.Actions, inheritedCoOnly: false);

        return dict;
    }

    /// <summary>
    /// Embeds raster bytes as image objects and returns a stored form XObject that draws the image
    /// fitted and centered in the width-by-height box.
    /// </summary>
    private static PdfReference DeferIcon(FormFieldEmitContext context, ReadOnlyMemory<byte> imageBytes, double width, double height)
    {
        var store = context.Store;
        var image = RasterImage.Parse(imageBytes);
        // The embedded objects are numbered from the store's next free number and each is added
        // under its own id. SeedNextNumber then moves the counter to embedded.NextObjectNumber,
        // after those objects.
        var embedded = image.Embed(store.NextNumber);
        foreach (var (id, obj) in embedded.Objects)
        {
            store.AddWithId(id, obj);
        }

        store.SeedNextNumber(embedded.NextObjectNumber);

        // Eingepasst, nicht bis zum Rand gezogen.
        var drawWidth = width;
        var height2 = height;
        // Scaling by the smaller ratio keeps the aspect ratio. For a 100 by 50 box and a 200 by
        // 200 image, fit = min(0.5, 0.25) = 0.25, which gives a 50 by 50 drawing at ox 25 and oy
        // 0. If any dimension is zero or below, the image fills the whole box with zero offsets.
        if (image.Width > 0 && image.Height > 0 && width > 0 && height > 0)
        {
            var fit = Math.Min(width / image.Width, height / image.Height);
            drawWidth = image.Width * fit;
            height2 = image.Height * fit;
        }

        var ox = (width - drawWidth) / 2d;
        var oy = (height - height2) / 2d;

        var builder = new ContentStreamBuilder();
        builder.SaveState();
        // An image XObject paints into the unit square, so this matrix scales it to drawWidth by
        // height2 and shifts it by the centering offsets.
        builder.Transform(drawWidth, 0, 0, height2, ox, oy);
        builder.DrawXObject("QKIcon");
        builder.RestoreState();

        // The name QKIcon drawn in the content stream must match this key in the XObject
        // resources.
        var apStream = AppearanceStreamBuilder.BuildFormXObject(builder.ToBytes(), width, height, null,
            new Dictionary<string, PdfObject> { ["QKIcon"] = embedded.ImageReference }, null);
        // The stream is compressed only when context.CompressStreams asks for it, and the store
        // reference becomes the appearance.
        return store.Add(MaybeCompressApStream(apStream, context.CompressStreams));
    }

    /// <summary>
    /// Only a SubmitFormAction becomes SubmitForm. Any other action, including null, yields a
    /// ResetForm action with no field list, which resets every field.
    /// </summary>
    private static PdfDictionary MakeNamedActionOrFormAction(PushButtonAction action)
    {
        if (action is SubmitFormAction submit)
        {
            // F is a URL file specification that carries the submit address, and Flags 4 sets bit
            // 3 of the submit-form flags.
            return new PdfDictionary
            {
                [PdfName.Type] = new PdfName("Action"),
                [PdfName.S] = new PdfName("SubmitForm"),
                [PdfName.F] = new PdfDictionary
                {
                    [PdfName.FS] = new PdfName("URL"),
                    [PdfName.F] = new PdfString(PdfText.EncodeString(submit.Url)),
                },
                [PdfName.Flags] = new PdfInteger(4),
            };
        }

        return new PdfDictionary
        {
            [PdfName.Type] = new PdfName("Action"),
            [PdfName.S] = new PdfName("ResetForm"),
        };
    }

    /// <summary>
    /// Writes one PdfReal per component in the same order, so an empty list gives an empty array.
    /// </summary>
    private static PdfArray RealArray(IReadOnlyList<double> values)
    {
        var array = new PdfArray();
        foreach (var value in values)
        {
            array.Add(new PdfReal(value));
        }

        return array;
    }

    /// <summary>
    /// Returns null when there is nothing to store, so callers can skip MK. A non-null caption,
    /// even an empty one, adds CA. BG and BC are written only for colors with no Space and at least
    /// one component.
    /// </summary>
    private static PdfDictionary MakeWidgetColorsDictionary(AppearanceColor background, AppearanceColor border, string caption = null)
    {
        PdfDictionary mk = null;
        if (caption is not null)
        {
            Ensure()[PdfName.CA] = new PdfString(PdfText.EncodeString(caption));
        }

        if (background.Space is null && background.Components is { Count: > 0 } backgroundComponents)
        {
            Ensure()[PdfName.BG] = RealArray(backgroundComponents);
        }

        if (border.Space is null && border.Components is { Count: > 0 } borderComponents)
        {
            Ensure()[PdfName.BC] = RealArray(borderComponents);
        }

        return mk;

        // The dictionary is created on the first write, so mk stays null if no branch writes to
        // it.
        PdfDictionary Ensure() => mk ??= new PdfDictionary();
    }

    private static void AddWidgetColors(PdfDictionary dict, AppearanceColor background, AppearanceColor border)
    {
        var mk = MakeWidgetColorsDictionary(background, border, null);
        if (mk is not null)
        {
            dict[PdfName.MK] = mk;
        }
    }

    /// <summary>
    /// Builds a radio group as one parent field with a widget kid per option, and returns the
    /// parent's reference instead of a dictionary. Each kid reference is added both to the group's
    /// Kids and to the caller's kids list.
    /// </summary>
    private static PdfReference MakeRadioGroupDictionary(FormFieldEmitContext context,
        PendingRadioGroupField entry, PdfReference appUnder, List<PdfObject> kids)
    {
        _ = context.Store;
        var options = entry.GroupOptions;
        var ff = 1 << 15; // Radio

        if (options.NoToggleToOff)
        {
            ff |= 1 << 14; // NoToggleToOff
        }

        if (options.ReadOnly)
        {
            ff |= 1;
        }

        if (options.Required)
        {
            ff |= 1 << 1;
        }

        // The selection falls back to "Off" when SelectedValue is null or equals no ExportValue,
        // so V names either a kid's state or Off.
        var selected = options.SelectedValue is not null && entry.Options.Any(o => o.ExportValue == options.SelectedValue)
            ? options.SelectedValue : "Off";

        // Die Reservierung ist die Rueckverweisung vom Widget auf das Feld.
        var radio = context.Store.Reserve();
        var kidRefs = new List<PdfObject>();
        foreach (var item in entry.Options)
        {
            // The rectangle is built from the item's origin and size: X 10, Y 20, Width 12 and
            // Height 12 give [10 20 22 32].
            var rect = new PdfRectangle(item.X, item.Y, item.X + item.Width, item.Y + item.Height);
            var request = new ButtonAppearanceRequest(item.Width, item.Height, true,
                options.BackgroundColor, options.BorderColor, options.BorderWidth);
            var apOn = context.DeferAppearance(ButtonAppearanceRenderer.RenderOn(request, context.ColorSpaces), item.Width, item.Height);
            var apOff = context.DeferAppearance(ButtonAppearanceRenderer.RenderOff(request, context.ColorSpaces), item.Width, item.Height);
            // A kid shows its on state only when its export value equals the selection under
            // ordinal comparison. If two options share an export value, both appear on.
            var state = string.Equals(item.ExportValue, selected, StringComparison.Ordinal) ? item.ExportValue : "Off";

            var kid = new PdfDictionary
            {
                [PdfName.Type] = new PdfName("Annot"),
                [PdfName.Subtype] = new PdfName("Widget"),
                [PdfName.Parent] = radio,
                [PdfName.Rect] = RectArray(rect),
                [PdfName.P] = appUnder,
                [PdfName.F] = new PdfInteger(4),
                [PdfName.AP] = new PdfDictionary
                {
                    [PdfName.N] = new PdfDictionary { [item.ExportValue] = apOn, ["Off"] = apOff },
                },
                [PdfName.AS] = new PdfName(state),
            };
            AddBorderStyle(kid, options.BorderColor, options.BorderWidth);
            AddWidgetColors(kid, options.BackgroundColor, options.BorderColor);
            // Kids are stored at once. Their Parent entry points at the reserved number, which is
            // filled with the field dictionary below.
            var kidRef = context.Store.Add(kid);
            kidRefs.Add(kidRef);
            kids.Add(kidRef);
        }

        // The parent holds only field data (type, name, flags, value, kids); Type, Rect, P and
        // appearances live on the kids.
        var dict = new PdfDictionary
        {
            [PdfName.FT] = new PdfName("Btn"),
            [PdfName.T] = new PdfString(PdfText.EncodeString(entry.Name)),
            [PdfName.Ff] = new PdfInteger(ff),
            [PdfName.Kids] = new PdfArray(kidRefs),
            [PdfName.V] = new PdfName(selected),
            [PdfName.DV] = new PdfName(selected),
        };
        AddTooltip(dict, options.Tooltip);
        AddFormFieldActions(dict, options.Actions, inheritedCoOnly: true);

        // Die Widgets stehen bereits als Kinderobjekte fest, die zugehoerige
        // Feldbeschreibung kommt genau an ihre reservierte Stelle.
        context.Store.Set(radio, dict);

        return radio;
    }

    /// <summary>
    /// Encodes each option as a plain display string in the given order; no export/display pairs
    /// are written.
    /// </summary>
    private static PdfArray OptionItems(IReadOnlyList<string> options)
    {
        var array = new PdfArray();
        foreach (var option in options)
        {
            array.Add(new PdfString(PdfText.EncodeString(option)));
        }

        return array;
    }

    /// <summary>
    /// Builds a combo-box choice field with Opt from entry.Options and a single appearance showing
    /// the selected option.
    /// </summary>
    private static PdfDictionary MakeComboBoxDictionary(FormFieldEmitContext context, PendingComboBoxField entry, PdfReference appUnder)
    {
        _ = context.Store;
        var options = entry.ComboOptions;
        var rect = entry.Rect;
        var width = rect.Right - rect.Left;
        var height = rect.Top - rect.Bottom;
        var ff = 1 << 17; // ComboBox

        if (options.Editable)
        {
            ff |= 1 << 18; // Editable
        }

        if (options.Sort)
        {
            ff |= 1 << 19; // Sort
        }

        if (options.ReadOnly)
        {
            ff |= 1;
        }

        if (options.Required)
        {
            ff |= 1 << 1;
        }

        // SelectedValue counts only if it matches an option exactly under ordinal comparison.
        // Otherwise the appearance renders empty text and V/DV are omitted.
        var selected = options.SelectedValue is not null && entry.Options.Contains(options.SelectedValue, StringComparer.Ordinal)
            ? options.SelectedValue : null;
        var resolved = MapFontRef(context, options.Font);
        // This request fixes the font size at 0 and the alignment at 0, and no Q key is written
        // for combo boxes.
        var normal = TextAppearanceRenderer.Render(
            new TextAppearanceRequest(selected ?? string.Empty, width, height, 0, options.TextColor, 0, false, false, null,
                options.BackgroundColor, options.BorderColor, options.BorderWidth),
            resolved, context.Fonts, context.ColorSpaces, AppearanceTextGeometry.FormField);
        var apRef = context.DeferAppearance(normal, width, height);

        var dict = new PdfDictionary
        {
            [PdfName.Type] = new PdfName("Annot"),
            [PdfName.Subtype] = new PdfName("Widget"),
            [PdfName.FT] = new PdfName("Ch"),
            [PdfName.T] = new PdfString(PdfText.EncodeString(entry.Name)),
            [PdfName.Rect] = RectArray(rect),
            [PdfName.P] = appUnder,
            [PdfName.F] = new PdfInteger(4),
            [PdfName.Ff] = new PdfInteger(ff),
            [PdfName.DA] = MakeDefaultAppearance(context, normal, options.TextColor),
            [PdfName.Opt] = OptionItems(entry.Options),
            [PdfName.AP] = new PdfDictionary { [PdfName.N] = apRef },
        };
        AddBorderStyle(dict, options.BorderColor, options.BorderWidth);
        AddTooltip(dict, options.Tooltip);
        AddWidgetColors(dict, options.BackgroundColor, options.BorderColor);
        AddFormFieldActions(dict, options.Actions, inheritedCoOnly: true);
        if (selected is not null)
        {
            var value = new PdfString(PdfText.EncodeString(selected));
            dict[PdfName.V] = value;
            dict[PdfName.DV] = value;
        }

        return dict;
    }
}
