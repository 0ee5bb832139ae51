using System;
using System.Collections.Generic;
using System.IO;

namespace Wellavik.PDFTools.Archives.Rar
{
    /// <summary>
    /// Liest ein RAR5-Archiv aus seinen Kopfsätzen — Dateien, Datei-Verschlüsselung, Mehrteiler
    /// und Kommentar.
    /// <para>
    /// Jeder Kopfsatz beginnt mit Prüfsumme und Kopfgröße, die Größe als Zahl veränderlicher
    /// Länge. Nutzbytes gehören zu genau dem Kopfsatz, der sie ankündigt, und die Sätze liegen
    /// lückenlos hintereinander.
    /// </para>
    /// <para>
    /// Verschlüsselte Köpfe (Krypt-Kopf, Satz 4) meldet der Leser mit einer Ausnahme — in ihnen
    /// verbergen sich die Dateinamen. Solche Köpfe entschlüsselt <see cref="Rar5KopfKrypto"/> mit
    /// dem Kennwort zu einem Abzug, den dieser Leser lesen kann.
    /// </para></summary>
    internal static class Rar5Leser
    {
        /// <summary>
        /// Header type codes. Any other type is skipped by its sizes alone.
        /// </summary>
        private const int TypHaupt = 1;
        private const int TypDatei = 2;
        private const int TypDienst = 3;
        private const int TypVerschluesselung = 4;
        private const int TypEnde = 5;

        internal static (RarArchivInfo Info, List<RarRohEintrag> Roh) Lies(ReadOnlySpan<byte> daten)
        {
            var roh = new List<RarRohEintrag>();
            var eintraege = new List<RarEintrag>();
            bool mehrteilig = false, mehrteilVorne = false;
            string? kommentar = null;

            // The 8-byte signature is skipped here, not checked.
            int p = 8; // hinter der Signatur
            int saetze = 0;
            while (p < daten.Length)
            {
                // Bounds the work on input made of very many tiny headers.
                if (++saetze > 200_000)
                {
                    throw new InvalidDataException("Das RAR5-Archiv hat unglaubwuerdig viele Kopfsaetze.");
                }
                if (p + 4 > daten.Length)
                {
                    // Reste am Dateiende, die keinen Kopfsatz mehr fassen, werden übergangen.
                    break;
                }
                int kopfAnfang = p;
                p += 4; // Prüfsumme
                // The size counts the bytes after the size field up to the end of the header.
                long kopfGroesse = LiesVint(daten, ref p);
                int kopfEnde = p;
                // An impossible size ends reading quietly with the entries found so far, instead
                // of throwing.
                if (kopfGroesse <= 0 || kopfGroesse > int.MaxValue || kopfEnde + kopfGroesse > daten.Length)
                {
                    break;
                }

                // These reads throw InvalidDataException if they run past the end of daten. They
                // are not bounded by kopfEnde.
                long typ = LiesVint(daten, ref p);
                long kopfKennzeichen = LiesVint(daten, ref p);
                long zusatzGroesse = 0;
                if ((kopfKennzeichen & 0x1) != 0)
                {
                    zusatzGroesse = LiesVint(daten, ref p);
                }
                long nutzGroesse = 0;
                if ((kopfKennzeichen & 0x2) != 0)
                {
                    nutzGroesse = LiesVint(daten, ref p);
                }
                if (nutzGroesse < 0 || zusatzGroesse < 0)
                {
                    throw new InvalidDataException("Ein RAR5-Kopfsatz nennt eine negative Groesse.");
                }
                // The cast fits because kopfEnde + kopfGroesse is at most daten.Length.
                int nutzAnfang = kopfEnde + (int)kopfGroesse;
                int kopfInhaltsEnde = nutzAnfang;

                bool endeErreicht = false;
                switch (typ)
                {
                    case TypHaupt:
                        // Bit 0x1 of the main-header flags gives mehrteilig; the part-number field
                        // (bit 0x2) stands in every part after the first, mehrteilVorne.
                        long hkz = LiesVint(daten, ref p);
                        mehrteilig = (hkz & 0x1) != 0;
                        mehrteilVorne = (hkz & 0x2) != 0;
                        break;
                    case TypVerschluesselung:
                        // A different exception type than for damaged data, so callers can tell
                        // this case apart and turn to Rar5KopfKrypto.
                        throw new NotSupportedException("Die Koepfe dieses RAR5-Archivs sind verschluesselt; ohne Kennwort ist nicht einmal die Dateiliste lesbar.");
                    case TypEnde:
                        // Bit 0x1 of the end-header flags marks an archive part that is not the
                        // last.
                        if ((LiesVint(daten, ref p) & 0x1) != 0)
                        {
                            mehrteilig = true; // dieser Archivteil setzt sich fort
                        }
                        endeErreicht = true;
                        break;
                    case TypDatei:
                        var satz = LiesDateiKopf(daten, p, kopfInhaltsEnde, (int)zusatzGroesse, nutzAnfang, nutzGroesse, kopfKennzeichen);
                        if (satz is not null)
                        {
                            roh.Add(satz);
                            eintraege.Add(satz.Eintrag);
                        }
                        break;
                    case TypDienst:
                        var dienst = LiesDateiKopf(daten, p, kopfInhaltsEnde, (int)zusatzGroesse, nutzAnfang, nutzGroesse, kopfKennzeichen);
                        // Only the first service header named CMT is used, only when Verfahren is
                        // 0, and only with 1 to 65535 payload bytes inside the data.
                        if (dienst is { Eintrag.Name: "CMT" } kommentarsatz && kommentar is null
                            && kommentarsatz.Eintrag.Verfahren == 0 && nutzAnfang >= 0
                            && nutzAnfang + nutzGroesse <= daten.Length && nutzGroesse > 0 && nutzGroesse < 64 * 1024)
                        {
                            // UTF-8 wie bei den Dateinamen.
                            kommentar = System.Text.Encoding.UTF8.GetString(daten.Slice(nutzAnfang, (int)nutzGroesse));
                        }
                        break;
                }
                if (endeErreicht)
                {
                    break;
                }

                // Weiter hinter den Nutzdaten; ein Satz, der nicht vorwärts führt oder über das
                // Dateiende reicht, beendet das Lesen.
                long weiter = nutzAnfang + nutzGroesse;
                // weiter is formed in long, so a large nutzGroesse cannot wrap past this check.
                if (weiter <= kopfAnfang || weiter > daten.Length)
                {
                    break;
                }
                p = (int)weiter;
            }
            return (new RarArchivInfo(RarFassung.Rar5, eintraege, mehrteilig, mehrteilVorne, false, kommentar), roh);
        }

        /// <summary>Datei- oder Dienstkopf: liest den Eintrag samt Lage seiner Nutzdaten.</summary>
        private static RarRohEintrag? LiesDateiKopf(ReadOnlySpan<byte> daten, int p, int kopfEnde, int zusatzGroesse, long datenAnfang, long datenGroesse, long kopfKennzeichen)
        {
            long dkz = LiesVint(daten, ref p);
            long unpackGroesse = LiesVint(daten, ref p);
            long attr = LiesVint(daten, ref p);
            long zeit = 0;
            DateTimeOffset? zeitpunkt = null;
            // Bit 0x2 means a 4-byte Unix modification time follows. Bit 0x4 means a 4-byte CRC
            // follows.
            if ((dkz & 0x2) != 0)
            {
                if (p + 4 > daten.Length)
                {
                    // A truncated header yields no entry, and Lies carries on with the next
                    // header.
                    return null;
                }
                zeit = LiesU32(daten, p);
                p += 4;
                zeitpunkt = DateTimeOffset.FromUnixTimeSeconds(zeit);
            }
            uint crc = 0;
            bool crcDa = false;
            if ((dkz & 0x4) != 0)
            {
                if (p + 4 > daten.Length)
                {
                    return null;
                }
                crc = LiesU32(daten, p);
                p += 4;
                crcDa = true;
            }
            long entpackInfo = LiesVint(daten, ref p);
            LiesVint(daten, ref p); // Betriebssystem
            long namenLaenge = LiesVint(daten, ref p);
            // A name over 65535 bytes, or one reaching past the header, drops the whole entry.
            if (namenLaenge < 0 || namenLaenge > 65535 || p + namenLaenge > daten.Length || p + namenLaenge > kopfEnde)
            {
                return null;
            }
            // Backslashes become '/', so every name uses forward slashes.
            string name = System.Text.Encoding.UTF8.GetString(daten.Slice(p, (int)namenLaenge)).Replace('\\', '/');
            p += (int)namenLaenge;

            // Die Bitfelder des Kompressions-Infos: Fassung, fest verbunden, Stufe und Wörterbuchgröße.
            int fassung = (int)(entpackInfo & 0x3F);
            bool fest = (entpackInfo & 0x40) != 0;
            int stufe = (int)((entpackInfo >> 7) & 0x7);
            // Example: an entpackInfo of 0x0C80 gives fassung 0, fest false, stufe 1 and wb 3.
            int wb = (int)((entpackInfo >> 10) & 0xF);

            bool verzeichnis = (dkz & 0x1) != 0;
            // With bit 0x8 set, the entry's size is reported as -1.
            bool groesseUnbekannt = (dkz & 0x8) != 0;

            // Zusatzbereich — am Kopfende, aber mit Länge im Kopf: so überliest auch der ein
            // Leser, der ihn nicht kennt, und findet hinter dem Kopf trotzdem noch die Daten.
            int zusatzAnfang = zusatzGroesse > 0 && zusatzGroesse <= kopfEnde ? kopfEnde - zusatzGroesse : p;
            // kopfEnde is an absolute offset, so the check above only keeps zusatzAnfang
            // non-negative. Without an extra-area size, the area is taken to start right after the
            // name.
            var (verschluesselt, zeitpunkt2, verschluesselung) = LiesZusatzbereich(daten, zusatzAnfang, kopfEnde);
            // A time from the base header wins over one from the extra area.
            if (zeitpunkt is null)
            {
                zeitpunkt = zeitpunkt2;
            }

            // datenGroesse is the stored payload size. Bits 0x8 and 0x10 of the general header
            // flags are passed on unchanged.
            var eintrag = new RarEintrag(
                name,
                groesseUnbekannt ? -1 : unpackGroesse,
                datenGroesse,
                crc,
                crcDa,
                zeitpunkt,
                verzeichnis,
                verschluesselt,
                fest,
                stufe,
                stufe == 0 ? "Abgelegt" : $"RAR5 Stufe {stufe}",
                fassung,
                (kopfKennzeichen & 0x8) != 0,
                (kopfKennzeichen & 0x10) != 0,
                (uint)(attr & 0xFFFFFFFF));

            // DatenVersatz is an offset into the buffer handed to Lies.
            return new RarRohEintrag
            {
                Eintrag = eintrag,
                DatenVersatz = datenAnfang,
                DatenLaenge = datenGroesse,
                WoerterbuchBits = wb,
                Verschluesselung = verschluesselung,
            };
        }

        /// <summary>
        /// Die Sätze am Ende eines Datei-Kopfs (Krypt- und Zeitstempel-Satz nennt RAR5 selbst
        /// „Zusatzbereich"). Andere Satzarten werden übersprungen.
        /// </summary>
        private static (bool Verschluesselt, DateTimeOffset? Zeitpunkt, Rar5Verschluesselung? Verschluesselung)
            LiesZusatzbereich(ReadOnlySpan<byte> daten, int p, int kopfEnde)
        {
            bool verschluesselt = false;
            DateTimeOffset? zeitpunkt = null;
            Rar5Verschluesselung? verschluesselung = null;
            int saetze = 0;
            while (p < kopfEnde && p < daten.Length)
            {
                // At most 64 records are read per extra area.
                if (++saetze > 64)
                {
                    break;
                }
                // Ein Sprung muss vorwärts gehen — ein Satz, der sich nicht bewegt, würde den
                // Kopf nicht voll parsen, aber ihn wiederholen.
                int zeigerAlt = p;
                try
                {
                    // The size counts the type and the body of the record, not the size field
                    // itself.
                    long groesse = LiesVint(daten, ref p);
                    if (groesse <= 0 || p + groesse > kopfEnde)
                    {
                        break;
                    }
                    int satzInhalt = p;
                    long typ = LiesVint(daten, ref p);
                    if (typ == 1) // Verschlüsselung
                    {
                        verschluesselt = true;
                        // verschluesselt stays true even when the record's details cannot be read
                        // and verschluesselung is null.
                        verschluesselung = LiesVerschluesselung(daten, p, (int)(satzInhalt + groesse));
                    }
                    else if (typ == 3 && zeitpunkt is null) // Zeitstempel
                    {
                        // Only the first timestamp record counts.
                        zeitpunkt = LiesZeitStueck(daten, p, (int)(satzInhalt + groesse));
                    }
                    // The next record is found from the size, however much the body parser
                    // consumed.
                    p = (int)(satzInhalt + groesse);
                }
                catch (InvalidDataException)
                {
                    // A vint running past the data ends the area, and what was found so far is
                    // kept.
                    break;
                }
                if (p <= zeigerAlt)
                {
                    break;
                }
            }
            return (verschluesselt, zeitpunkt, verschluesselung);
        }

        /// <summary>
        /// Datei-Verschlüsselung: Salz, Anfangsvektor und – falls vorhanden – Prüfwert des Kennworts.
        /// Ausgelesen werden hier nur die Angaben; ein Schlüssel wird hier nicht abgeleitet.
        /// </summary>
        private static Rar5Verschluesselung? LiesVerschluesselung(ReadOnlySpan<byte> daten, int p, int ende)
        {
            try
            {
                long ver = LiesVint(daten, ref p);
                // Only version 0 is understood.
                if (ver != 0)
                {
                    return null; // eine unbekannte Verschlüsselungsfassung
                }
                long kz = LiesVint(daten, ref p);
                if (p >= ende)
                {
                    return null;
                }
                byte logZz = daten[p++];
                // 16 bytes of salt, then 16 bytes of vector.
                if (p + 32 > ende)
                {
                    return null;
                }
                var salz = daten.Slice(p, 16).ToArray();
                var initV = daten.Slice(p + 16, 16).ToArray();
                p += 32;
                byte[]? pruefwert = null;
                // The 8-byte check value is kept only when flag 0x1 is set and the bytes fit.
                if ((kz & 0x1) != 0 && p + 8 <= ende)
                {
                    pruefwert = daten.Slice(p, 8).ToArray();
                }
                return new Rar5Verschluesselung(logZz, salz, initV, pruefwert);
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>Zeitstempel-Satz: Änderungszeit als Unix-Zeit oder als FILETIME.</summary>
        private static DateTimeOffset? LiesZeitStueck(ReadOnlySpan<byte> daten, int p, int ende)
        {
            long flags = LiesVint(daten, ref p);
            // Bit 0x2 says a modification time is present.
            bool wert = (flags & 0x2) != 0;
            if (!wert)
            {
                return null;
            }
            // Bit 0x1 picks 32-bit Unix seconds over a 64-bit FILETIME.
            if ((flags & 0x1) != 0)
            {
                // Unix-Zeit, ganzzahlig.
                if (p + 4 > ende || p + 4 > daten.Length)
                {
                    return null;
                }
                return DateTimeOffset.FromUnixTimeSeconds(LiesU32(daten, p));
            }
            // 100-Nanosekunden-Einheiten ab 1601 — die FILETIME, die es auch anderswo gibt.
            if (p + 8 > ende || p + 8 > daten.Length)
            {
                return null;
            }
            uint lo = LiesU32(daten, p);
            long hi = (long)LiesU32(daten, p + 4) << 32 | lo;
            // The upper bound is DateTime.MaxValue as a FILETIME, above which FromFileTimeUtc
            // throws. Zero is also treated as no time.
            if (hi <= 0 || hi > 2650467743999999999L)
            {
                return null;
            }
            return new DateTimeOffset(DateTime.FromFileTimeUtc(hi), TimeSpan.Zero);
        }

        /// <summary>Zahl veränderlicher Länge (höchstens 63 Bit).</summary>
        internal static long LiesVint(ReadOnlySpan<byte> daten, ref int p)
        {
            ulong wert = 0;
            int shift = 0;
            while (true)
            {
                // Unlike the reader in Rar5KopfKrypto, running out of data throws here.
                if (p >= daten.Length)
                {
                    throw new InvalidDataException("Eine RAR5-Zahl reicht ueber das Ende der Daten hinaus.");
                }
                byte b = daten[p++];
                wert |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    break;
                }
                shift += 7;
                // At most ten bytes are read. A value with bit 63 set is refused below, so the
                // result is never negative.
                if (shift > 63)
                {
                    throw new InvalidDataException("Eine RAR5-Zahl veraenderlicher Laenge ist zu lang.");
                }
            }
            if (wert > long.MaxValue)
            {
                throw new InvalidDataException("Eine RAR5-Zahl ist zu gross.");
            }
            return (long)wert;
        }

        /// <summary>
        /// Little-endian. Callers check the bounds first.
        /// </summary>
        private static uint LiesU32(ReadOnlySpan<byte> daten, int p)
            => (uint)(daten[p] | daten[p + 1] << 8 | daten[p + 2] << 16 | daten[p + 3] << 24);
    }
}
