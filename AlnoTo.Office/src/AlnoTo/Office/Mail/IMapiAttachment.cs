namespace AlnoTo.Office.Mail;

/// <summary>Eine Anlage einer Nachricht — eine Datei oder (ist <see cref="EmbeddedMessage"/> gesetzt) eine ganze weitergeleitete Nachricht.</summary>
public interface IMapiAttachment
{
    /// <summary>Die Eigenschaften der Anlage selbst.</summary>
    IReadOnlyList<MapiProperty> Properties { get; }

    /// <summary>Gesetzt, wenn die Anlage wiederum eine Nachricht enthält statt einer Datei.</summary>
    IMapiMessage? EmbeddedMessage { get; }
}
