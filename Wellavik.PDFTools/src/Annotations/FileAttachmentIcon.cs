namespace Wellavik.PDFTools.Annotations;

/// <summary>
/// Stock icons for a file attachment annotation. Mirrors PDF `/Name` values of the FileAttachment
/// annotation. These icons are view hints — they do not affect the attached file bytes.
/// </summary>
public enum FileAttachmentIcon
{
    /// <summary>
    /// Paperclip is value zero, so an unset icon reads as Paperclip.
    /// </summary>
    Paperclip,
    PushPin,
    Graph,
    Tag,
}
