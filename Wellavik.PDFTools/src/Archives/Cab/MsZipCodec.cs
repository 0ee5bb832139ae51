using System.IO.Compression;

namespace Wellavik.PDFTools.Archives.Cab;

/// <summary>MSZIP packt DEFLATE-Stuecke mit je 32 768 Byte Rohdaten.</summary>
internal static class MsZipCodec
{
    /// <summary>Praefix, mit dem jedes MSZIP-Stuecke beginnt.</summary>
    private static ReadOnlySpan<byte> Praefix => "CK"u8;

    /// <summary>Entpackt ein Stueck. Der Verlauf bringt bis zu 32 KiB mit, die bereits auf dem
    /// Rohdatenweg lagen; daraus bildet der Entpacker das Woerterbuch.</summary>
    public static byte[] Entpacke(ReadOnlySpan<byte> block, ReadOnlySpan<byte> verlauf,
        int ausgepackteLaenge)
    {
        // Every block must start with the two prefix bytes. Only the bytes after them are raw
        // deflate data.
        if (block.Length < 2 || !block[..2].SequenceEqual(Praefix))
            throw new InvalidDataException("MSZIP-Block ohne das Kennzeichen 'CK'.");

        // Deflate greift hoechstens 32 KiB zurueck.
        if (verlauf.Length > 32768)
            verlauf = verlauf[^32768..];

        // The history goes in front as a non-final stored deflate block. This puts those bytes in
        // the inflater's window, so back-references in the block can reach them.
        var quelle = new MemoryStream();
        if (verlauf.Length > 0)
        {
            ushort l = (ushort)verlauf.Length;
            // Header byte 0 means not final and stored, followed by LEN and its complement,
            // little-endian. For 1000 history bytes this is 00 E8 03 17 FC.
            quelle.WriteByte(0);
            quelle.WriteByte((byte)l);
            quelle.WriteByte((byte)(l >> 8));
            quelle.WriteByte((byte)~l);
            quelle.WriteByte((byte)(~l >> 8));
            quelle.Write(verlauf);
        }

        quelle.Write(block[2..]);
        quelle.Position = 0;

        // The output begins with the history again, which is cut off on return.
        byte[] aus = new byte[verlauf.Length + ausgepackteLaenge];
        try
        {
            using var inflate = new DeflateStream(quelle, CompressionMode.Decompress, true);
            int gelesen = 0;
            while (gelesen < aus.Length)
            {
                int n = inflate.Read(aus, gelesen, aus.Length - gelesen);
                if (n <= 0) break;
                gelesen += n;
            }

            if (gelesen < aus.Length)
                throw new InvalidDataException(
                    $"MSZIP-Block liefert nur {gelesen - verlauf.Length} statt " +
                    $"{ausgepackteLaenge} Bytes.");
        }
        catch (InvalidDataException)
        {
            // Own messages pass through unchanged; only other failures are wrapped.
            throw;
        }
        catch (Exception e)
        {
            throw new InvalidDataException("MSZIP-Block laesst sich nicht auspacken.", e);
        }

        return aus[verlauf.Length..];
    }

    /// <summary>Packt einen Strom in MSZIP – der Gegenpart zu <see cref="Entpacke"/>.</summary>
    public static byte[] Packe(ReadOnlySpan<byte> daten)
    {
        var aus = new MemoryStream();
        aus.Write(Praefix);
        using (var deflate = new DeflateStream(aus, CompressionLevel.Optimal, true))
            deflate.Write(daten);

        return aus.ToArray();
    }
}
