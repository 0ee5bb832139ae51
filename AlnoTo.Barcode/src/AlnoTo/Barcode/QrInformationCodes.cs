using System;
using System.Numerics;

namespace AlnoTo.Barcode;

/// <summary>
/// Berechnet die Informationscodes eines QR-Codes: die Formatinformation
/// (Fehlerkorrekturstufe und Maskennummer) und die Versionsinformation.
/// </summary>
/// <remarks>
/// <para>Die 5 Datenbits der Formatinformation werden mit 10 Prüfbits (BCH(15,5))
/// vervollständigt und anschließend mit einer festen Maske verknüpft.</para>
/// <para>Die 6 Datenbits der Versionsinformation (Version 7 und größer) werden mit
/// 12 Prüfbits (BCH(18,6)) vervollständigt.</para>
/// </remarks>
internal static class QrInformationCodes
{
    private const int FormatGenerator = 0b101_0011_0111;    // x^10+x^8+x^5+x^4+x^2+x+1
    /// <summary>
    /// Without this mask, level M with mask 0 (data 00000) would give remainder 0 and an all-zero
    /// format word.
    /// </summary>
    private const int FormatMaskPattern = 0b101_0100_0001_0010;    // Feste XOR-Maske der Formatinformation
    private const int VersionGenerator = 0b1_1111_0010_0101;    // x^12+x^11+x^10+x^9+x^8+x^5+x^2+1

    /// <summary>Formatindikatoren der Stufen L, M, Q, H.</summary>
    private static readonly int[] LevelIndicators =
    [
        0b01, // L
        0b00, // M
        0b11, // Q
        0b10, // H
    ];

    /// <summary>Berechnet die 15 Formatbits einschließlich der Prüfbits via BCH(15,5).</summary>
    internal static int BuildFormatInformation(QrErrorCorrectionLevel level, int mask)
    {
        if (mask is < 0 or > 7)
        {
            throw new ArgumentOutOfRangeException(nameof(mask), mask, "Die Maskennummer muss zwischen 0 und 7 liegen.");
        }

        if ((int)level is < 0 or > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(level), level, "Unbekannte Fehlerkorrekturstufe.");
        }

        // Five data bits: level bits above the 3 mask bits. Example: Q (11) with mask 5 gives
        // 11101. LevelIndicators is indexed by (int)level, so the enum must run L, M, Q, H as 0–3.
        var data = (LevelIndicators[(int)level] << 3) | mask;
        var remainder = ComputeBchRemainder(data, FormatGenerator, remainderBits: 10);
        // The 15-bit word is the data in the top 5 bits and the 10 check bits below, then XORed
        // with the mask.
        return ((data << 10) | remainder) ^ FormatMaskPattern;
    }

    /// <summary>
    /// Berechnet die 18 Versionsbits, bestehend aus 6 Datenbits und 12 Prüfbits via BCH(18,6).
    /// </summary>
    internal static int BuildVersionInformation(int version)
    {
        if (version < 7 || version > 40)
        {
            throw new ArgumentOutOfRangeException(nameof(version), version, "Eine Versionsinformation gibt es nur fuer die Versionen 7 bis 40.");
        }

        // Version information gets no XOR mask. Version 7 is 000111 followed by 12 check bits.
        var remainder = ComputeBchRemainder(version, VersionGenerator, remainderBits: 12);
        return (version << 12) | remainder;
    }

    /// <summary>
    /// Berechnet den Rest der Polynomdivision über GF(2) durch wiederholtes XOR mit dem Generator.
    /// </summary>
    private static int ComputeBchRemainder(int data, int generator, int remainderBits)
    {
        // Degree here means bit length, for example 11 for the format generator. The loop runs
        // until the remainder is shorter than the generator, so the result is below
        // 2^remainderBits. Data 0 skips the loop and gives 0.
        var generatorDegree = 32 - BitOperations.LeadingZeroCount((uint)generator);
        var shifted = data << remainderBits;
        var shiftedDegree = 32 - BitOperations.LeadingZeroCount((uint)shifted);

        while (shiftedDegree >= generatorDegree)
        {
            shifted ^= generator << (shiftedDegree - generatorDegree);
            shiftedDegree = 32 - BitOperations.LeadingZeroCount((uint)shifted);
        }

        return shifted;
    }
}
