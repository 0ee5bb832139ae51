namespace AlnoTo.Office.Mail;

/// <summary>
/// Die MAPI-Sicht eines Nachrichtenobjekts: Properties, Recipients (Empfängerreihen) und Attachments.
/// </summary>
public sealed record MapiMessage(IReadOnlyList<MapiProperty> Properties, IReadOnlyList<IReadOnlyList<MapiProperty>> Recipients,
    IReadOnlyList<IMapiAttachment> Attachments) : IMapiMessage;

/// <summary>Ein Anlagenobjekt: seine Properties und ggf. die eingebettete Nachricht.</summary>
public sealed record MapiAttachment(IReadOnlyList<MapiProperty> Properties, IMapiMessage? EmbeddedMessage = null) : IMapiAttachment;
