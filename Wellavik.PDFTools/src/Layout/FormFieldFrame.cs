using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;

namespace Wellavik.PDFTools.Layout;

/// <summary>
/// Formularfeld als Layoutobjekt: legt AcroForm-Felder mit Widget-Annotationen an, mit
/// <see cref="StructureTag.Form"/>-Rolle im PDF/UA-Strukturbaum
/// (<see cref="LayoutObject.StructureRole"/>). Registriert wird ueber den
/// <see cref="FormFieldCollector"/>.
/// </summary>
public sealed class FormFieldFrame : LayoutObject
{
    /// <summary>
    /// Every factory and Clone pass through here, so the empty-name and dot rules hold for every
    /// field. The Form structure role is set for every kind.
    /// </summary>
    private FormFieldFrame(string name, FormFieldKind kind, double width, double height)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Feldname darf nicht leer sein.", nameof(name));
        }
        if (name.Contains('.'))
        {
            throw new ArgumentException(
                "Feldname darf keinen Punkt enthalten (Punkt trennt Feld-Hierarchie-Ebenen).",
                nameof(name));
        }
        Name = name;
        Kind = kind;
        FrameSize = new Size(width, height);
        StructureRole = StructureTag.Form;
    }

    public string Name { get; }
    public FormFieldKind Kind { get; }

    /// <summary>
    /// Die Werte einer Options-, Kombinations- oder Listenauswahl in Vorgabereihenfolge.
    /// </summary>
    public IReadOnlyList<string> Choices { get; private init; } = Array.Empty<string>();
    /// <summary>Die Seitenlänge der Optionswidgets einer Optionsgruppe (Punkt).</summary>
    public double OptionSize { get; set; } = 12;
    /// <summary>Der lichte Abstand zwischen zwei Optionswidgets (Punkt; Standard 6).</summary>
    public double OptionSpacing { get; set; } = 6;

    public TextFieldOptions? TextOptions { get; private init; }
    public CheckBoxOptions? CheckBoxOptions { get; private init; }
    public RadioGroupOptions? RadioOptions { get; private init; }
    public ComboBoxOptions? ComboOptions { get; private init; }
    public ListBoxOptions? ListOptions { get; private init; }
    public PushButtonOptions? ButtonOptions { get; private init; }

    /// <summary>
    /// Each factory falls back to a default options instance, so the options property matching the
    /// kind is never null.
    /// </summary>
    public static FormFieldFrame TextField(string name, double width, double height,
        TextFieldOptions? options = null) =>
        new(name, FormFieldKind.Text, width, height) { TextOptions = options ?? new() };

    /// <summary>
    /// Check boxes are square: size sets both width and height.
    /// </summary>
    public static FormFieldFrame CheckBox(string name, double size = 12,
        CheckBoxOptions? options = null) =>
        new(name, FormFieldKind.CheckBox, size, size) { CheckBoxOptions = options ?? new() };

    /// <summary>
    /// Optionsgruppe: EIN Sammelobjekt mit einem Optionswidget je Exportwert; die Rahmengroesse
    /// ergibt sich aus der Anzahl der Optionen.
    /// </summary>
    public static FormFieldFrame RadioGroup(string name, IReadOnlyList<string> exportValues,
        RadioGroupOptions? options = null)
    {
        // An option group needs at least one export value. The values are copied, so later changes
        // to the caller's list do not reach the field.
        ArgumentNullException.ThrowIfNull(exportValues);
        if (exportValues.Count == 0)
        {
            throw new ArgumentException("Eine Optionsgruppe braucht mindestens eine Option.",
                nameof(exportValues));
        }
        FormFieldFrame group = new(name, FormFieldKind.RadioGroup, 0d, 0d)
        {
            RadioOptions = options ?? new(),
            Choices = exportValues.ToArray()
        };
        // Size follows from the defaults OptionSize 12 and OptionSpacing 6: three options give a
        // frame 12 wide and 48 high.
        group.FrameSize = new Size(group.OptionSize, group.NeededRadioHeight());
        return group;
    }

    /// <summary>
    /// Kombinationsfeld mit den Auswahlwerten <paramref name="choices"/>.
    /// </summary>
    public static FormFieldFrame ComboBox(string name, double width, double height,
        IReadOnlyList<string> choices, ComboBoxOptions? options = null)
    {
        // Null is rejected; an empty choice list is accepted.
        ArgumentNullException.ThrowIfNull(choices);
        return new FormFieldFrame(name, FormFieldKind.ComboBox, width, height)
        {
            ComboOptions = options ?? new(),
            Choices = choices.ToArray()
        };
    }

    /// <summary>
    /// Listenfeld mit den Auswahlwerten <paramref name="choices"/>.
    /// </summary>
    public static FormFieldFrame ListBox(string name, double width, double height,
        IReadOnlyList<string> choices, ListBoxOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(choices);
        return new FormFieldFrame(name, FormFieldKind.ListBox, width, height)
        {
            ListOptions = options ?? new(),
            Choices = choices.ToArray()
        };
    }

    public static FormFieldFrame PushButton(string name, double width, double height,
        PushButtonOptions? options = null) =>
        new(name, FormFieldKind.PushButton, width, height) { ButtonOptions = options ?? new() };

    /// <summary>Setzt das Feld an <paramref name="x"/>/<paramref name="y"/>.</summary>
    public FormFieldFrame At(double x, double y) { X = x; Y = y; return this; }

    /// <summary>Hoehe der Optionsgruppe (Optionswidgets samt Abstaenden dazwischen).</summary>
    private double NeededRadioHeight()
    {
        if (Choices.Count == 0)
        {
            return 0;
        }
        // Worked example: 3 × 12 + 2 × 6 = 48.
        return (Choices.Count * OptionSize) + ((Choices.Count - 1) * OptionSpacing);
    }

    public override LayoutObject Clone()
    {
        // Reuses the current FrameSize, so a clone keeps the size computed for an option group.
        // Choices points to the same array.
        var clone = new FormFieldFrame(Name, Kind, FrameSize.Width, FrameSize.Height)
        {
            TextOptions = TextOptions,
            CheckBoxOptions = CheckBoxOptions,
            RadioOptions = RadioOptions,
            ComboOptions = ComboOptions,
            ListOptions = ListOptions,
            ButtonOptions = ButtonOptions,
            Choices = Choices,
            OptionSize = OptionSize,
            OptionSpacing = OptionSpacing
        };
        CopyBaseTo(clone);
        return clone;
    }

    /// <summary>
    /// Never splits or moves on; the field always takes its full frame size, whatever space is
    /// available.
    /// </summary>
    public override LayoutResult Layout(Size available) =>
        new(FrameSize, FrameSize);

    /// <summary>
    /// Zeichnet nichts direkt — der Zeichennachlauf holt alle Felder am Dokument-Ende
    /// gebuendelt ab, und erzwingt dort die Feld-Eindeutigkeit dokumentweit.
    /// </summary>
    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
    }

    /// <summary>
    /// Fuehrt die Basisverknuepfungen aus und meldet das Feld mit seiner absoluten Position
    /// dem <see cref="FormFieldCollector"/>.
    /// </summary>
    public override void EmitLinks(IZeichenflaeche canvas, ISprungziele ziele,
        int pageIndex, double originX, double originY,
        DrawCollectors? collectors = null)
    {
        // Base links are emitted first; the field itself is only recorded here.
        base.EmitLinks(canvas, ziele, pageIndex, originX, originY, collectors);
        double absX = originX + X, absY = originY + Y;
        // A field at a non-finite position is not recorded, so it never reaches the PDF.
        if (!double.IsFinite(absX) || !double.IsFinite(absY)
            || !double.IsFinite(FrameSize.Width) || !double.IsFinite(FrameSize.Height))
        {
            return;
        }
        // Without collectors nothing is recorded and the field is never registered.
        collectors?.Nachlauf<FormFieldCollector>().Record(this, canvas, pageIndex, absX, absY);
    }

    /// <summary>Legt das Feld seiner Art entsprechend im PDF an.</summary>
    internal void Register(IZeichenflaeche canvas, double absX, double absY)
    {
        switch (Kind)
        {
            case FormFieldKind.Text:
                canvas.Pdf().AddTextField(Name, absX, absY, FrameSize.Width, FrameSize.Height,
                    TextOptions);
                break;
            case FormFieldKind.CheckBox:
                canvas.Pdf().AddCheckBox(Name, absX, absY, FrameSize.Width, FrameSize.Height,
                    CheckBoxOptions);
                break;
            case FormFieldKind.RadioGroup:
                // Option groups are placed from the per-option rectangles, not from the frame
                // size.
                canvas.Pdf().AddRadioGroup(Name, BuildRadioOptions(absX, absY), RadioOptions);
                break;
            case FormFieldKind.ComboBox:
                canvas.Pdf().AddComboBox(Name, absX, absY, FrameSize.Width, FrameSize.Height,
                    Choices, ComboOptions);
                break;
            case FormFieldKind.PushButton:
                canvas.Pdf().AddPushButton(Name, absX, absY, FrameSize.Width, FrameSize.Height,
                    ButtonOptions);
                break;
            // Every kind not listed above, ListBox included, becomes a list box.
            default:
                canvas.Pdf().AddListBox(Name, absX, absY, FrameSize.Width, FrameSize.Height,
                    Choices, ListOptions);
                break;
        }
    }

    /// <summary>
    /// Die Optionswidgets als Stapel im Abstand <see cref="OptionSpacing"/>, beginnend an der
    /// Kante <c>absY + Hoehe</c>.
    /// </summary>
    private List<RadioOption> BuildRadioOptions(double absX, double absY)
    {
        // The first choice sits at the edge absY + height, and each later one is one OptionSize +
        // OptionSpacing further down. With absY 100 and height 48, the rectangles start at 136,
        // 118 and 100, so the last one ends exactly at absY.
        double bottom = absY + FrameSize.Height;
        var result = new List<RadioOption>(Choices.Count);
        for (int i = 0; i < Choices.Count; ++i)
        {
            double top = bottom - (i * (OptionSize + OptionSpacing));
            result.Add(new RadioOption(Choices[i], absX, top - OptionSize, OptionSize, OptionSize));
        }
        return result;
    }
}
