using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Wellavik.PDFTools.Archives.Zip;

/// <summary>
/// WinZip-AES (WinZip AE-1/AE-2, Encryption Method 99): AES im Zaehlermodus plus HMAC-SHA1.
///
/// Der Datenstrom hat den Aufbau <c>Salt | Passwort-Pruefsumme | Chiffretext | Auth-Code</c>.
/// Der Schluessel kommt aus PBKDF2-SHA1 mit 1000 Runden ueber Salt und Passwort; er wird geteilt in
/// den AES-Schluessel, den HMAC-Schluessel und die zwei Pruefsummen-Bytes.
/// </summary>
internal static class WinZipAes
{
    private const int Iterations = 1000;
    private const int AuthCodeLength = 10;
    private const int VerifierLength = 2;

    public static int GetSaltLength(byte strength) => strength switch
    {
        1 => 8,   // AES-128
        2 => 12,  // AES-192
        3 => 16,  // AES-256
        _ => throw new NotSupportedException($"Nicht unterstuetzte AES-Staerke {strength}."),
    };

    public static int GetKeyLength(byte strength) => strength switch
    {
        1 => 16,
        2 => 24,
        3 => 32,
        _ => throw new NotSupportedException($"Nicht unterstuetzte AES-Staerke {strength}."),
    };

    /// <summary>Entschluesselt einen WinZip-AES-Datenstrom und prueft Passwort-Pruefsumme und HMAC-Auth-Code.</summary>
    public static byte[] Decrypt(ReadOnlySpan<byte> cipher, string password, byte strength)
    {
        ArgumentNullException.ThrowIfNull(password);
        var saltLen = GetSaltLength(strength);
        var keyLen = GetKeyLength(strength);
        // The minimum allows an empty body: salt, two verifier bytes and the ten-byte code.
        if (cipher.Length < saltLen + VerifierLength + AuthCodeLength)
        {
            throw new InvalidDataException("WinZip AES-Datenstrom ist zu kurz.");
        }
        var salt = cipher[..saltLen];
        var verifier = cipher.Slice(saltLen, VerifierLength);
        var body = cipher.Slice(saltLen + VerifierLength, cipher.Length - saltLen - VerifierLength - AuthCodeLength);
        var authCode = cipher[^AuthCodeLength..];

        // The derived bytes are the AES key, the HMAC key and the verifier, in that order. For
        // strength 3 that is 32 + 32 + 2 = 66 bytes.
        var derived = DeriveKeys(password, salt, keyLen);
        var aesKey = derived[..keyLen];
        var authKey = derived[keyLen..(2 * keyLen)];
        var expectedVerifier = derived.AsSpan(2 * keyLen, VerifierLength);

        // The two-byte check rejects most wrong passwords before the HMAC runs. About one in 65536
        // passes, and its HMAC key then almost surely fails to match.
        if (!CryptographicOperations.FixedTimeEquals(expectedVerifier, verifier))
        {
            throw new InvalidDataException("Falsches Passwort fuer WinZip-AES-Verschluesselung.");
        }
        // HMAC laeuft ueber die Chiffretextdaten ohne Salt, Pruefsumme und Auth-Code.
        var actualAuth = HMACSHA1.HashData(authKey, body)[..AuthCodeLength];
        if (!CryptographicOperations.FixedTimeEquals(actualAuth, authCode))
        {
            throw new InvalidDataException("HMAC-Authentifizierung fehlgeschlagen: Die verschluesselten Daten sind beschaedigt.");
        }
        return CryptCtr(body, aesKey);
    }

    /// <summary>Verschluesselt Daten im WinZip-AES-Aufbau mit einem frisch gewuerfelten Salt.</summary>
    public static byte[] Encrypt(ReadOnlySpan<byte> plain, string password, byte strength)
    {
        ArgumentNullException.ThrowIfNull(password);
        var saltLen = GetSaltLength(strength);
        var keyLen = GetKeyLength(strength);
        var salt = new byte[saltLen];
        // A fresh salt gives fresh keys on every call. Since the counter always starts at one,
        // repeating both salt and password would repeat the keystream.
        RandomNumberGenerator.Fill(salt);

        var derived = DeriveKeys(password, salt, keyLen);
        var aesKey = derived[..keyLen];
        var authKey = derived[keyLen..(2 * keyLen)];
        var verifier = derived.AsSpan(2 * keyLen, VerifierLength);

        var body = CryptCtr(plain, aesKey);
        var authCode = HMACSHA1.HashData(authKey, body);
        var result = new byte[saltLen + VerifierLength + body.Length + AuthCodeLength];
        salt.CopyTo(result, 0);
        verifier.CopyTo(result.AsSpan(saltLen));
        body.CopyTo(result.AsSpan(saltLen + VerifierLength));
        authCode.AsSpan(0, AuthCodeLength).CopyTo(result.AsSpan(result.Length - AuthCodeLength));
        return result;
    }

    /// <summary>PBKDF2-SHA1 liefert AES-Schluessel, HMAC-Schluessel und die zwei Pruefsummen-Bytes.</summary>
    private static byte[] DeriveKeys(string password, ReadOnlySpan<byte> salt, int keyLen)
    {
        // The password bytes are UTF-8, and a different encoding of the same string derives
        // different keys.
        var passphrase = Encoding.UTF8.GetBytes(password);
        var total = (2 * keyLen) + VerifierLength;
        return Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, Iterations, HashAlgorithmName.SHA1, total);
    }

    /// <summary>
    /// Der WinZip-Zaehlermodus zaehlt den ganzen 16-Byte-Zaehlerblock little-endian hoch, beginnend
    /// bei eins. Das ist keine Standard-Zaehlerfunktion; deshalb wird das AES-Blockchiffre im
    /// ECB-Modus direkt auf den eigenen Zaehlern ausgewertet.
    /// </summary>
    private static byte[] CryptCtr(ReadOnlySpan<byte> input, ReadOnlySpan<byte> aesKey)
    {
        using var aes = Aes.Create();
        aes.Mode = CipherMode.ECB;
        // There is no padding: a short last block uses only part of the keystream. The output
        // length equals the input length, and the same routine both encrypts and decrypts.
        aes.Padding = PaddingMode.None;
        aes.Key = aesKey.ToArray();
        using var encryptor = aes.CreateEncryptor();

        var output = new byte[input.Length];
        var counter = new byte[16];
        // This is counter value 1 in little-endian byte order.
        counter[0] = 1;
        var keystream = new byte[16];
        var produced = 0;
        while (produced < input.Length)
        {
            encryptor.TransformBlock(counter, 0, 16, keystream, 0);
            var chunk = Math.Min(16, input.Length - produced);
            for (var i = 0; i < chunk; i++)
            {
                output[produced + i] = (byte)(input[produced + i] ^ keystream[i]);
            }
            produced += chunk;
            // Zaehler little-endian um eins erhoehen.
            for (var i = 0; i < 16; i++)
            {
                // A carry runs into the next byte only when a byte wraps to zero, so value 255
                // becomes 256, stored as bytes 00 01 00 and so on.
                if (unchecked(++counter[i]) != 0)
                {
                    break;
                }
            }
        }
        return output;
    }
}
