using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Wellavik.PDFTools.Archives.Zip;

/// <summary>
/// Klassische PKWARE-Verschluesselung nach APPNOTE 6.3.x.
/// Drei 32-Bit-Schluessel werden mit dem reflektierten CRC-32 des Zwischenspeichers
/// modifiziert. 12 Bytes Zufallsheader plus Komprimierungsdaten werden byteweise verschmolzen.
/// </summary>
internal sealed class ZipCrypto {
    /// <summary>
    /// Poly is a constant, so it is already available when this static initializer builds the
    /// table.
    /// </summary>
    private static readonly uint[] CrcTable = ErzeugeTabelle();
    private const uint Poly = 0xEDB88320u;

    /// <summary>
    /// Every instance starts from these fixed keys. Encrypt and Decrypt advance the keys, so an
    /// instance continues its keystream and must not be reused for a second block.
    /// </summary>
    private uint _key0 = 0x12345678u;
    private uint _key1 = 0x23456789u;
    private uint _key2 = 0x34567890u;

    /// <summary>
    /// An empty password leaves the initial keys unchanged.
    /// </summary>
    public ZipCrypto(ReadOnlySpan<byte> password) {
        foreach (byte b in password) {
            UpdateKeys(b);
        }
    }

    /// <summary>Erzeugt eine Instanz aus einem Passwort-String (UTF-8 encodiert).</summary>
    public static ZipCrypto FromPassword(string password) {
        ArgumentNullException.ThrowIfNull(password);
        return new ZipCrypto(System.Text.Encoding.UTF8.GetBytes(password));
    }

    /// <summary>
    /// Aktualisiert die Schluessel unter Beruecksichtigung des eingegebenen Zeichens.
    /// </summary>
    private void UpdateKeys(byte b) {
        // key0 and key2 advance by one CRC-32 byte step, and key1 by a multiply-add that wraps
        // modulo 2^32.
        _key0 = CrcTable[(_key0 ^ b) & 0xFF] ^ (_key0 >> 8);
        _key1 = (_key1 + (_key0 & 0xFF)) * 0x08088405u + 1u;
        _key2 = CrcTable[(_key2 ^ (_key1 >>> 24)) & 0xFF] ^ (_key2 >> 8);
    }

    /// <summary>Entschluesselt ein Byte und aktualisiert anschliessend die Schluessel.</summary>
    private byte DecryptByte(byte cipher) {
        ushort temp = (ushort)(_key2 | 2);
        byte mask = (byte)((temp * (temp ^ 1)) >> 8);
        byte decrypted = (byte)(cipher ^ mask);
        UpdateKeys(decrypted);
        return decrypted;
    }

    /// <summary>
    /// The keys are updated with the plaintext byte, not the cipher byte, which keeps encryption
    /// and decryption in the same key state.
    /// </summary>
    private byte EncryptByte(byte plain) {
        ushort temp = (ushort)(_key2 | 2);
        byte mask = (byte)((temp * (temp ^ 1)) >> 8);
        byte cipher = (byte)(plain ^ mask);
        UpdateKeys(plain);
        return cipher;
    }

    /// <summary>
    /// Entschluesselt einen verschluesselten Datenblock. Die ersten 12 Bytes werden als
    /// Header behandelt und ihr Pruefbyte wird gegen <paramref name="expectedVerifier"/>
    /// abgeprueft. Danach folgen die eigentlichen Nutzdaten.
    /// </summary>
    public byte[] Decrypt(ReadOnlySpan<byte> cipher, byte expectedVerifier) {
        // Each entry starts with a 12-byte encrypted header, so shorter input cannot be valid.
        if (cipher.Length < 12) {
            throw new InvalidDataException("ZipCrypto-Header ist unvollstaendig (< 12 Bytes).");
        }

        Span<byte> header = stackalloc byte[12];
        for (int i = 0; i < 12; i++) {
            header[i] = DecryptByte(cipher[i]);
        }
        // Only one verifier byte is checked, so about 1 in 256 wrong passwords passes this check
        // and only fails later.
        if (header[11] != expectedVerifier) {
            throw new InvalidDataException(
                $"Falsches Passwort fuer ZipCrypto: Header-Pruefbyte 0x{header[11]:X2} stimmt nicht mit 0x{expectedVerifier:X2} ueberein.");
        }

        var result = new byte[cipher.Length - 12];
        for (int i = 0; i < result.Length; i++) {
            result[i] = DecryptByte(cipher[12 + i]);
        }
        return result;
    }

    /// <summary>
    /// Verschluesselt einen Datenblock. Es wird ein Zufallsheader der Laenge 12 erzeugt,
    /// dessen letztes Byte dem uebergebenen Pruefbyte entspricht.
    /// </summary>
    public byte[] Encrypt(ReadOnlySpan<byte> plain, byte verifier) {
        var result = new byte[12 + plain.Length];
        var zufallsHeader = new byte[12];
        // Eleven random bytes are followed by the verifier, and the header is encrypted before the
        // data so it changes the keystream for every payload byte.
        RandomNumberGenerator.Fill(zufallsHeader.AsSpan(0, 11));
        zufallsHeader[11] = verifier;

        for (int i = 0; i < 12; i++) {
            result[i] = EncryptByte(zufallsHeader[i]);
        }

        for (int i = 0; i < plain.Length; i++) {
            result[12 + i] = EncryptByte(plain[i]);
        }

        return result;
    }

    /// <summary>Erzeugt die 256er CRC-32-Tabelle (reflektiert, Polynom 0xEDB88320).</summary>
    private static uint[] ErzeugeTabelle() {
        var tabelle = new uint[256];
        // Each entry is the reflected CRC of byte i after 8 shift and XOR rounds. For example,
        // entry 1 is 0x77073096.
        for (uint i = 0; i < 256; i++) {
            uint komprimierter = i;
            for (int bit = 0; bit < 8; bit++) {
                komprimierter = (komprimierter & 1u) != 0u
                    ? Poly ^ (komprimierter >> 1)
                    : komprimierter >> 1;
            }
            tabelle[i] = komprimierter;
        }
        return tabelle;
    }
}
