namespace Wellavik.PDFTools.Layout;

/// <summary>The AcroForm widget species.</summary>
public enum FormFieldKind
{
    /// <summary>
    /// Text is value zero, the default; RadioGroup spans several widgets under one parent.
    /// </summary>
    Text,
    CheckBox,
    /// <summary>A group of mutually exclusive choices sharing one parent field.</summary>
    RadioGroup,
    ComboBox,
    ListBox,
    PushButton,
}
