using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Wellavik.PDFTools.Archives.SevenZip;

/// <summary>
/// Die Schluesselableitung, das Ver- und das Entschluesseln des <b>7-Zip-AES-Verfahrens 7z/AES-256 (SHA-256)</b> nach
/// <c>Archive/7z/7zAes.cpp</c>.
/// </summary>
internal static class SevenZipAes
{
    /// <summary>
    /// Die hoechste zulaessige Rundenzahl. Mehr wiederholte SHA-256-Runden koennen auch ein winziges Archiv zu einer
    /// stundenlangen Rechnung machen; ein solches Archiv scheitert mit <see cref="NotSupportedException"/>.
    /// </summary>
    private const int RundenHoechstens = 24;

    /// <summary>Die Rundenzahl, bei der der Schluessel ohne Hash aus Salz und Passwort zusammengesetzt wird.</summary>
    private const int OhneAbleitung = 0b111_111;

    /// <summary>Die Rundenzahl, mit der das Programm selbst verschluesselt.</summary>
    public const int VorgabeRunden = 19;

    /// <summary>Entschluesselt einen AES-256-7z-Strom nach seinen Eigenschaftsbytes und dem Passwort.</summary>
    /// <remarks>
    /// Aus den Eigenschaftsbytes werden Rundenzahl, Salz und Startwert gelesen, daraus und aus dem Passwort der
    /// Schluessel abgeleitet; entschluesselt wird in AES-256-CBC ohne Polsterung, weil der Strom ein Vielfaches von
    /// 16 Bytes sein muss.
    /// </remarks>
    public static byte[] Entschluessele(ReadOnlySpan<byte> eigenschaften, ReadOnlySpan<byte> daten,
        string passwort)
    {
        (int runden, byte[] salz, byte[] startwert) = LiesEigenschaften(eigenschaften);
        // The length is checked before the key is derived, so a malformed length fails at once
        // instead of after up to 2^24 hash rounds.
        if (daten.Length % 16 != 0)
            throw new InvalidDataException(
                $"7z: der verschluesselte Strom ist {daten.Length} Bytes lang und damit kein " +
                "Vielfaches der AES-Blockgroesse.");
        // Empty ciphertext returns an empty result without deriving a key.
        if (daten.Length == 0) return Array.Empty<byte>();
        byte[] schluessel = LeiteSchluesselAb(runden, salz, passwort);
        try
        {
            using Aes aes = Aes.Create();
            aes.Key = schluessel;
            aes.IV = startwert;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            using ICryptoTransform t = aes.CreateDecryptor();
            byte[] roh = new byte[daten.Length];
            t.TransformBlock(daten.ToArray(), 0, daten.Length, roh, 0);
            return roh;
        }
        catch (CryptographicException ausnahme)
        {
            // With no padding there is nothing to verify, so a wrong password yields garbage bytes
            // and does not land here; only failures of the transform itself are wrapped.
            throw new InvalidDataException("7z: der verschluesselte Strom liess sich nicht entschluesseln.", ausnahme);
        }
    }

    /// <summary>
    /// Verschluesselt einen Strom nach 7z/AES-256 (SHA-256) und liefert die Eigenschaftsbytes dazu zusammen
    /// mit den verschluesselten Bytes.
    /// </summary>
    public static (byte[] Eigenschaften, byte[] Daten) Verschluessele(ReadOnlySpan<byte> daten, string passwort,
        int runden = VorgabeRunden)
    {
        ArgumentNullException.ThrowIfNull(passwort);
        // The range 0–24 excludes 0x3F, so written archives always use the hashed derivation.
        ArgumentOutOfRangeException.ThrowIfLessThan(runden, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(runden, RundenHoechstens);
        // 16 Bytes Salz, 16 Bytes Startwert.
        byte[] salz = RandomNumberGenerator.GetBytes(16);
        // Salt and IV are fresh random bytes on each call; both go into the properties so the
        // reader can derive the same key.
        byte[] startwert = RandomNumberGenerator.GetBytes(16);
        byte[] schluessel = LeiteSchluesselAb(runden, salz, passwort);
        // Der Strom wird mit Nullbytes zu einem Vielfachen von 16 ergaenzt; CBC ohne Polsterung verlangt es.
        int vielfaches = (daten.Length + 15) / 16 * 16;
        byte[] polster = new byte[vielfaches];
        daten.CopyTo(polster);
        using Aes aes = Aes.Create();
        aes.Key = schluessel;
        aes.IV = startwert;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        using ICryptoTransform t = aes.CreateEncryptor();
        byte[] ausgabe = new byte[vielfaches];
        // A zero-length input skips the transform and yields empty ciphertext.
        if (vielfaches > 0) t.TransformBlock(polster, 0, vielfaches, ausgabe, 0);
        // Die Eigenschaftsbytes: das erste Byte aus Runden und den Flaggen 0x80 (Salz belegt) und 0x40 (Startwert
        // belegt); als zweites Byte die Laenge des Salzes oben im Nibble (Salz-Groesse - 1) und die Startwert-Laenge
        // unten, stets 16 - 1 = 15. Dann das Salz, dann die 16 Startwert-Bytes.
        byte e0 = (byte)(runden | 0x80 | 0x40);
        byte e1 = (byte)(((salz.Length - 1) << 4) | (startwert.Length - 1));
        byte[] eigenschaften = new byte[2 + salz.Length + startwert.Length];
        eigenschaften[0] = e0;
        eigenschaften[1] = e1;
        salz.CopyTo(eigenschaften, 2);
        startwert.CopyTo(eigenschaften, 2 + salz.Length);
        return (eigenschaften, ausgabe);
    }

    private static (int Runden, byte[] Salz, byte[] Startwert) LiesEigenschaften(ReadOnlySpan<byte> eigenschaften)
    {
        if (eigenschaften.Length < 1)
            throw new InvalidDataException("7z: dem AES-Verfahren fehlen seine Eigenschaftsbytes.");
        byte e0 = eigenschaften[0];
        // The low six bits hold the rounds; 0x3F is the marker for the unhashed key.
        int runden = e0 & 0b111_111;
        int salzLaenge = 0;
        int startwertLaenge = 0;
        int stelle = 1;
        // Without either flag there is no second byte, the salt is empty and the IV stays all
        // zero.
        if ((e0 & 0xC0) != 0)
        {
            if (eigenschaften.Length < 2)
                throw new InvalidDataException("7z: dem AES-Verfahren fehlt die Laengenangabe.");
            byte e1 = eigenschaften[1];
            // Each flag bit adds one to its nibble, so a set flag with nibble 15 means 16 bytes.
            // The pair 0xD3, 0xFF gives a 16-byte salt and a 16-byte IV.
            salzLaenge = ((e0 >> 7) & 1) + (e1 >> 4);
            startwertLaenge = ((e0 >> 6) & 1) + (e1 & 0x0F);
            stelle = 2;
        }
        // This is checked before slicing, so a short property block throws InvalidDataException
        // and not an out-of-range error.
        if (stelle + salzLaenge + startwertLaenge > eigenschaften.Length)
            throw new InvalidDataException(
                "7z: Salz und Startwert des AES-Verfahrens reichen ueber die Eigenschaftsbytes hinaus.");
        byte[] salz = eigenschaften.Slice(stelle, salzLaenge).ToArray();
        byte[] startwert = new byte[16];
        // Ein kuerzerer Startwert wird mit Nullen auf 16 Bytes aufgefuellt.
        eigenschaften.Slice(stelle + salzLaenge, Math.Min(startwertLaenge, 16)).CopyTo(startwert);
        // The round limit is checked only after parsing; 0x3F passes because it involves no
        // hashing.
        if (runden > RundenHoechstens && runden != OhneAbleitung)
            throw new NotSupportedException(
                $"7z: das Archiv verlangt 2^{runden} Runden der Schluesselableitung. Das ist mehr, " +
                "als sich in vertretbarer Zeit rechnen laesst.");
        return (runden, salz, startwert);
    }

    /// <summary>
    /// Die Schluesselableitung wie in <c>7zAes.cpp</c>: das Passwort als UTF-16LE; bei <c>0x3F</c> Runden werden Salz
    /// und Passwort ohne Hash in die 32 Schluesselbytes geschrieben (der Rest bleibt null), sonst ist der Schluessel
    /// der SHA-256-Hash ueber <c>2^runden</c> Folgen aus Salz, Passwort und 64-Bit-Zaehler (little-endian).
    /// </summary>
    private static byte[] LeiteSchluesselAb(int runden, byte[] salz, string passwort)
    {
        // Encoding.Unicode is UTF-16 little-endian, and GetBytes adds no byte-order mark.
        byte[] utf16 = Encoding.Unicode.GetBytes(passwort);
        if (runden == OhneAbleitung)
        {
            byte[] schluessel = new byte[32];
            // The salt comes first, then as many password bytes as fit in 32. A 16-byte salt with
            // a 10-character password (20 bytes) keeps only the first 16 password bytes.
            int salzenStelle = Math.Min(salz.Length, 32);
            salz.AsSpan(0, salzenStelle).CopyTo(schluessel);
            int rest = Math.Min(utf16.Length, 32 - salzenStelle);
            if (rest > 0) utf16.AsSpan(0, rest).CopyTo(schluessel.AsSpan(salzenStelle));
            return schluessel;
        }
        using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] zaehler = new byte[8];
        long runde = 1L << runden;
        // This is one SHA-256 over the concatenation of all rounds, not a hash of a hash. 19
        // rounds mean 524288 repetitions and 24 mean 16777216.
        for (long i = 0; i < runde; i++)
        {
            sha.AppendData(salz);
            sha.AppendData(utf16);
            // The counter is the round index counting from 0, written as 8 bytes little-endian.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(zaehler, (ulong)i);
            sha.AppendData(zaehler);
        }
        return sha.GetHashAndReset();
    }
}
