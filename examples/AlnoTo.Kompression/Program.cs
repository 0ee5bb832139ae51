/*
 * Picks one codec or checksum job by the first argument, reads the whole input file into memory
 * and prints the result. Archive jobs extract into a target folder and print either the returned
 * message or a success line. Decoders print their output as Latin-1, so each byte becomes exactly
 * one character. Flate prints hex, and crc prints five checksums of the same bytes.
 */
using System.Text;
using AlnoTo.Kompression;

// dotnet run --project examples/AlnoTo.Kompression -- JOB INPUT...
if (args.Length < 2)
{
    Console.Error.WriteLine("JOB: zip ARCHIV ZIEL | targz ARCHIV ZIEL | ascii85 DATEI | asciihex DATEI | lzw DATEI | runlength DATEI | flate DATEI | inflate DATEI | crc DATEI");
    return 2;
}
// One ceiling of 64 × 1024 × 1024 = 67,108,864 bytes serves as the output cap for every decoder
// and as two of the three archive limits.
const long budget = 64L * 1024 * 1024;
var grenzen = new ArchivGrenzen(budget, 10_000, budget);
switch (args[0])
{
    case "zip":
        // A non-null return from the extractor is printed instead of the success line.
        Console.WriteLine(Archiv.EntpackeZip(args[1], args[2], grenzen) ?? "entpackt nach " + args[2]);
        break;
    case "targz":
        Console.WriteLine(Archiv.EntpackeTarGz(args[1], args[2], grenzen) ?? "entpackt nach " + args[2]);
        break;
    case "ascii85":
        // Latin-1 keeps binary output byte for byte, which a UTF-8 decode would not.
        Console.Write(Encoding.Latin1.GetString(Ascii85Decoder.Decode(File.ReadAllBytes(args[1]), budget)));
        break;
    case "asciihex":
        Console.Write(Encoding.Latin1.GetString(AsciiHexDecoder.Decode(File.ReadAllBytes(args[1]), budget)));
        break;
    case "lzw":
        Console.Write(Encoding.Latin1.GetString(LzwDecoder.Decode(File.ReadAllBytes(args[1]), budget)));
        break;
    case "runlength":
        Console.Write(Encoding.Latin1.GetString(RunLengthDecoder.Decode(File.ReadAllBytes(args[1]), budget)));
        break;
    case "flate":
        Console.WriteLine(Convert.ToHexString(Zlib.Deflate(File.ReadAllBytes(args[1]))));
        break;
    case "inflate":
        Console.Write(Encoding.Latin1.GetString(Zlib.Inflate(File.ReadAllBytes(args[1]), budget)));
        break;
    case "crc":
        byte[] daten = File.ReadAllBytes(args[1]);
        Console.WriteLine($"CRC-32   {Crc32.Compute(daten):x8}");
        Console.WriteLine($"CRC-32C  {Crc32C.Compute(daten):x8}");
        Console.WriteLine($"CRC-64   {Crc64.Compute(daten):x16}");
        Console.WriteLine($"CRC-16/XMODEM {Crc16Itu.Compute(daten):x4}");
        Console.WriteLine($"CRC-16/ARC    {Crc16Arc.Compute(daten):x4}");
        break;
    default:
        Console.Error.WriteLine("Unbekannter Auftrag: " + args[0]);
        return 2;
}
return 0;
