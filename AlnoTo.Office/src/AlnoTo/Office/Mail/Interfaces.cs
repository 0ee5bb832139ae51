/*
 * Read-only views of a MAPI message as a tree, where each attachment may hold a further nested
 * message.
 */
using System.Collections.Generic;

namespace AlnoTo.Office.Mail
{

  public interface IMapiMessage
  {
    IReadOnlyList<MapiProperty> Properties { get; }
    /// <summary>
    /// Each inner list holds one recipient's properties.
    /// </summary>
    IReadOnlyList<IReadOnlyList<MapiProperty>> Recipients { get; }
    IReadOnlyList<IMapiAttachment> Attachments { get; }
  }

  public interface IMapiAttachment
  {
    IReadOnlyList<MapiProperty> Properties { get; }
    IMapiMessage? EmbeddedMessage { get; }
  }
}
