using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;

namespace Wellavik.PDFTools.Editing;

/// <summary>Die Dokumentangaben des Info-Verzeichnisses.</summary>
public sealed record DocumentMetadata(
    string? Title,
    string? Author = null,
    string? Subject = null,
    string? Keywords = null,
    string? Creator = null,
    string? Producer = null,
    DateTimeOffset? Created = null,
    DateTimeOffset? Modified = null);

/// <summary>Liest und schreibt die Dokumentangaben (<c>/Info</c>) und das XMP-Paket eines Edit-Laufs.</summary>
public static class MetadataEditor
{
    /// <summary>Die Angaben aus dem Info-Verzeichnis; fehlende bleiben null.</summary>
    public static DocumentMetadata Read(PdfEditor editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        var resolver = editor.Document.Resolver;
        if (resolver.Resolve(editor.Document.Trailer["Info"]) is not PdfDictionary info)
        {
            return new DocumentMetadata(null);
        }
        string? Text(string key) => resolver.Resolve(info[key]) is PdfString s ? PdfText.DecodeString(s.Bytes) : null;
        return new DocumentMetadata(
            Text("Title"), Text("Author"), Text("Subject"), Text("Keywords"), Text("Creator"), Text("Producer"),
            PdfDate.TryParse(Text("CreationDate")), PdfDate.TryParse(Text("ModDate")));
    }

    /// <summary>
    /// Schreibt die gesetzten Angaben in ein neues Info-Verzeichnis (uebrige Eintraege bleiben) und,
    /// falls gegeben, <paramref name="xmp"/> als <c>/Metadata</c>-Strom des Katalogs. Liefert, ob der
    /// Katalog erreichbar war und das XMP-Paket geschrieben wurde; die Info-Angaben werden immer geschrieben.
    /// </summary>
    public static bool Write(PdfEditor editor, DocumentMetadata metadata, byte[]? xmp = null)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(metadata);
        var resolver = editor.Document.Resolver;
        var info = new PdfDictionary();
        if (resolver.Resolve(editor.Document.Trailer["Info"]) is PdfDictionary existing)
        {
            foreach (var (key, value) in existing.Entries)
            {
                info[key] = value;
            }
        }
        void Set(string key, string? value)
        {
            if (value is not null)
            {
                info[key] = new PdfString(PdfText.EncodeString(value), false);
            }
        }
        Set("Title", metadata.Title);
        Set("Author", metadata.Author);
        Set("Subject", metadata.Subject);
        Set("Keywords", metadata.Keywords);
        Set("Creator", metadata.Creator);
        Set("Producer", metadata.Producer);
        if (metadata.Created is { } created) Set("CreationDate", PdfDate.Format(created));
        if (metadata.Modified is { } modified) Set("ModDate", PdfDate.Format(modified));
        editor.SetTrailerEntry("Info", editor.Add(info));

        if (xmp is null)
        {
            return true;
        }
        if (editor.Document.Trailer["Root"] is not PdfReference rootRef || editor.Get(rootRef) is not PdfDictionary catalog)
        {
            return false;
        }
        var stream = new PdfStream(new PdfDictionary
        {
            ["Type"] = new PdfName("Metadata"),
            ["Subtype"] = new PdfName("XML"),
        }, xmp);
        catalog["Metadata"] = editor.Add(stream);
        editor.Update(rootRef.Id, catalog);
        return true;
    }
}
