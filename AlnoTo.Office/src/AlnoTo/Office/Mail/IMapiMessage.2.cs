namespace AlnoTo.Office.Mail;

/// <summary>Eine einzelne MAPI-Nachricht mit ihren Eigenschaften, Empfängern und Anlagen.</summary>
public interface IMapiMessage
{
    /// <summary>Die Eigenschaften der Nachricht selbst.</summary>
    IReadOnlyList<MapiProperty> Properties { get; }

    /// <summary>Die Empfänger, je in ihren eigenen Eigenschaften — Anzeigename, Adresse, Art.</summary>
    IReadOnlyList<IReadOnlyList<MapiProperty>> Recipients { get; }

    /// <summary>Die an dieser Nachricht hängenden Anlagen.</summary>
    IReadOnlyList<IMapiAttachment> Attachments { get; }
}
