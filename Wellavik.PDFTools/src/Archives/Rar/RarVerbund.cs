/*
 * Reads the parts of a multi-volume RAR set in order and joins entries whose data continues across
 * part boundaries. Lies copies each entry's packed bytes out of its part. A piece is added to the
 * previous entry when it is marked as continuing it and has the same name. Entpacke joins those
 * pieces into one buffer and hands it to RarArchiv.EntpackeDaten with the archive version of the
 * first part.
 */
namespace Wellavik.PDFTools.Archives.Rar;

/// <summary>
/// Ein RAR-Verbund aus mehreren Teilen: Einträge, die über Teilgrenzen reichen, werden aus ihren
/// Stücken zusammengesetzt.
/// </summary>
internal static class RarVerbund
{
    /// <summary>Ein Eintrag des Verbunds mit seinen Datenstücken in Teilfolge.</summary>
    internal sealed class VerbundEintrag
    {
        /// <summary>
        /// Starts as the first part's entry and is replaced by a merged copy for each continuation
        /// piece.
        /// </summary>
        public required RarEintrag Eintrag { get; set; }
        /// <summary>
        /// The raw entry of the first piece; its dictionary size and encryption details apply to
        /// the whole file.
        /// </summary>
        public required RarRohEintrag Roh { get; set; }
        public List<byte[]> Stuecke { get; } = [];
    }

    /// <summary>Liest alle Teile; liefert die Angaben des ersten Teils und die zusammengesetzten Einträge.</summary>
    internal static (RarArchivInfo, List<VerbundEintrag>) Lies(IReadOnlyList<byte[]> teile)
    {
        if (teile.Count == 0)
        {
            throw new ArgumentException("Ein RAR-Verbund braucht mindestens einen Teil.", nameof(teile));
        }
        RarArchivInfo? erste = null;
        List<VerbundEintrag> eintraege = [];
        foreach (byte[] teil in teile)
        {
            // Each part is read without a password, so a RAR5 part whose headers are encrypted
            // fails here.
            var (info, roh, puffer) = RarArchiv.LiesRoh(teil, null);
            // Only the first part's header info is kept and returned.
            erste ??= info;
            foreach (RarRohEintrag r in roh)
            {
                if (r.DatenVersatz < 0 || r.DatenVersatz + r.DatenLaenge > puffer.Length)
                {
                    throw new InvalidDataException($"Die Daten von '{r.Eintrag.Name}' reichen ueber das Teilende hinaus.");
                }
                byte[] stueck = puffer.AsSpan((int)r.DatenVersatz, (int)r.DatenLaenge).ToArray();
                VerbundEintrag? vorher = eintraege.Count > 0 ? eintraege[^1] : null;
                // Only the entry directly before can be continued; a continuation with another
                // name, or with no entry before it, becomes a new entry.
                if (r.Eintrag.SetztVorherFort && vorher is not null && vorher.Eintrag.Name == r.Eintrag.Name)
                {
                    // The name, size and other fields stay as in the first piece while packed
                    // sizes add up. For example, pieces of 100 and 40 bytes give 140.
                    vorher.Stuecke.Add(stueck);
                    // Das letzte Stück trägt die Prüfsumme der ganzen Datei.
                    vorher.Eintrag = vorher.Eintrag with
                    {
                        GepackteGroesse = vorher.Eintrag.GepackteGroesse + r.Eintrag.GepackteGroesse,
                        Crc = r.Eintrag.Crc,
                        HatCrc = r.Eintrag.HatCrc,
                        SetztSichFort = r.Eintrag.SetztSichFort
                    };
                    continue;
                }
                VerbundEintrag neu = new() { Eintrag = r.Eintrag, Roh = r };
                neu.Stuecke.Add(stueck);
                eintraege.Add(neu);
            }
        }
        // Because teile is not empty, the loop ran at least once and either set erste or LiesRoh
        // threw.
        return (erste!, eintraege);
    }

    /// <summary>Entpackt einen Eintrag des Verbunds.</summary>
    internal static byte[] Entpacke(IReadOnlyList<byte[]> teile, string name, string? passwort)
    {
        var (info, eintraege) = Lies(teile);
        // Backslashes in the requested name become slashes before the ordinal, case-sensitive
        // comparison.
        string gesucht = name.Replace('\\', '/');
        VerbundEintrag ve = eintraege.Find(e => !e.Eintrag.IstOrdner && string.Equals(e.Eintrag.Name, gesucht, StringComparison.Ordinal))
            ?? throw new FileNotFoundException($"'{name}' steht nicht im RAR-Verbund.");
        // The pieces are concatenated in part order into one contiguous packed stream.
        byte[] gepackt = ve.Stuecke.SelectMany(s => s).ToArray();
        // This raw entry covers that whole buffer, from offset 0 over its full length, so
        // EntpackeDaten sees one unsplit entry.
        RarRohEintrag roh = new()
        {
            Eintrag = ve.Eintrag,
            DatenVersatz = 0,
            DatenLaenge = gepackt.Length,
            WoerterbuchBits = ve.Roh.WoerterbuchBits,
            Verschluesselung = ve.Roh.Verschluesselung
        };
        // The password is used only for the entry data here, since the headers were read without
        // one.
        return RarArchiv.EntpackeDaten(info.Fassung, roh, gepackt, passwort);
    }
}
