namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Eine katalogbezogene Änderung. <c>null</c> in den Einstellungen bedeutet „unverändert lassen“;
/// das jeweilige Lösch-Flag setzt den Wert explizit zurück.
/// </summary>
/// <param name="Keywords">Schlagworte ersetzen die gesamte Liste.</param>
/// <param name="AddKeywords">Schlagworte anhängen; vorhandene (ohne Unterschied der Schreibweise) bleiben zuerst.</param>
/// <param name="RemoveKeywords">Schlagworte entfernen (ohne Unterschied der Schreibweise).</param>
/// <param name="Title">Titel (<c>dc:title</c>), sprachlose Fassung.</param>
/// <param name="Creator">Urheber (<c>dc:creator</c>).</param>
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

/// <summary>
/// Schreibt katalogbezogene Änderungen als XMP-Paket in ein Bild oder in eine getrennte
/// <c>.xmp</c>-Begleitdatei.
/// </summary>
public static class PhotoCatalogWriter
{
    /// <summary>Schreibt die Änderung in das Rohbild und erzeugt ein XMP-Paket neu.</summary>
    public static byte[] Write(ReadOnlyMemory<byte> image, PhotoCatalogChange change)
    {
        System.ArgumentNullException.ThrowIfNull(change);
        string? kind = PhotoMetadataContainer.Kind(image.Span);
        // Kind is also null for BMP, GIF and PSD, so they fail here with NotSupportedException
        // instead of being read as empty metadata.
        if (kind is null) throw new System.NotSupportedException(PhotoMetadataContainer.Beschreibe(image.Span) + ContainerTexts.Unlesbar);
        // TIFF is refused up front because PhotoMetadataContainer.Write would return it unchanged
        // and the edit would vanish without an error.
        if (kind == ContainerTexts.Tiff) throw new System.NotSupportedException(ContainerTexts.TiffNichtSchreibbar);

        ImageMetadata current = PhotoMetadataContainer.Read(image);
        XmpFields existing = current.Xmp ?? new XmpFields();
        // Keywords held only in IPTC, which the catalog shows, are the list the change edits.
        existing = existing with { Keywords = existing.Keywords ?? current.Iptc?.Keywords };
        string packet = XmpImagePacket.Build(Apply(existing, change));
        // Exif and IPTC from the image pass through, and only the XMP packet is replaced.
        return PhotoMetadataContainer.Write(image, current with { XmpPacket = packet }, out _);
    }

    /// <summary>Die Feldsumme nach der Änderung. Nur angegebene oder zu löschende Werte wechseln.</summary>
    public static XmpFields Apply(XmpFields current, PhotoCatalogChange change)
    {
        System.ArgumentNullException.ThrowIfNull(current);
        System.ArgumentNullException.ThrowIfNull(change);

        // The order is replacement list, then removals, then additions, so a keyword in both
        // Remove and Add survives and moves to the end. For example, [Berlin, Sommer] with remove
        // [sommer] and add [SOMMER, Meer] gives [Berlin, SOMMER, Meer].
        List<string> keywords = change.Keywords is not null
            ? [.. change.Keywords]
            : [.. current.Keywords ?? []];
        if (change.RemoveKeywords is { Count: > 0 } entfernen)
            keywords.RemoveAll(alt => entfernen.Contains(alt, System.StringComparer.OrdinalIgnoreCase));
        if (change.AddKeywords is { Count: > 0 } anhaengen)
            foreach (string neu in anhaengen)
                if (!keywords.Contains(neu, System.StringComparer.OrdinalIgnoreCase)) keywords.Add(neu);

        return current with
        {
            Rating = change.ClearRating ? null : change.Rating ?? current.Rating,
            Label = change.ClearLabel ? null : change.Label ?? current.Label,
            Keywords = keywords.Count > 0 ? keywords : null,
            HierarchicalKeywords = change.HierarchicalKeywords ?? current.HierarchicalKeywords,
            Title = change.Title ?? current.Title,
            Creator = change.Creator ?? current.Creator,
        };
    }

    /// <summary>Führt die Änderung in einer getrennten <c>.xmp</c>-Begleitdatei zusammen; ein unlesbarer Bestand wird verworfen.</summary>
    public static string WriteSidecar(string? currentSidecar, PhotoCatalogChange change)
    {
        System.ArgumentNullException.ThrowIfNull(change);
        XmpFields current = new();
        if (currentSidecar is not null)
        {
            // Only InvalidDataException is swallowed; other parse failures propagate.
            try { current = XmpImagePacket.Parse(currentSidecar); }
            catch (System.IO.InvalidDataException) { current = new XmpFields(); }
        }
        return XmpImagePacket.Build(Apply(current, change));
    }
}
