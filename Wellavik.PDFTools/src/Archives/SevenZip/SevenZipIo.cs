using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace Wellavik.PDFTools.Archives.SevenZip;

/// <summary>
/// Das Bytelesen des Kopfes in der Bauweise von <c>Archive/7z/7zIn.cpp</c>: Zahlen der variablen Laenge, Bitfelder.
/// </summary>
internal sealed class SevenZipByteLeser
{
    private readonly ReadOnlyMemory<byte> _bytes;

    /// <summary>Erzeugt einen Leser.</summary>
    public SevenZipByteLeser(ReadOnlyMemory<byte> bytes) => _bytes = bytes;

    /// <summary>Die Stelle in den Bytes.</summary>
    public int Stelle { get; private set; }

    /// <summary>Wie viele Bytes noch da sind.</summary>
    public int Rest => _bytes.Length - Stelle;

    /// <summary>Liesst ein Byte.</summary>
    public byte Byte()
    {
        if (Stelle >= _bytes.Length)
            throw new InvalidDataException("7z: der Kopf endet mitten in einem Wert.");
        // The position moves only after the bounds check, so a failed read leaves it unchanged.
        return _bytes.Span[Stelle++];
    }

    /// <summary>Liesst die vereinbarte Zahl Bytes und ruckt die Stelle weiter.</summary>
    public ReadOnlyMemory<byte> Bytes(int anzahl)
    {
        // Negative counts are rejected as well as counts that run past the end.
        if (anzahl < 0 || anzahl > Rest)
            throw new InvalidDataException(
                $"7z: {anzahl} Bytes verlangt, aber nur {Rest} uebrig.");
        // The slice shares memory with the reader's bytes; nothing is copied.
        ReadOnlyMemory<byte> ergebnis = _bytes.Slice(Stelle, anzahl);
        Stelle += anzahl;
        return ergebnis;
    }

    /// <summary>Ein 32-Bit-Wert der festen Laenge, little-endian.</summary>
    public uint Fest32() => BinaryPrimitives.ReadUInt32LittleEndian(Bytes(4).Span);

    /// <summary>Ein 64-Bit-Wert der festen Laenge, little-endian.</summary>
    public ulong Fest64() => BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8).Span);

    /// <summary>Die Zahl der variablen Laenge: ein Kopfbyte und hoechstens 8 weitere Bytes, little-endian.</summary>
    public ulong Zahl()
    {
        // Each leading 1-bit of the first byte adds one extra byte, and the low bits left below
        // those flags become the highest part. 0x80 0xC8 reads as 200 and 0x81 0x00 as 256.
        byte erstes = Byte();
        int maske = 0x80;
        ulong wert = 0;
        for (int i = 0; i < 8; i++)
        {
            if ((erstes & maske) == 0)
            {
                wert |= (ulong)(erstes & (maske - 1)) << (8 * i);
                return wert;
            }
            wert |= (ulong)Byte() << (8 * i);
            maske >>= 1;
        }
        // This is reached only for a first byte of 0xFF: eight extra bytes follow and the first
        // byte contributes no bits.
        return wert;
    }

    /// <summary>Eine Zahl, die nicht groesser werden darf als die vereinbarte Grenze.</summary>
    public int Anzahl(int hoechstens, string was)
    {
        ulong wert = Zahl();
        // The value is compared as ulong before the cast, so values beyond int range are rejected
        // instead of wrapping.
        if (wert > (ulong)hoechstens)
            throw new InvalidDataException($"7z: {was} ist mit {wert} unsinnig gross (hoechstens {hoechstens}).");
        return (int)wert;
    }

    /// <summary>Die Bits in Bytebits ablesen: das erste Bit steht im hoechsten Bit.</summary>
    public bool[] Bits(int anzahl)
    {
        bool[] erg = new bool[anzahl];
        byte byteBits = 0;
        int maske = 0;
        for (int i = 0; i < anzahl; i++)
        {
            // A byte is read only when a bit needs it. 10 bits consume two bytes and the last six
            // bits of the second byte are ignored; zero bits read nothing.
            if (maske == 0)
            {
                byteBits = Byte();
                maske = 0x80;
            }
            erg[i] = (byteBits & maske) != 0;
            maske >>= 1;
        }
        return erg;
    }

    /// <summary>Das bedingte Bereichsbit: ein Byte ungleich Null heisst alle gesetzt, bei Null folgen die Bits.</summary>
    public bool[] BitsMitAlleGesetzt(int anzahl)
    {
        // Any nonzero byte means all bits are set, not only the value 1.
        if (Byte() != 0)
        {
            bool[] alle = new bool[anzahl];
            Array.Fill(alle, true);
            return alle;
        }
        return Bits(anzahl);
    }
}

/// <summary>
/// Das Bytesschreiben des Kopfes in der Bauweise von <c>Archive/7z/7zOut.cpp</c>.
/// </summary>
internal sealed class SevenZipByteSchreiber
{
    private readonly MemoryStream _strom = new MemoryStream();

    /// <summary>Wie viele Bytes geschrieben sind.</summary>
    public long Laenge => _strom.Length;

    /// <summary>Schreibt ein Byte.</summary>
    public void Byte(byte wert) => _strom.WriteByte(wert);

    /// <summary>Schreibt die Bytes der Reihenfolge nach.</summary>
    public void Bytes(ReadOnlySpan<byte> werte) => _strom.Write(werte);

    /// <summary>Schreibt einen 32-Bit-Wert der festen Laenge, little-endian.</summary>
    public void Fest32(uint wert)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, wert);
        Bytes(bytes);
    }

    /// <summary>Schreibt einen 64-Bit-Wert der festen Laenge, little-endian.</summary>
    public void Fest64(ulong wert)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(bytes, wert);
        Bytes(bytes);
    }

    /// <summary>Schreibt eine Zahl der variablen Laenge in der kuerzestmoeglichen Form.</summary>
    public void Zahl(ulong wert)
    {
        for (int i = 0; i < 8; i++)
        {
            // With i extra bytes the value has 7·i + 7 bits, so values up to 127 take one byte and
            // values up to 16383 take two.
            ulong grenze = (1UL << (7 * i + 7)) - 1;
            if (wert <= grenze)
            {
                int erstesSteuerbit = 0;
                for (int b = 0; b < i; b++)
                    erstesSteuerbit |= 0x80 >> b;
                // For a value within the limit, the shifted part fits below the flag bits. 200 is
                // written as 0x80 0xC8, the form the reader expects.
                byte erstesHoch = (byte)(wert >> (8 * i));
                Byte((byte)(erstesSteuerbit | erstesHoch));
                for (int b = 0; b < i; b++)
                    Byte((byte)(wert >> (8 * b)));
                return;
            }
        }
        // Values of 2^56 and above get the 0xFF marker followed by all eight bytes.
        Byte(0xFF);
        for (int b = 0; b < 8; b++)
            Byte((byte)(wert >> (8 * b)));
    }

    /// <summary>Die Bits bytebitsweise schreiben: das erste Bit des Bytes im hoechsten Bit, der Rest mit Null gepolstert.</summary>
    public void Bits(IReadOnlyList<bool> bits)
    {
        byte byteBits = 0;
        int maske = 0x80;
        foreach (bool bit in bits)
        {
            if (bit) byteBits |= (byte)maske;
            maske >>= 1;
            if (maske == 0) { Byte(byteBits); byteBits = 0; maske = 0x80; }
        }
        // A partly filled last byte is flushed with its low bits zero; an empty list writes
        // nothing.
        if (maske != 0x80) Byte(byteBits);
    }

    /// <summary>Das bedingte Bereichsbit: stehen alle Bits auf <c>true</c>, ein Byte 1, sonst das Byte 0 mit den Bits.</summary>
    public void BitsMitAlleGesetzt(IReadOnlyList<bool> bits)
    {
        bool alle = true;
        foreach (bool bit in bits)
            if (!bit) { alle = false; break; }
        // An empty list counts as all set and writes the single byte 1.
        if (alle) { Byte(1); return; }
        Byte(0);
        Bits(bits);
    }

    /// <summary>Was geschrieben worden ist.</summary>
    public byte[] Bytes() => _strom.ToArray();
}
