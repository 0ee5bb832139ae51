using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using AlnoTo.Krypto.Alt;

namespace AlnoTo.Pdf.Security;

/// <summary>
/// Statische Helfer des Standard-Sicherheitshandlers (Verschlüsselung/Entschlüsselung): Schlüsselableitung (Algorithmen 2 und 2.B, Abschnitt 7.6.4.3 von ISO 32000-2) und die zugrundeliegende Chiffrierung. Gemeinsam benutzt von <see cref="StandardSecurityHandler"/> (Entschlüsseln) und <see cref="StandardSecurityEncryptor"/> (Verschlüsseln).
/// </summary>
internal static class StandardSecurityCrypto
{
    /// <summary>Feste Auffüllbytefolge des Standard-Sicherheitshandlers (32 Byte); von <see cref="PadPassword"/> und <see cref="ComputeUserEntryR3R4"/> benutzt.</summary>
    internal static ReadOnlySpan<byte> LegacyPadding => new byte[]
    {
        0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
        0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A,
    };

    /// <summary>
    /// Legt das Klarpasswort wie bei 7.6.4.3.2 von ISO 32000-2 an: auf 32 Bytes verkürzt bzw. mit dem festen Satz aufgefüllt.
    /// </summary>
    internal static void PadPassword(string password, Span<byte> destination)
    {
        // Each char is cast to one byte and at most 32 are kept, so a longer password is cut and
        // an empty one yields the padding bytes alone.
        Span<byte> decoded = stackalloc byte[Math.Min(password.Length, 32)];
        for (var i = 0; i < decoded.Length; i++)
        {
            decoded[i] = (byte)password[i];
        }

        decoded.CopyTo(destination);

        // Padding fills only the remaining slots, so a 5-character password takes padding bytes 0
        // to 26.
        for (var i = decoded.Length; i < 32; i++)
        {
            destination[i] = LegacyPadding[i - decoded.Length];
        }
    }

    /// <summary>
    /// Leitet den Dateischlüssel aus Passwort, O, P, erster ID und Schlüssellänge ab (Algorithmus 2 von 7.6.4.3.2 ISO 32000-2).
    /// </summary>
    internal static byte[] ComputeFileKey(string password, ReadOnlySpan<byte> o, int p, ReadOnlySpan<byte> firstId, int r, int keyLength, bool encryptMetadata)
    {
        Span<byte> padded = stackalloc byte[32];
        PadPassword(password, padded);
        return ComputeFileKeyFromPadded(padded, o, p, firstId, r, keyLength, encryptMetadata);
    }

    /// <summary>
    /// Wie <see cref="ComputeFileKey"/>, nimmt aber schon aufgefülltes Passwort.
    /// </summary>
    internal static byte[] ComputeFileKeyFromPadded(ReadOnlySpan<byte> paddedPassword, ReadOnlySpan<byte> o, int p, ReadOnlySpan<byte> firstId, int r, int keyLength, bool encryptMetadata)
    {
        var material = new List<byte>(96);
        material.AddRange(paddedPassword.ToArray());
        // Only the first 32 bytes of O enter the hash, so a longer O leaves the key unchanged.
        material.AddRange(o.Slice(0, Math.Min(32, o.Length)).ToArray());
        // P is added low byte first; for P = -3904 the bytes are C0 F0 FF FF.
        material.Add((byte)p);
        material.Add((byte)(p >> 8));
        material.Add((byte)(p >> 16));
        material.Add((byte)(p >> 24));
        material.AddRange(firstId.ToArray());
        // The four 0xFF bytes are added only from revision 4 on and only when metadata stays
        // unencrypted; changing this condition changes the derived key.
        if (r >= 4 && !encryptMetadata)
        {
            material.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
        }

        var hash = Md5.Hash(material.ToArray());
        // Revision 2 keeps the single hash; from revision 3 on, the first keyLength bytes are
        // rehashed 50 times. keyLength must not exceed 16, the MD5 length, or the range slice
        // throws.
        if (r >= 3)
        {
            for (var i = 0; i < 50; i++)
            {
                hash = Md5.Hash(hash[..keyLength]);
            }
        }

        return hash[..keyLength];
    }

    /// <summary>
    /// Leitet den Objektschlüssel ab: Dateischlüssel + Objekt- und Erzeugungsnummer (5 Byte), bei AES zusätzlich die 4-Byte-Konstante "sAlT"; per Md5 gehasht und auf höchstens 16 Byte gekürzt (Algorithmus 1 von ISO 32000-1).
    /// </summary>
    internal static byte[] ComputeObjectKey(byte[] fileKey, int objectNumber, int generation, bool aes)
    {
        var material = new List<byte>(fileKey.Length + 9);
        material.AddRange(fileKey);
        // Only the low three bytes of the object number and the low two bytes of the generation
        // are used, least significant first.
        material.Add((byte)objectNumber);
        material.Add((byte)(objectNumber >> 8));
        material.Add((byte)(objectNumber >> 16));
        material.Add((byte)generation);
        material.Add((byte)(generation >> 8));
        if (aes)
        {
            material.AddRange(new byte[] { 0x73, 0x41, 0x6C, 0x54 });
        }

        var hash = Md5.Hash(material.ToArray());
        // Example: a 5-byte file key gives a 10-byte object key, and a 16-byte file key gives 16.
        var length = Math.Min(fileKey.Length + 5, 16);
        return hash[..length];
    }

    /// <summary>
    /// Berechnet den U-Eintrag für Revision 3 und 4 (Algorithmus 5 von ISO 32000-2): Md5 über den festen Auffüllsatz plus die erste ID, danach in 20 RC4-Durchläufen verschlüsselt; zurückgegeben werden die 16 Byte, die zur Prüfung reichen.
    /// </summary>
    internal static byte[] ComputeUserEntryR3R4(byte[] fileKey, ReadOnlySpan<byte> firstId)
    {
        var material = new List<byte>(48);
        material.AddRange(LegacyPadding.ToArray());
        material.AddRange(firstId.ToArray());
        var hash = Md5.Hash(material.ToArray());
        var data = Rc4.Wandle(fileKey, hash);
        // The first pass uses the file key unchanged; passes 1 to 19 use every key byte XORed with
        // the pass number.
        Span<byte> step = stackalloc byte[fileKey.Length];
        for (var i = 1; i <= 19; i++)
        {
            for (var b = 0; b < fileKey.Length; b++) step[b] = (byte)(fileKey[b] ^ i);
            data = Rc4.Wandle(step, data);
        }

        return data.AsSpan(0, 16).ToArray();
    }

    /// <summary>
    /// Leitet den RC4-Schlüssel des Eigentümers für Revision 2 bis 4 ab (Algorithmus 3 Schritte 1 bis 4 von 7.6.4.3.3 ISO 32000-2): Md5 des aufgefüllten Eigentümerpassworts, ab Revision 3 noch 50-mal nachgehasht, gekürzt auf Schlüssellänge.
    /// </summary>
    internal static byte[] ComputeOwnerRc4Key(string ownerPassword, int r, int keyLength)
    {
        Span<byte> passwordPadded = stackalloc byte[32];
        PadPassword(ownerPassword, passwordPadded);
        var hash = Md5.Hash(passwordPadded.ToArray());
        if (r >= 3)
        {
            for (var i = 0; i < 50; i++)
            {
                hash = Md5.Hash(hash[..keyLength]);
            }
        }

        return hash[..keyLength];
    }

    /// <summary>
    /// Holt das aufgefüllte Benutzerpasswort aus dem O-Eintrag (Algorithmus 3 Abschnitt 7.6.4.3.3 von ISO 32000-2): Eigentümer-RC4-Schlüssel entschlüsselt rückwärts, bis das aufgefüllte Benutzerpasswort wieder sichtbar wird.
    /// </summary>
    internal static byte[] RecoverPaddedUserPassword(ReadOnlySpan<byte> ownerRc4Key, ReadOnlySpan<byte> o, int r)
    {
        // Erste 32 Byte von O sind das gewandelte Benutzerpasswort unter dem Eigentümer-RC4-Schlüssel bei Revision 2, unter 20 Schlüsseln mit eigenem XOR-Byte bei Revision >= 3.
        var data = o.Slice(0, 32).ToArray();
        // Revision 2 needs one pass. From revision 3 on, the keys run from pass 19 down to the
        // unmodified key, the reverse of the order in ComputeUserEntryR3R4.
        if (r == 2)
        {
            return Rc4.Wandle(ownerRc4Key, data);
        }

        Span<byte> step = stackalloc byte[ownerRc4Key.Length];
        for (var i = 19; i >= 1; i--)
        {
            for (var b = 0; b < ownerRc4Key.Length; b++) step[b] = (byte)(ownerRc4Key[b] ^ i);
            data = Rc4.Wandle(step, data);
        }

        return Rc4.Wandle(ownerRc4Key, data);
    }

    /// <summary>
    /// Berechnet den Berechtigungswert <c>P</c> aus <see cref="PdfPermissions"/>: die Bits der Maske 3900 stammen aus den Berechtigungen, alle übrigen Bits außer den unteren zwei sind gesetzt.
    /// </summary>
    internal static int ComputePermissionValue(PdfPermissions permissions)
    {
        // & binds tighter than |, so this is (-4 & ~3900) | (permissions & 3900). With no
        // permissions P is -3904, with all mask bits set it is -4, and bits 0 and 1 are always
        // clear.
        return unchecked(-4 & ~3900 | (int)permissions & 3900);
    }

    /// <summary>
    /// Revision-6-Schlüsselableitung (Algorithmus 2.B von 7.6.4.3.3 ISO 32000-2).
    /// </summary>
    internal static byte[] Hash2B(byte[] password, byte[] k, ReadOnlySpan<byte> extra = default)
    {
        // The browser check comes first, so the error is raised before any AES or SHA object is
        // created.
        if (OperatingSystem.IsBrowser())
        {
            throw new PlatformNotSupportedException("AES ist im Browser nicht verfuegbar (die BCL hat es dort nicht); AES-verschluesselte PDFs lassen sich dort nicht oeffnen oder schreiben.");
        }
        // K1 = 64 x (Passwort + K + Zusatz), mit AES-CBC ohne Auffüllung verschlüsselt (Schlüssel und IV aus K); die Summe der ersten 16 Byte modulo 3 wählt SHA-256/384/512. Mindestens 64 Runden, danach bis das letzte Byte höchstens Rundenzahl - 32 ist.
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        using var sha256 = SHA256.Create();
        using var sha384 = SHA384.Create();
        using var sha512 = SHA512.Create();
        int round = 0;
        while (true)
        {
            // k grows to 48 or 64 bytes after a SHA-384 or SHA-512 round, so the seed length
            // changes from round to round.
            var seed = new byte[password.Length + k.Length + extra.Length];
            password.CopyTo(seed, 0);
            k.CopyTo(seed, password.Length);
            extra.CopyTo(seed.AsSpan(password.Length + k.Length));
            // 64 copies make K1 a multiple of 16 bytes for any seed length, which AES without
            // padding requires.
            var k1 = new byte[seed.Length * 64];
            for (var i = 0; i < 64; i++)
            {
                seed.CopyTo(k1, i * seed.Length);
            }

            // Only the first 32 bytes of k serve as AES-128 key and IV, whichever hash produced k.
            aes.Key = k[..16];
            aes.IV = k[16..32];
            byte[] e;
            using (var encryptor = aes.CreateEncryptor())
            {
                e = encryptor.TransformFinalBlock(k1, 0, k1.Length);
            }

            // Because 256 leaves remainder 1 modulo 3, this byte sum modulo 3 equals the first 16
            // bytes read as one big-endian number modulo 3.
            var sum = 0;
            for (var i = 0; i < 16; i++)
            {
                sum += e[i];
            }

            k = (sum % 3) switch
            {
                0 => sha256.ComputeHash(e),
                1 => sha384.ComputeHash(e),
                _ => sha512.ComputeHash(e),
            };

            round++;
            // round is already incremented, so the first check compares against 32. Since the last
            // byte never exceeds 255, the loop ends by round 287 at the latest.
            if (round >= 64 && e[^1] <= round - 32)
            {
                break;
            }
        }

        // k can be 48 or 64 bytes long here; only the first 32 bytes are the result.
        return k[..32];
    }

    /// <summary>
    /// SHA-256 über Passwort, Salz und Zusatz; bei Revision 5 direkt zurückgegeben, sonst mit <see cref="Hash2B"/> weiter abgeleitet (7.6.4.3.3 ISO 32000-2).
    /// </summary>
    internal static byte[] HashAes256(byte[] password, ReadOnlySpan<byte> salt, int r, ReadOnlySpan<byte> extra = default)
    {
        using var sha256 = SHA256.Create();
        var seed = new byte[password.Length + salt.Length + extra.Length];
        password.CopyTo(seed, 0);
        salt.CopyTo(seed.AsSpan(password.Length));
        extra.CopyTo(seed.AsSpan(password.Length + salt.Length));
        var k = sha256.ComputeHash(seed);
        // Revision 5 returns the plain SHA-256. Hash2B receives the password and extra again, not
        // the salted seed.
        return r == 5 ? k : Hash2B(password, k, extra);
    }

    /// <summary>
    /// Kodiert ein Passwort als UTF-8-Bytes.
    /// </summary>
    internal static byte[] PasswordBytes(string password) => System.Text.Encoding.UTF8.GetBytes(password);

    /// <summary>
    /// Entschlüsselt AES-CBC-Daten mit PKCS#7-Auffüllung; die ersten 16 Byte sind der IV (7.6.2 ISO 32000-2).
    /// </summary>
    internal static byte[] DecryptAesCbc(byte[] key, ReadOnlySpan<byte> data)
    {
        if (OperatingSystem.IsBrowser())
        {
            throw new PlatformNotSupportedException("AES ist im Browser nicht verfuegbar (die BCL hat es dort nicht); AES-verschluesselte PDFs lassen sich dort nicht oeffnen oder schreiben.");
        }

        // The data must hold at least one IV block plus one cipher block, and only whole blocks
        // after the IV; this also rejects empty data.
        if (data.Length < 32 || (data.Length - 16) % 16 != 0)
        {
            throw new InvalidDataException("AES-Chiffretext hat eine ungueltige Laenge.");
        }

        var iv = data.Slice(0, 16).ToArray();
        var ciphertext = data.Slice(16).ToArray();
        try
        {
            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var decryptor = aes.CreateDecryptor();
            return decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
        }
        catch (CryptographicException ex)
        {
            // A wrong key or broken padding surfaces as InvalidDataException, the same type the
            // length check throws.
            throw new InvalidDataException("AES-Entschluesselung fehlgeschlagen.", ex);
        }
    }

    /// <summary>
    /// Verschlüsselt mit AES-CBC (PKCS#7) und stellt den IV voran (7.6.2 ISO 32000-2) - Gegenstück zu <see cref="DecryptAesCbc"/>.
    /// </summary>
    internal static byte[] EncryptAesCbcWithPrependedIv(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> data)
    {
        if (OperatingSystem.IsBrowser())
        {
            throw new PlatformNotSupportedException("AES ist im Browser nicht verfuegbar (die BCL hat es dort nicht); AES-verschluesselte PDFs lassen sich dort nicht oeffnen oder schreiben.");
        }

        try
        {
            using var aes = Aes.Create();
            // A key or IV of the wrong size makes the setter throw CryptographicException, which
            // is rethrown as InvalidDataException.
            aes.Key = key;
            aes.IV = iv.ToArray();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var encryptor = aes.CreateEncryptor();
            var plain = data.ToArray();
            var encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            // Output is the IV plus the padded ciphertext: 20 bytes give 16 + 32 = 48, and empty
            // data gives 16 + 16 = 32.
            var output = new byte[16 + encrypted.Length];
            iv.CopyTo(output.AsSpan(0, 16));
            encrypted.CopyTo(output.AsSpan(16));
            return output;
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException("AES-Verschluesselung fehlgeschlagen.", ex);
        }
    }

    /// <summary>
    /// Verschlüsselt mit AES-CBC ohne Auffüllung; der IV wird nicht vorangestellt.
    /// </summary>
    internal static byte[] EncryptAesCbcNoPadding(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> data)
    {
        if (OperatingSystem.IsBrowser())
        {
            throw new PlatformNotSupportedException("AES ist im Browser nicht verfuegbar (die BCL hat es dort nicht); AES-verschluesselte PDFs lassen sich dort nicht oeffnen oder schreiben.");
        }

        try
        {
            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv.ToArray();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            using var encryptor = aes.CreateEncryptor();
            var plain = data.ToArray();
            // Without padding, the data length must be a multiple of 16; otherwise the transform
            // fails and the failure is rethrown as InvalidDataException.
            return encryptor.TransformFinalBlock(plain, 0, plain.Length);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException("AES-Verschluesselung fehlgeschlagen.", ex);
        }
    }

    /// <summary>
    /// Verschlüsselt mit AES-ECB ohne Auffüllung.
    /// </summary>
    internal static byte[] EncryptAesEcbNoPadding(byte[] key, ReadOnlySpan<byte> data)
    {
        if (OperatingSystem.IsBrowser())
        {
            throw new PlatformNotSupportedException("AES ist im Browser nicht verfuegbar (die BCL hat es dort nicht); AES-verschluesselte PDFs lassen sich dort nicht oeffnen oder schreiben.");
        }

        try
        {
            using var aes = Aes.Create();
            aes.Key = key;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            using var encryptor = aes.CreateEncryptor();
            var plain = data.ToArray();
            // Without padding, the input must be whole 16-byte blocks; Perms is exactly one block.
            return encryptor.TransformFinalBlock(plain, 0, plain.Length);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException("AES-Verschluesselung fehlgeschlagen.", ex);
        }
    }
}
