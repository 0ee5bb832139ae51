/*
 * Keeps the ZIP format's fixed numbers together: record signatures, method IDs, extra-field tags,
 * WinZip AES parameters, flag bits and field limits.
 */
namespace Wellavik.PDFTools.Archives.Zip;

internal static class ZipConstants
{
    public const uint LocalHeaderSignature = 0x04034b50;
    public const uint DataDescriptorSignature = 0x08074b50;
    public const uint CentralDirectoryHeaderSignature = 0x02014b50;
    public const uint Zip64EocdRecordSignature = 0x06064b50;
    public const uint Zip64EocdLocatorSignature = 0x07064b50;
    public const uint EocdRecordSignature = 0x06054b50;

    public const ushort MethodStore = 0;
    public const ushort MethodDeflate = 8;
    public const ushort MethodDeflate64 = 9;
    public const ushort MethodBzip2 = 12;
    public const ushort MethodLzma = 14;
    public const ushort MethodZstandard = 93;
    public const ushort MethodWinZipAes = 99;

    /// <summary>
    /// Header IDs that label blocks inside an entry's extra field.
    /// </summary>
    public const ushort TagZip64 = 0x0001;
    public const ushort TagNtfs = 0x000A;
    public const ushort TagExtendedTimestamp = 0x5455;
    public const ushort TagUnicodeComment = 0x6375;
    public const ushort TagUnicodePath = 0x7075;
    public const ushort TagWinZipAes = 0x9901;

    public const ushort WinZipAesVendorId = 0x4541;
    public const byte WinZipAesStrength128 = 1;
    public const byte WinZipAesStrength192 = 2;
    public const byte WinZipAesStrength256 = 3;
    public const ushort WinZipAesVersion1 = 1;

    /// <summary>
    /// Under WinZip AES, version 2 entries leave the CRC-32 unused.
    /// </summary>
    public const ushort WinZipAesVersion2 = 2;

    /// <summary>
    /// Bit masks for the general-purpose flag field, tested with bitwise AND.
    /// </summary>
    public const ushort FlagEncrypted = 0x0001;
    public const ushort FlagDataDescriptor = 0x0008;
    public const ushort FlagUtf8 = 0x0800;

    /// <summary>
    /// A field set to these all-ones values means the real value lives in a Zip64 record or extra
    /// field.
    /// </summary>
    public const ushort Limit16 = 0xFFFF;
    public const uint Limit32 = 0xFFFF_FFFF;
}
