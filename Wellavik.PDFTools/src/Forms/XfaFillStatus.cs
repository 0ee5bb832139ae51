namespace Wellavik.PDFTools.Forms;

/// <summary>Status of an XFA form attempt.</summary>
public enum XfaFillStatus
{
    /// <summary>
    /// Unlike FillStatus there is no NoAcroForm value; NoXfa covers a missing packet.
    /// </summary>
    Success,
    DocumentNotLoadable,
    EncryptedNotSupported,
    /// <summary>The document carries no <c>/AcroForm</c><c>/XFA</c> packet.</summary>
    NoXfa,
    /// <summary>The document carries an XFA packet that could not be read.</summary>
    MalformedXfa,
}

/// <summary>
/// How a document uses XFA: not at all, as a hybrid alongside AcroForm fields, or as a dynamic form.
/// </summary>
public enum XfaClassification
{
    /// <summary>
    /// None is value zero, so an unclassified document reads as using no XFA.
    /// </summary>
    None,
    Hybrid,
    Dynamic,
}

/// <summary>Art der Datenbindung eines XFA-Feldes.</summary>
internal enum XfaBindungsArt
{
    Wert,
    Ankreuzfeld,
    Optionsgruppe,
    OhneDaten,
}
