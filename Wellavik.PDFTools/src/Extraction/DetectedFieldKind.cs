namespace Wellavik.PDFTools.Extraction;

/// <summary>Grob-Feldtyp eines erkannten Formularfeldes.</summary>
public enum DetectedFieldKind
{
    /// <summary>Textfeld.</summary>
    Text,
    /// <summary>Ankreuzfeld.</summary>
    CheckBox,
}
