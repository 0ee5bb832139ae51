using System.Text;

namespace Wellavik.PDFTools.Archives.Legacy;

/// <summary>Baut Bytes im unixueblichen ar-Format — der Container der .deb- und .udeb-Pakete.</summary>
/// <remarks>
///     Die Mitglieder liegen als Bytes im Speicher und werden in der Reihenfolge des
///     Hinzufuegens geschrieben; Namen ueber 15 Bytes landen in der <c>//</c>-Namensliste.
/// </remarks>
public sealed class ArWriter
{
    /// <summary>
    /// Members are written in the order they were added; each tuple holds the clamped Unix seconds
    /// and the masked mode bits.
    /// </summary>
    private readonly List<(string Name, byte[] Daten, long Geaendert, int Uid, int Gid, int Rechte)> _eintraege = [];

    /// <summary>Baut ein ar-Archiv aus den uebergebenen Dateien.</summary>
    public static byte[] Create(
        IReadOnlyList<ArchiveWriter.ArchiveInputEntry> dateien)
    {
        ArgumentNullException.ThrowIfNull(dateien);
        if (dateien.Count == 0)
        {
            throw new ArgumentException("Es wurde keine Datei uebergeben.", nameof(dateien));
        }

        ArWriter writer = new ArWriter();
        foreach (ArchiveWriter.ArchiveInputEntry datei in dateien)
        {
            // Every member gets uid and gid 0 and mode 420, which is octal 644.
            writer.AddFile(datei.Name, datei.Inhalt, datei.Geaendert, 0, 0, 420);
        }

        return writer.Build();
    }

    /// <summary>Fuegt ein Mitglied hinzu.</summary>
    /// <param name="name">
    ///     Der Mitgliedsname ohne Pfad. Namen ueber 15 Bytes werden beim Bauen in die
    ///     <c>//</c>-Namensliste verlegt.
    /// </param>
    /// <param name="daten">Die <em>rohen Bytes</em> des Mitglieds.</param>
    /// <param name="modified">Aenderungszeit; ohne Wert die aktuelle Zeit.</param>
    /// <param name="uid">Eignerkennung im <em>Kopf</em>.</param>
    /// <param name="gid">Gruppenkennung im <em>Kopf</em>.</param>
    /// <param name="rechte">POSIX-Rechte als Zahl — <c>420</c> entspricht oktal 644.</param>
    /// <exception cref="ArgumentException">Name traegt <c>/</c>, <c>\</c>, NUL oder Zeilenende, steht doppelt, oder eine ID passt nicht ins Feld.</exception>
    public void AddFile(string name, byte[] daten, DateTimeOffset? modified = null,
        int uid = 0, int gid = 0, int rechte = 420)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(daten);
        if (string.IsNullOrWhiteSpace(name) || name.Contains('\0') || name.Contains('\n'))
        {
            throw new ArgumentException("Der Mitgliedsname darf nicht leer sein und kein NUL-Zeichen oder Zeilenende tragen.",
                nameof(name));
        }
        if (name.Contains('/') || name.Contains('\\'))
        {
            // Einen Pfad gibt es im ar-Format nicht.
            throw new ArgumentException($"Der ar-Mitgliedsname \"{name}\" traegt einen Pfadtrenner — ar kennt keine Ordner.",
                nameof(name));
        }
        // Build looks up name-table offsets by name, so each name may occur only once; the
        // comparison is ordinal.
        if (_eintraege.Any(e => e.Name == name))
        {
            throw new ArgumentException($"Der Mitgliedsname \"{name}\" ist doppelt.", nameof(name));
        }
        // 999999 is the largest value the six decimal digits of the uid and gid fields can hold.
        if (uid is < 0 or > 999999 || gid is < 0 or > 999999)
        {
            throw new ArgumentException("Benutzer- und Gruppen-ID muessen in ein sechsstelliges Feld passen (0 bis 999999).");
        }
        // Times before 1970 are clamped to 0, so the decimal field never carries a minus sign.
        long sekunden = Math.Max(0, (modified ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds());
        // Only the permission, setuid, setgid and sticky bits are kept; the regular-file type bit
        // is added when the header is written.
        _eintraege.Add((name, daten, sekunden, uid, gid, rechte & 0xFFF));
    }

    /// <summary>Baut die <em>fertigen ar-Bytes</em>.</summary>
    public byte[] Build()
    {
        using MemoryStream output = new MemoryStream();
        output.Write("!<arch>\n"u8);

        // Die Namensliste kommt vor den Mitgliedern ins Archiv.
        Dictionary<string, int> verschiebungen = new Dictionary<string, int>(StringComparer.Ordinal);
        using (MemoryStream namensliste = new MemoryStream())
        {
            foreach ((string name, _, _, _, _, _) in _eintraege)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(name);
                // The limit counts UTF-8 bytes, not characters. A short name plus its trailing
                // slash must fit the 16-byte name field.
                if (bytes.Length > 15)
                {
                    // The offset is the name's position inside the name table. Long names of 20
                    // and 18 bytes get offsets 0 and 22, because each entry ends with "/\n".
                    verschiebungen[name] = (int)namensliste.Length;
                    namensliste.Write(bytes);
                    namensliste.Write([(byte)'/', (byte)'\n']);
                }
            }
            // If no name is long, no "//" member is written.
            if (namensliste.Length > 0)
            {
                // The name table header leaves time, owner, group and mode blank; only name and
                // size are filled.
                SchreibeKopfUndInhalt(output, "//", namensliste.ToArray(), null);
            }
        }

        foreach ((string name, byte[] daten, long geaendert, int uid, int gid, int rechte) in _eintraege)
        {
            // Kurze Namen enden mit einem Schraegstrich, lange verweisen auf die Namensliste.
            string kopfName = verschiebungen.TryGetValue(name, out int verschiebung)
                ? "/" + verschiebung.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : name + "/";
            SchreibeKopfUndInhalt(output, kopfName, daten, (geaendert, uid, gid, rechte));
        }

        return output.ToArray();
    }

    private static void SchreibeKopfUndInhalt(Stream output, string name,
        byte[] daten, (long Geaendert, int Uid, int Gid, int Rechte)? meta)
    {
        // A member header is 60 bytes; fields are left-aligned and padded with spaces.
        byte[] kopf = new byte[60];
        kopf.AsSpan().Fill((byte)' ');
        Feld(kopf.AsSpan(0, 16), name);
        if (meta is { } m)
        {
            Feld(kopf.AsSpan(16, 12), m.Geaendert.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Feld(kopf.AsSpan(28, 6), m.Uid.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Feld(kopf.AsSpan(34, 6), m.Gid.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // 0x8000 marks a regular file and the field is octal, so 420 becomes "100644".
            Feld(kopf.AsSpan(40, 8), Convert.ToString(0x8000 | m.Rechte, 8));
        }
        // The size is the unpadded length; the padding byte below is not counted.
        Feld(kopf.AsSpan(48, 10), daten.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
        kopf[58] = (byte)'`';
        kopf[59] = (byte)'\n';
        output.Write(kopf);
        output.Write(daten);
        // Odd-sized data gets one newline so the next header starts at an even offset; this also
        // applies to the name table.
        if ((daten.Length & 1) != 0)
        {
            output.WriteByte((byte)'\n'); // auf 2-Byte-Grenze ausrichten
        }
    }

    private static void Feld(Span<byte> ziel, string wert)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(wert);
        // A value that does not fit throws instead of being truncated.
        if (bytes.Length > ziel.Length)
        {
            throw new ArgumentException($"Der Wert \"{wert}\" passt nicht in ein {ziel.Length}-Byte-Feld des ar-Kopfes.");
        }
        bytes.CopyTo(ziel);
    }
}
