namespace Wellavik.PDFTools.Fundgrube;

/// <summary>
/// Das Aufraeumen der Ablage — nach den Grenzen, ohne die Platte anzufassen.
/// Die Eintraege werden aelteste zuerst betrachtet: was aelter ist als die Tagegrenze, geht;
/// vom Rest geht einer nach dem anderen, aelteste zuerst, bis die Bytegrenze eingehalten ist.
/// </summary>
public static class FundgrubeAufraeumen
{
    /// <summary>Was weg muesste: uebers Haltbarkeitsdatum zuerst, der Rest aelteste zuerst bis zur Bytegrenze.</summary>
    public static IReadOnlyList<string> WasWeg(
        IReadOnlyList<FundgrubeAblageEintrag> vorhanden,
        DateTimeOffset jetzt,
        long maxBytes,
        int maxTage)
    {
        ArgumentNullException.ThrowIfNull(vorhanden);
        // Ties in time are broken by kennung, so the same input always yields the same choice.
        var reihe = vorhanden.OrderBy(e => e.Geaendert).ThenBy(e => e.Kennung, StringComparer.Ordinal).ToList();
        var weg = new List<string>();
        var behalten = new List<FundgrubeAblageEintrag>();
        // A day limit of zero or less switches the age rule off, and a byte limit of zero or less
        // does the same below.
        // A day limit reaching back past the earliest representable date removes nothing by age.
        DateTimeOffset grenze = maxTage > 0 && maxTage < (jetzt.UtcDateTime - DateTime.MinValue).TotalDays
            ? new DateTimeOffset(jetzt.UtcDateTime - TimeSpan.FromDays(maxTage), TimeSpan.Zero)
            : DateTimeOffset.MinValue;
        foreach (var eintrag in reihe)
        {
            if (maxTage > 0 && eintrag.Geaendert < grenze)
                weg.Add(eintrag.Kennung);
            else
                behalten.Add(eintrag);
        }
        if (maxBytes > 0L)
        {
            var summe = behalten.Sum(e => e.Bytes);
            // This stops once the sum is at or below the limit. With 1, 1 and 1 GiB oldest first
            // and a 2 GiB limit, only the oldest goes.
            for (var i = 0; summe > maxBytes && i < behalten.Count; i++)
            {
                weg.Add(behalten[i].Kennung);
                summe -= behalten[i].Bytes;
            }
        }
        return weg;
    }
}
