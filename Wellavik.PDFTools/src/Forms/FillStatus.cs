namespace Wellavik.PDFTools.Forms;

/// <summary>Outcome of a form-field extraction.</summary>
public enum FillStatus
{
    /// <summary>Extraction completed (the document may still carry zero fields).</summary>
    Success,
    /// <summary>The document does not carry an <c>/AcroForm</c> field tree.</summary>
    NoAcroForm,
    /// <summary>The document could not be opened (corrupt or unsupported).</summary>
    DocumentNotLoadable,
    /// <summary>The document is encrypted; reading it is not supported.</summary>
    EncryptedNotSupported,
    /// <summary>The document carries a dynamic XFA form, which is not supported.</summary>
    DynamicXfaNotSupported,
}
