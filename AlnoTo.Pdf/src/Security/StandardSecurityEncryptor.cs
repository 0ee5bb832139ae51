using AlnoTo.Pdf.Objects;

using System.Security.Cryptography;

namespace AlnoTo.Pdf.Security;

/// <summary>
/// Standard-Sicherheitshandler Version 5, Revision 6 (AESV3, AES-256, Algorithmus 2.B aus 7.6.4.3.3 ISO 32000-2) zum Verschlüsseln per <see cref="PdfEncryption"/>.
/// </summary>
/// <remarks>
/// <para>
/// Der Dateischlüssel wird zufällig erzeugt (32 Byte); Benutzer- und Eigentümerpasswort werden in U/UE und O/OE eingetragen. Crypt-Filter AESV3 als StdCF, <c>StmF</c>/<c>StrF</c> StdCF, <c>EncryptMetadata</c> true; jeder String und Stream erhält einen zufälligen IV, der nach 7.6.2 ISO 32000-2 vorangestellt wird.
/// </para>
/// </remarks>
internal sealed class StandardSecurityEncryptor : ISecurityEncryptor
{
    private readonly byte[] _fileKey;
    private readonly int _permissionValue;
    private readonly byte[] _o;
    private readonly byte[] _u;
    private readonly byte[] _oe;
    private readonly byte[] _ue;
    private readonly byte[] _perms;

    private StandardSecurityEncryptor(byte[] fileKey, int permissionValue, byte[] o, byte[] u, byte[] oe, byte[] ue, byte[] perms)
    {
        this._fileKey = fileKey;
        this._permissionValue = permissionValue;
        this._o = o;
        this._u = u;
        this._oe = oe;
        this._ue = ue;
        this._perms = perms;
    }

    /// <summary>
    /// Erzeugt einen Verschlüsseler aus den Verschlüsselungsoptionen: zufälliger Dateischlüssel, O, U, OE, UE und Perms.
    /// </summary>
    internal static StandardSecurityEncryptor Create(PdfEncryption options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Zufälliger 32-Byte-Dateischlüssel; er wird über UE und OE an die Passwörter gebunden.
        var fileKey = RandomNumberGenerator.GetBytes(32);
        // The same value goes into P and into the encrypted copy inside Perms, which keeps the two
        // consistent.
        var permissionValue = StandardSecurityCrypto.ComputePermissionValue(options.Permissions);
        var userPasswordBytes = StandardSecurityCrypto.PasswordBytes(options.UserPassword);
        // Without an owner password, the user password also serves as owner password, so both
        // unlock the same file key.
        var ownerPasswordBytes = StandardSecurityCrypto.PasswordBytes(options.OwnerPassword ?? options.UserPassword);
        // U must be built before O, because both owner hashes take the full 48-byte U as extra
        // input.
        var u = BuildUserAuthorization(userPasswordBytes, out var ue, fileKey);
        var o = BuildOwnerAuthorization(ownerPasswordBytes, u, out var oe, fileKey);
        var perms = BuildPerms(fileKey, permissionValue);
        return new StandardSecurityEncryptor(fileKey, permissionValue, o, u, oe, ue, perms);
    }

    /// <summary>
    /// Baut das Verschlüsselungswörterbuch.
    /// </summary>
    PdfDictionary ISecurityEncryptor.BuildEncryptDictionary() => this.BuildEncryptDictionary();

    internal PdfDictionary BuildEncryptDictionary()
    {
        // Length here is in bytes (32), while the top-level Length is in bits (256).
        var cryptFilter = new PdfDictionary
        {
            ["CFM"] = new PdfName("AESV3"),
            ["Length"] = new PdfInteger(32),
        };
        var cryptFilters = new PdfDictionary
        {
            ["StdCF"] = cryptFilter,
        };
        return new PdfDictionary
        {
            ["Filter"] = new PdfName("Standard"),
            ["V"] = new PdfInteger(5),
            ["R"] = new PdfInteger(6),
            ["Length"] = new PdfInteger(256),
            ["P"] = new PdfInteger(this._permissionValue),
            ["O"] = new PdfString(this._o, false),
            ["U"] = new PdfString(this._u, false),
            ["OE"] = new PdfString(this._oe, false),
            ["UE"] = new PdfString(this._ue, false),
            ["Perms"] = new PdfString(this._perms, false),
            ["CF"] = cryptFilters,
            ["StmF"] = new PdfName("StdCF"),
            ["StrF"] = new PdfName("StdCF"),
            ["EncryptMetadata"] = PdfBoolean.True,
        }

        ;
    }

    /// <summary>
    /// AESV3 encrypts with the file key itself, so object and generation numbers are ignored.
    /// </summary>
    internal byte[] EncryptString(ReadOnlySpan<byte> data, int objectNumber, int generation) => this.Encrypt(data);

    /// <summary>
    /// Verschlüsselt eine Zeichenkette; Objekt- und Erzeugungsnummer werden bei AESV3 nicht benutzt.
    /// </summary>
    byte[] ISecurityEncryptor.EncryptString(ReadOnlySpan<byte> data, int objectNumber, int generation) => this.EncryptString(data, objectNumber, generation);

    internal byte[] EncryptStream(ReadOnlySpan<byte> data, int objectNumber, int generation) => this.Encrypt(data);

    byte[] ISecurityEncryptor.EncryptStream(ReadOnlySpan<byte> data, int objectNumber, int generation) => this.EncryptStream(data, objectNumber, generation);

    private byte[] Encrypt(ReadOnlySpan<byte> data)
    {
        // A fresh IV per call makes equal plaintexts encrypt differently; each result is 16 bytes
        // longer than the padded data.
        var iv = RandomNumberGenerator.GetBytes(16);
        return StandardSecurityCrypto.EncryptAesCbcWithPrependedIv(this._fileKey, iv, data);
    }

    /// <summary>
    /// Baut den Benutzereintrag <c>U</c> (48 Byte, 7.6.4.3.3 Algorithmus 8 ISO 32000-2) und den verschlüsselten Dateischlüssel <c>UE</c>.
    /// </summary>
    private static byte[] BuildUserAuthorization(byte[] userPasswordBytes, out byte[] ue, byte[] fileKey)
    {
        var validationSalt = RandomNumberGenerator.GetBytes(8);
        var keySalt = RandomNumberGenerator.GetBytes(8);
        var validation = StandardSecurityCrypto.HashAes256(userPasswordBytes, validationSalt, 6);
        // U layout: bytes 0 to 31 hold the hash, 32 to 39 the validation salt, and 40 to 47 the
        // key salt.
        var u = new byte[48];
        validation.CopyTo(u, 0);
        validationSalt.CopyTo(u, 32);
        keySalt.CopyTo(u, 40);
        var intermediate = StandardSecurityCrypto.HashAes256(userPasswordBytes, keySalt, 6);
        // The 32-byte file key is exactly two blocks, so encryption without padding under a zero
        // IV gives a 32-byte UE.
        ue = StandardSecurityCrypto.EncryptAesCbcNoPadding(intermediate, new byte[16], fileKey);
        return u;
    }

    /// <summary>
    /// Baut den Eigentümereintrag <c>O</c> (48 Byte mit Salzen) und <c>OE</c>, jeweils mit <c>U</c> als Zusatz (Algorithmus 9).
    /// </summary>
    private static byte[] BuildOwnerAuthorization(byte[] ownerPasswordBytes, byte[] u, out byte[] oe, byte[] fileKey)
    {
        var validationSalt = RandomNumberGenerator.GetBytes(8);
        var keySalt = RandomNumberGenerator.GetBytes(8);
        // Unlike the user side, both owner hashes take U as extra input, so any change to U
        // invalidates O and OE.
        var validation = StandardSecurityCrypto.HashAes256(ownerPasswordBytes, validationSalt, 6, u);
        var o = new byte[48];
        validation.CopyTo(o, 0);
        validationSalt.CopyTo(o, 32);
        keySalt.CopyTo(o, 40);
        var intermediate = StandardSecurityCrypto.HashAes256(ownerPasswordBytes, keySalt, 6, u);
        oe = StandardSecurityCrypto.EncryptAesCbcNoPadding(intermediate, new byte[16], fileKey);
        return o;
    }

    /// <summary>
    /// Berechnung von <c>Perms</c> (16 Byte): <c>P</c> little-endian, vier Bytes 0xFF, 'T' für <c>EncryptMetadata</c>, 'a' 'd' 'b', vier Zufallsbytes; mit dem Dateischlüssel per AES-256-ECB verschlüsselt.
    /// </summary>
    private static byte[] BuildPerms(byte[] fileKey, int permissionValue)
    {
        var buffer = new byte[16];
        buffer[0] = (byte)permissionValue;
        buffer[1] = (byte)(permissionValue >> 8);
        buffer[2] = (byte)(permissionValue >> 16);
        buffer[3] = (byte)(permissionValue >> 24);
        buffer[4] = 0xFF;
        buffer[5] = 0xFF;
        buffer[6] = 0xFF;
        buffer[7] = 0xFF;
        // 'T' must match EncryptMetadata true in the dictionary.
        buffer[8] = (byte)'T';
        buffer[9] = (byte)'a';
        buffer[10] = (byte)'d';
        buffer[11] = (byte)'b';
        // The four random bytes complete exactly one 16-byte block, which ECB without padding
        // requires.
        RandomNumberGenerator.Fill(buffer.AsSpan(12, 4));
        return StandardSecurityCrypto.EncryptAesEcbNoPadding(fileKey, buffer);
    }
}
