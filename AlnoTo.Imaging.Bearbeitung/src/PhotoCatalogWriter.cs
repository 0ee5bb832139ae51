namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Der Änderungssatz, den <see cref="PhotoCatalogWriter"/> auf
/// bestehendes XMP legt. Jedes Feld hat drei Zustände — unverändert (<see langword="null"/>),
/// gesetzt, gelöscht — sodass eine Abfrage nur berührt, was sie nennt.</summary>
/// <param name="Rating">Sternebewertung.
/// Wird zusammen mit <see cref="ClearRating"/> gesetzt, gewinnt das Löschen.</param>
/// <param name="ClearRating">Bewertung entfernen.</param>
/// <param name="Label">Farblabel für den Filmstreifen.</param>
/// <param name="ClearLabel">Label entfernen.</param>
/// <param name="Keywords">Ersatz für die gesamte flache Stichwortliste; <see cref="RemoveKeywords"/>
/// und <see cref="AddKeywords"/> werden danach darauf angewendet.</param>
/// <param name="AddKeywords">Stichwörter, die ergänzt werden — bereits vorhandene
/// bleiben unangetastet; der Vergleich ist ohne Groß-/Kleinschreibung.</param>
/// <param name="RemoveKeywords">Stichwörter, die entfernt werden; der Vergleich ist ohne
/// Groß-/Kleinschreibung.</param>
/// <param name="HierarchicalKeywords">Ersatz für die baumförmigen Stichwörter.</param>
/// <param name="Title">Ersatz für den Titel.</param>
/// <param name="Creator">Ersatz für den Fotografen.</param>
public sealed record PhotoCatalogChange(
    int? Rating = null,
    bool ClearRating = false,
    string? Label = null,
    bool ClearLabel = false,
    IReadOnlyList<string>? Keywords = null,
    IReadOnlyList<string>? AddKeywords = null,
    IReadOnlyList<string>? RemoveKeywords = null,
    IReadOnlyList<string>? HierarchicalKeywords = null,
    string? Title = null,
    string? Creator = null);

/// <summary>Schreibt Photographenmetadaten — Bewertung, Label, Stichwörter, Titel, Fotograf — in ein Foto
/// oder in einen Sidecar daneben.</summary>
/// <remarks>
/// <para>Formate mit XMP-Container werden über <see cref="PhotoMetadataContainer.Write"/> neu geschrieben.
/// TIFF wird gelesen, aber nicht zurückgeschrieben; für TIFF und Formate ohne Metadaten ist
/// <see cref="WriteSidecar"/> der Weg.</para>
/// </remarks>
public static class PhotoCatalogWriter
{
    /// <summary>Schreibt <paramref name="change"/> ins XMP des Containers von <paramref name="image"/>
    /// und liefert die neuen Bytes. Wirft <see cref="NotSupportedException"/> für Formate ohne
    /// Metadaten und für TIFF.</summary>
    public static byte[] Write(ReadOnlyMemory<byte> image, PhotoCatalogChange change)
    {
        ArgumentNullException.ThrowIfNull(change);

        string? kind = PhotoMetadataContainer.Kind(image.Span);
        if (kind is null)
            throw new NotSupportedException(PhotoMetadataContainer.Beschreibe(image.Span)
                + " traegt keine Metadaten — Bewertung, Markierung und Stichwoerter lassen sich darin nicht sichern. Ein Sidecar neben der Datei ist der Weg dafuer.");
        // Checked only after the null check, because a TIFF does carry metadata that Read can
        // parse; only writing it back is refused.
        if (kind == "TIFF")
            throw new NotSupportedException("TIFF wird gelesen, aber nicht zurueckgeschrieben: dafuer muesste der ganze IFD-Baum neu aufgebaut werden. Ein Sidecar neben der Datei ist der Weg dafuer.");

        ImageMetadata metadata = PhotoMetadataContainer.Read(image);
        // A container without XMP starts from all-null fields, so the change is applied to an
        // empty set rather than rejected.
        XmpFields current = metadata.Xmp ?? new XmpFields(null, null, null, null, null, null, null, null);
        // Keywords held only in IPTC, which the catalog shows, are the list the change edits.
        current = current with { Keywords = current.Keywords ?? metadata.Iptc?.Keywords };
        string packet = XmpImagePacket.Build(Apply(current, change));
        // Only the XMP packet is swapped; every other part of the read metadata is passed back
        // unchanged.
        return PhotoMetadataContainer.Write(image, metadata with { XmpPacket = packet }, out _);
    }

    /// <summary>Legt <paramref name="change"/> auf <paramref name="current"/> und liefert die neuen Felder;
    /// alles, was <paramref name="change"/> nicht nennt, bleibt wie in <paramref name="current"/>.</summary>
    public static XmpFields Apply(XmpFields current, PhotoCatalogChange change)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(change);

        // — Stichwortliste —
        List<string> kw = change.Keywords is not null
            ? new List<string>(change.Keywords)
            : new List<string>(current.Keywords ?? Array.Empty<string>());

        // Removals run before additions, so a keyword named in both lists ends up present,
        // appended at the end; removals also apply to a replacement list.
        IReadOnlyList<string>? weg = change.RemoveKeywords;
        if (weg is { Count: > 0 })
            kw.RemoveAll(w => weg.Contains(w, StringComparer.OrdinalIgnoreCase));

        IReadOnlyList<string>? add = change.AddKeywords;
        if (add is { Count: > 0 })
        {
            foreach (string w in add)
            {
                // This check also sees words added earlier in the loop, so case-only duplicates
                // collapse to their first spelling and an existing spelling is never replaced.
                if (!kw.Contains(w, StringComparer.OrdinalIgnoreCase))
                    kw.Add(w);
            }
        }

        // — Felder —
        XmpFields xmp = current with
        {
            Title   = change.Title   ?? current.Title,
            Creator = change.Creator ?? current.Creator,
        };
        // The record copy leaves current untouched; a clear flag wins over a value given alongside
        // it.
        xmp.Rating             = change.ClearRating ? null : (change.Rating ?? current.Rating);
        xmp.Label              = change.ClearLabel  ? null : (change.Label  ?? current.Label);
        // An empty list is stored as null, so removing every keyword drops the field.
        xmp.Keywords           = kw.Count > 0 ? kw : null;
        // An empty list here is kept as given; hierarchical keywords, title and creator have no
        // clear flag.
        xmp.HierarchicalKeywords = change.HierarchicalKeywords ?? current.HierarchicalKeywords;
        return xmp;
    }

    /// <summary>Legt <paramref name="change"/> auf den Sidecar <paramref name="currentSidecar"/> —
    /// <see langword="null"/>, wenn er fehlt — und liefert das neue Packet.</summary>
    public static string WriteSidecar(string? currentSidecar, PhotoCatalogChange change)
    {
        ArgumentNullException.ThrowIfNull(change);

        XmpFields current = new(null, null, null, null, null, null, null, null);
        if (currentSidecar is not null)
        {
            // Only InvalidDataException is swallowed; other parse failures still propagate.
            try { current = XmpImagePacket.Parse(currentSidecar); }
            catch (InvalidDataException) { /* unbrauchbarer Sidecar → wird überschrieben, nicht abgewiesen */ }
        }
        return XmpImagePacket.Build(Apply(current, change));
    }
}
