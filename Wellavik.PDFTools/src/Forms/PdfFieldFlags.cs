namespace Wellavik.PDFTools.Forms;

/// <summary>The field flags of <c>/Ff</c> (PDF reference §12.7).</summary>
[Flags]
public enum PdfFieldFlags
{
    /// <summary>
    /// Bit n here is bit n+1 in the PDF standard, which counts flag bits from 1.
    /// </summary>
    None = 0,
    ReadOnly = 1 << 0,
    Required = 1 << 1,
    NoExport = 1 << 2,
    Multiline = 1 << 12,
    Password = 1 << 13,
    NoToggleToOff = 1 << 14,
    Radio = 1 << 15,
    PushButton = 1 << 16,
    Combo = 1 << 17,
    Edit = 1 << 18,
    Sort = 1 << 19,
    FileSelect = 1 << 20,
    MultiSelect = 1 << 21,
    DoNotSpellCheck = 1 << 22,
    DoNotScroll = 1 << 23,
    Comb = 1 << 24,
    /// <summary>
    /// For button fields this same bit means RadiosInUnison, so read it together with the field
    /// type.
    /// </summary>
    RichText = 1 << 25,
}

/// <summary>The base field type derived from <c>/FT</c> and the field flags (PDF reference §12.7.4).</summary>
public enum PdfFieldType
{
    Unknown,
    PushButton,
    CheckBox,
    RadioButton,
    Text,
    ComboBox,
    ListBox,
    Signature,
}
