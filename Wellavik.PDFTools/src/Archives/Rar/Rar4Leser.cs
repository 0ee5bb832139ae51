using System.Text;

namespace Wellavik.PDFTools.Archives.Rar;

/// <summary>
/// Liest die RAR-Fassung 4 der aelteren .rar-Archive.
/// 
/// Aufbau der Datei: erst die 7 Byte lange Signatur, dann lauter Kopfsaetze. Jeder beginnt
/// mit 7 Byte: Pruefsumme, Art, Kennzeichen, Kopfgroesse. Hat er das Kennzeichen 0x8000,
/// liegt eine 32-Bit-Datengroesse danach. Art 0x74 ist eine Datei, Art 0x7A ein Unterblock
/// im selben Aufbau, Art 0x7B das Archivende. Alles andere sind Verwaltungssaetze.
/// </summary>
internal static class Rar4Leser
{
    private const int TypArchiv = 0x73;
    private const int TypDatei = 0x74;
    private const int TypUnterblock = 0x7A;
    private const int TypEnde = 0x7B;

    internal static (RarArchivInfo Info, List<RarRohEintrag>) Lies(ReadOnlySpan<byte> daten)
    {
        List<RarRohEintrag> roh = [];
        List<RarEintrag> eintraege = [];
        bool verschluesselt = false, fensterGrenze = false;

        int versatz = 7; // hinter der Signatur
        // Kopfzaehler: eine verfaelschte Datei darf nicht beliebig viele Saetze vortaeuschen.
        int saetze = 0;
        while (versatz + 7 <= daten.Length)
        {
            if (++saetze > 200_000)
            {
                throw new InvalidDataException("Das RAR4-Archiv hat unglaubwuerdig viele Kopfsaetze.");
            }

            int anfang = versatz;
            byte art = daten[versatz + 2];
            ushort kennzeichen = (ushort)(daten[versatz + 3] | daten[versatz + 4] << 8);
            ushort kopfGroesse = (ushort)(daten[versatz + 5] | daten[versatz + 6] << 8);
            if (kopfGroesse < 7 || anfang + kopfGroesse > daten.Length)
            {
                break; // verfaelschte Kopfgroesse: den Rest gibt es nicht mehr sicher her
            }

            long datenLaenge = 0;
            int kopfweiter = versatz + 7;

            // Dateisaetze (auch die Unterbloecke) tragen die Daten hinter dem Kopf.
            if (art is TypDatei or TypUnterblock)
            {
                RarRohEintrag? eintrag = LiesDateiKopf(daten, anfang, kopfGroesse, kennzeichen, out datenLaenge);
                if (eintrag == null)
                {
                    break;
                }
                if (art == TypDatei) // der Unterblock zaehlt nicht als eigene Datei
                {
                    roh.Add(eintrag);
                    eintraege.Add(eintrag.Eintrag);
                }
            }
            else
            {
                if ((kennzeichen & 0x8000) != 0) // 32-Bit-Datengroesse danach
                {
                    if (kopfweiter + 4 > daten.Length)
                    {
                        break;
                    }
                    datenLaenge = LiesU32(daten, kopfweiter);
                }

                switch (art)
                {
                    case TypArchiv:
                        if ((kennzeichen & 0x0080) != 0) // verschluesselter Lesekopf
                        {
                            throw new NotSupportedException("Die Koepfe dieses RAR4-Archivs sind verschluesselt; ohne Kennwort ist nicht einmal die Dateiliste lesbar.");
                        }
                        verschluesselt = (kennzeichen & 0x0001) != 0;
                        fensterGrenze = (kennzeichen & 0x0008) != 0;
                        break;
                    case TypEnde when (kennzeichen & 0x0001) != 0:
                        verschluesselt = true;
                        break;
                }
                if (art == TypEnde)
                {
                    break;
                }
            }

            if (datenLaenge < 0)
            {
                break;
            }
            long naechster = (long)anfang + kopfGroesse + datenLaenge;
            if (naechster <= anfang || naechster > daten.Length)
            {
                break;
            }
            versatz = (int)naechster;
        }

        return (new RarArchivInfo(RarFassung.Rar4, eintraege,
            verschluesselt, fensterGrenze, false, null), roh);
    }

    /// <summary>Ein Dateikopf: Groessen, Zeit und Attribute, dahinter der Name.</summary>
    private static RarRohEintrag? LiesDateiKopf(ReadOnlySpan<byte> daten, int satzAnfang,
        int satzGroesse, ushort kennzeichen, out long datenLaenge)
    {
        datenLaenge = 0;
        int pos = satzAnfang + 7;
        if (pos + 25 > daten.Length || pos + 25 > satzAnfang + satzGroesse)
        {
            return null;
        }
        long komprimiert = LiesU32(daten, pos);
        long ausgepackt = LiesU32(daten, pos + 4);
        uint system = LiesU32(daten, pos + 9);
        uint crc = LiesU32(daten, pos + 13);
        byte fassung = daten[pos + 17];
        byte methode = daten[pos + 18];
        ushort namenLaenge = (ushort)(daten[pos + 19] | daten[pos + 20] << 8);
        uint attribute = LiesU32(daten, pos + 21);
        pos += 25;

        if ((kennzeichen & 0x0100) != 0) // 64-Bit-Groessen hinter der kurzen Form (> 4 GiB)
        {
            if (pos + 8 > daten.Length)
            {
                return null;
            }
            komprimiert |= (long)LiesU32(daten, pos) << 32;
            ausgepackt |= (long)LiesU32(daten, pos + 4) << 32;
            pos += 8;
        }
        if (namenLaenge == 0 || pos + namenLaenge > daten.Length ||
            pos + namenLaenge > satzAnfang + satzGroesse)
        {
            return null;
        }
        string name = LiesNamen(daten.Slice(pos, namenLaenge), (kennzeichen & 0x0200) != 0);

        if (komprimiert < 0 || ausgepackt < 0)
        {
            return null;
        }
        datenLaenge = komprimiert;

        // Stufe im Archiv: 0x30 (unkomprimiert) bis 0x35 (beste Staerke) ->
        // auf den gemeinsamen Bereich 0..5 abbilden, sonst durchreichen
        int stufe = methode >= 0x30 && methode <= 0x35 ? methode - 0x30 : -1;
        if (stufe < 0)
        {
            stufe = methode;
        }

        var eintrag = new RarEintrag(name, ausgepackt, komprimiert, system, true,
            AusDosZeit(crc), (kennzeichen & 0x00E0) == 0x00E0, (kennzeichen & 0x0004) != 0,
            (kennzeichen & 0x0010) != 0, stufe, stufe == 0 ? "Abgelegt" : $"RAR4 Stufe {stufe}",
            fassung, (kennzeichen & 0x0001) != 0, (kennzeichen & 0x0002) != 0, attribute);
        return new RarRohEintrag
        {
            Eintrag = eintrag,
            // Die Daten folgen immer direkt hinter dem Kopf.
            DatenVersatz = satzAnfang + satzGroesse,
            DatenLaenge = komprimiert
        };
    }

    /// <summary>
    /// Namensfeld: ohne Unicode-Kennzeichen ist das ganze Feld der Name. Mit ihm sind die Bytes
    /// bis zum ersten NUL der einfache Name; danach folgt eine komprimierte Unicode-Fassung.
    /// Fehlen das NUL oder dieser Nachsatz, gilt der einfache Name allein.
    /// </summary>
    private static string LiesNamen(ReadOnlySpan<byte> feld, bool unicode)
    {
        if (!unicode)
        {
            return Roh(feld).Replace('\\', '/');
        }

        int nul = feld.IndexOf((byte)0);
        if (nul < 0)
        {
            return Roh(feld).Replace('\\', '/');
        }
        ReadOnlySpan<byte> dos = feld[..nul];
        ReadOnlySpan<byte> kodiert = feld[(nul + 1)..];
        if (kodiert.Length == 0)
        {
            return Roh(dos).Replace('\\', '/');
        }

        List<char> zeichen = new(feld.Length * 2);
        byte hoeherenBytesJeZeichen = kodiert[0];
        int pos = 1;
        int flags = 0, anzahlBits = 0;
        int ziellaenge = feld.Length;
        bool abgebrochen = false;

        while (!abgebrochen && pos < kodiert.Length && zeichen.Count < ziellaenge)
        {
            if (anzahlBits == 0)
            {
                if (pos >= kodiert.Length)
                {
                    break;
                }
                flags = kodiert[pos++];
                anzahlBits = 8;
            }

            switch (flags >> 6 & 0x03)
            {
                case 0: // ein Byte als Zeichen
                    if (pos >= kodiert.Length)
                    {
                        abgebrochen = true;
                        break;
                    }
                    zeichen.Add((char)kodiert[pos++]);
                    break;
                case 1: // Bereich mit dem hohen Byte aus dem Kopf, 1 Byte je Zeichen
                    if (pos >= kodiert.Length)
                    {
                        abgebrochen = true;
                        break;
                    }
                    zeichen.Add((char)(kodiert[pos++] + hoeherenBytesJeZeichen * 256));
                    break;
                case 2: // Wort
                    if (pos + 1 >= kodiert.Length)
                    {
                        abgebrochen = true;
                        break;
                    }
                    zeichen.Add((char)(kodiert[pos] + kodiert[pos + 1] * 256));
                    pos += 2;
                    break;
                default: // Zeichen aus dem einfachen Namen an gleicher Stelle, wahlweise mit Korrektur
                    if (pos >= kodiert.Length)
                    {
                        abgebrochen = true;
                        break;
                    }
                    byte befehl = kodiert[pos++];
                    if ((befehl & 0x80) != 0)
                    {
                        if (pos >= kodiert.Length)
                        {
                            abgebrochen = true;
                            break;
                        }
                        byte korrektur = kodiert[pos++];
                        for (int wieder = (befehl & 0x7F) + 2; wieder > 0 && zeichen.Count < ziellaenge; wieder--)
                        {
                            byte herkunft = zeichen.Count < dos.Length ? dos[zeichen.Count] : (byte)0;
                            zeichen.Add((char)(((herkunft + korrektur) & 0xFF) + hoeherenBytesJeZeichen * 256));
                        }
                    }
                    else
                    {
                        for (int wieder = befehl + 2; wieder > 0 && zeichen.Count < ziellaenge; wieder--)
                        {
                            byte herkunft = zeichen.Count < dos.Length ? dos[zeichen.Count] : (byte)0;
                            zeichen.Add((char)herkunft);
                        }
                    }
                    break;
            }
            flags = (flags << 2) & 0xFF;
            anzahlBits -= 2;
        }
        return new string(zeichen.ToArray()).Replace('\\', '/');
    }

    /// <summary>Erst streng als UTF-8 lesen; geht das nicht, wird jedes Byte ein Zeichen.</summary>
    private static string Roh(ReadOnlySpan<byte> feld)
    {
        try
        {
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(feld);
        }
        catch (DecoderFallbackException)
        {
            StringBuilder roh = new(feld.Length);
            foreach (byte stueck in feld)
            {
                roh.Append((char)stueck);
            }
            return roh.ToString();
        }
    }

    /// <summary>Die DOS-Zeit: Jahre seit 1980 ab Bit 25, Sekunden halbiert gespeichert.</summary>
    private static DateTimeOffset? AusDosZeit(uint dos)
    {
        int jahr = (int)((dos >> 25) & 0x7F) + 1980;
        int monat = (int)((dos >> 21) & 0x0F);
        int tag = (int)((dos >> 16) & 0x1F);
        int stunde = (int)((dos >> 11) & 0x1F);
        int minute = (int)((dos >> 5) & 0x3F);
        int sekunde = (int)(dos & 0x1F) * 2;
        if (monat is < 1 or > 12 || tag < 1 || stunde > 23 || minute > 59 || sekunde > 59)
        {
            return null;
        }
        if (tag > DateTime.DaysInMonth(jahr, monat))
        {
            return null;
        }
        return new DateTimeOffset(jahr, monat, tag, stunde, minute, sekunde, TimeSpan.Zero);
    }

    private static uint LiesU32(ReadOnlySpan<byte> daten, int p)
        => (uint)(daten[p] | daten[p + 1] << 8 | daten[p + 2] << 16 | daten[p + 3] << 24);
}
