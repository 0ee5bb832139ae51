using System;
using System.IO;
using System.Security.Cryptography;

namespace Wellavik.PDFTools.Archives.Rar
{
    /// <summary>
    /// Entschlüsselt ein RAR5 mit verschlüsselten Köpfen — es enthält die Verzeichnisliste, ein
    /// Kennwort-Aufruf braucht also genau diesen Weg: den Krypt-Kopf finden, seinen Schlüssel
    /// ableiten, daran prüfen, ob das Kennwort überhaupt stimmt, und dann die verschlüsselten
    /// Köpfe block für block in eine normale Datei zurückverwandeln, die der gewöhnliche Leser
    /// lesen kann.
    /// <para>
    /// Der Gewinn des Umwegs: der Daten-Teil wird nicht angerührt — die Nutzdaten derselben Datei
    /// können entlang dieses Wegs noch einmal ganz normal ausgelesen, entschlüsselt und geprüft
    /// werden (siehe <see cref="Rar5Crypt"/>). Ein falsches Kennwort scheitert damit schon am Krypt-Kopf.
    /// </para></summary>
    internal static class Rar5KopfKrypto
    {
        /// <summary>
        /// The same type codes as in Rar5Leser. Block is the AES block size, used for the vectors
        /// and for alignment.
        /// </summary>
        private const int TypVerschluesselung = 4;
        private const int TypEnde = 5;
        private const int Block = 16;

        /// <summary>
        /// Bounds the loop in Abzug, like the limit in Rar5Leser.
        /// </summary>
        private const int HoechstensSaetze = 200_000;

        /// <summary>Findet die Kopfverschlüsselungs-Angaben direkt am Signaturenende — oder sagt, daß keine da sind.</summary>
        internal static bool HatVerschluesselteKoepfe(ReadOnlySpan<byte> daten, out Rar5Verschluesselung? angaben, out int hinterKopf)
        {
            angaben = null;
            hinterKopf = 0;
            int p = 8; // hinter der Signatur
            // The four CRC bytes must be present before the size is read.
            if (p + 4 > daten.Length)
            {
                return false;
            }
            p += 4; // Prüfsumme des Krypt-Kopfs
            // This LiesVint does not throw on short input, so such input falls through to the
            // checks that follow.
            long groesse = LiesVint(daten, ref p);
            int kopfEnde = p;
            // The crypt header must fit in what is left, which also keeps the int cast for
            // hinterKopf in range.
            if (groesse <= 0 || groesse > daten.Length - kopfEnde)
            {
                return false;
            }
            // Only an archive whose first header is of type 4 counts as having encrypted headers.
            if (LiesVint(daten, ref p) != TypVerschluesselung)
            {
                return false;
            }
            LiesVint(daten, ref p); // Kopfkennzeichen
            LiesVint(daten, ref p); // Zusatzgröße (hier stets 0)
            long kryptKz = LiesVint(daten, ref p);
            if (p >= daten.Length)
            {
                return false;
            }
            byte logZz = daten[p++];
            if (p + Block > daten.Length)
            {
                return false;
            }
            byte[] salz = daten.Slice(p, Block).ToArray();
            p += Block;
            byte[]? pruefwert = null;
            // Without the flag or its 8 bytes the check value stays null, and Abzug then cannot
            // reject a wrong password before decrypting.
            if ((kryptKz & 0x1) != 0 && p + 8 <= daten.Length)
            {
                pruefwert = daten.Slice(p, 8).ToArray();
            }
            // Die Köpfe tragen ihren Vektor jeweils selbst; hier steht ein leerer.
            angaben = new Rar5Verschluesselung(logZz, salz, new byte[Block], pruefwert);
            hinterKopf = (int)(kopfEnde + groesse);
            return true;
        }

        /// <summary>Prüft das Kennwort am Prüfwert des Krypt-Kopfs und entschlüsselt dann die Köpfe.</summary>
        internal static byte[] Abzug(ReadOnlySpan<byte> daten, Rar5Verschluesselung angaben, int hinterKopf, string passwort)
        {
            var (schluessel, pruefwort) = Rar5Crypt.SchluesselUndPruefwert(angaben, passwort);
            // FixedTimeEquals takes the same time wherever the bytes differ.
            if (angaben.Pruefwert is { Length: >= 8 } hinterlegt
                && !CryptographicOperations.FixedTimeEquals(pruefwort, hinterlegt.AsSpan(0, 8)))
            {
                throw new InvalidDataException("Das Kennwort passt nicht zu diesem Archiv — der Pruefwert des Krypt-Kopfs stimmt nicht.");
            }

            var abzug = new MemoryStream();
            // The crypt header itself is not copied, so the result reads as an archive without a
            // type-4 header.
            abzug.Write(daten.Slice(0, 8)); // die Signatur selbst ist unverschlüsselt
            int p = hinterKopf;
            int saetze = 0;
            // Every encrypted header starts with its own 16-byte vector, so less than one block
            // left means nothing more to read.
            while (p + Block <= daten.Length)
            {
                if (++saetze > HoechstensSaetze)
                {
                    throw new InvalidDataException("Das RAR5-Archiv hat unglaubwuerdig viele Kopfsaetze.");
                }
                byte[]? klar = EntschluesselnBisKopfVollstaendig(daten, p, schluessel, out int kopfLaenge);
                if (klar is null)
                {
                    break;
                }
                abzug.Write(klar.AsSpan(0, kopfLaenge));
                var (typ, nutzLaenge) = KopfAngaben(klar.AsSpan(0, kopfLaenge));

                // The ciphertext is padded to whole blocks. Example: a kopfLaenge of 37 is stored
                // as 48 bytes, so the payload starts at p + 16 + 48.
                int ausgerichtet = (kopfLaenge + Block - 1) / Block * Block;
                int nutzAnfang = p + Block + ausgerichtet;
                // LiesVint here can return a negative value. The sum is formed in long, so an
                // out-of-range payload cannot hide behind an overflow.
                if (nutzLaenge < 0 || nutzAnfang < 0 || nutzAnfang + nutzLaenge > daten.Length)
                {
                    throw new InvalidDataException("Ein Kopfsatz des verschluesselten Archivs nennt Nutzdaten ausserhalb der Datei.");
                }
                if (nutzLaenge > 0)
                {
                    // Die Nutzdaten werden unverändert übernommen.
                    abzug.Write(daten.Slice(nutzAnfang, (int)nutzLaenge));
                }
                // Payload bytes follow the unpadded header directly in the result, so offsets read
                // from the returned buffer refer to it, not to daten.
                p = (int)(nutzAnfang + nutzLaenge);
                // The end header is still copied. Anything after it is dropped.
                if (typ == TypEnde)
                {
                    break;
                }
            }
            // Running out of whole blocks, or a header that never completes, also ends the loop
            // and returns what was gathered.
            return abzug.ToArray();
        }

        /// <summary>Entschlüsselt aus einer Startposition Blockweise, bis der Kopfsatz lückenlos da ist.</summary>
        private static byte[]? EntschluesselnBisKopfVollstaendig(ReadOnlySpan<byte> daten, int p, byte[] schluessel, out int kopfLaenge)
        {
            kopfLaenge = 0;
            byte[] iv = daten.Slice(p, Block).ToArray();
            int anfang = p + Block;
            // Only whole blocks count. A trailing partial block is never decrypted.
            int vorhanden = ((daten.Length - anfang) / Block) * Block;
            if (vorhanden < Block)
            {
                return null;
            }
            using var aes = Aes.Create();
            aes.Key = schluessel;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            // No padding is removed here. The bytes after kopfLaenge in the last block are cut off
            // by the caller.
            aes.Padding = PaddingMode.None;
            using ICryptoTransform transform = aes.CreateDecryptor();
            var klar = new byte[vorhanden];
            int aufgenommen = 0;
            while (aufgenommen < vorhanden)
            {
                // Häppchenweise: anders als die einzelner Dateien muß die Länge des Kopfsatzes
                // erst aus dem ersten entschlüsselten Block gelesen werden — erst dann steht fest,
                // wie viel vom Archiv mitgelesen werden muß.
                int stueck = Math.Min(4 * Block, vorhanden - aufgenommen);
                // The same decryptor is reused, so CBC chaining carries over from one chunk to the
                // next.
                transform.TransformBlock(daten.Slice(anfang + aufgenommen, stueck).ToArray(), 0, stueck, klar, aufgenommen);
                aufgenommen += stueck;
                int laenge = KopfLaenge(klar.AsSpan(0, aufgenommen));
                // klar has room for all remaining blocks, but only the first aufgenommen bytes are
                // decrypted so far.
                if (laenge > 0 && laenge <= aufgenommen)
                {
                    kopfLaenge = laenge;
                    return klar;
                }
                // A declared length that still fits the remaining blocks just means more chunks
                // are needed.
                if (laenge > vorhanden)
                {
                    throw new InvalidDataException("Ein Kopfsatz des verschluesselten Archivs ist laenger als der Rest der Datei.");
                }
            }
            return null;
        }

        /// <summary>Länge des entschlüsselten Kopfsatzes; 0 bedeutet „noch nicht beurteilbar".</summary>
        private static int KopfLaenge(ReadOnlySpan<byte> klar)
        {
            // Needs the 4-byte CRC and at least one byte of the size.
            if (klar.Length < 5)
            {
                return 0;
            }
            int p = 4; // Prüfsumme
            long groesse = LiesVintVorsichtig(klar, ref p);
            // The size vint runs past what has been decrypted so far.
            if (groesse < 0)
            {
                return 0;
            }
            // CRC, size field and the counted bytes together. Example: a one-byte size of 33 ends
            // at offset 5, giving 38.
            long gesamt = p + groesse;
            return gesamt > 0 && gesamt <= int.MaxValue ? (int)gesamt : 0;
        }

        /// <summary>Satzart und Nutzdatenlänge aus einem entschlüsselten Kopfsatz.</summary>
        private static (long Typ, long NutzLaenge) KopfAngaben(ReadOnlySpan<byte> kopf)
        {
            int p = 4;
            LiesVint(kopf, ref p); // Kopfgröße
            long typ = LiesVint(kopf, ref p);
            long kz = LiesVint(kopf, ref p);
            // Bit 0x1 announces an extra-area size, which is read only to get past it.
            if ((kz & 0x1) != 0)
            {
                LiesVint(kopf, ref p);
            }
            long nutz = (kz & 0x2) != 0 ? LiesVint(kopf, ref p) : 0;
            return (typ, nutz);
        }

        /// <summary>Zahl veränderlicher Länge — am Pufferende bricht sie ohne Ausnahme mit dem bisher gelesenen Wert ab.</summary>
        private static long LiesVint(ReadOnlySpan<byte> daten, ref int p)
        {
            // Seven bits per byte, low group first, and a set top bit means another byte follows.
            // Example: 0x81 0x01 is 129. At most ten bytes are read, and the cast may yield a
            // negative value.
            ulong wert = 0;
            int shift = 0;
            while (p < daten.Length && shift <= 63)
            {
                byte b = daten[p++];
                wert |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return (long)wert;
                }
                shift += 7;
            }
            return (long)wert;
        }

        private static long LiesVintVorsichtig(ReadOnlySpan<byte> daten, ref int p)
        {
            ulong wert = 0;
            int shift = 0;
            while (p < daten.Length && shift <= 63)
            {
                byte b = daten[p++];
                wert |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return (long)wert;
                }
                shift += 7;
            }
            // -1 marks a vint that ran out of data or went past ten bytes, so the caller can wait
            // for more blocks.
            return -1;
        }
    }
}
