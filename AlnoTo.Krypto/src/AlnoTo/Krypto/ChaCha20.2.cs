using System;
using System.Buffers.Binary;
using System.Runtime.Intrinsics;

namespace AlnoTo.Krypto;

/// <summary>
/// ChaCha20 nach RFC 8439 (IETF-Variante: 32 Byte Schlüssel, 12 Byte Nonce,
/// 32-Bit-Blockzähler) sowie die Ur-Variante mit 8 Byte Nonce und 64-Bit-Blockzähler
/// (<see cref="VerschluesseleUrsprung"/>). Über <see cref="OhneSimd"/> lässt sich der
/// SIMD-Pfad abschalten.
/// </summary>
public static class ChaCha20
{
    /// <summary>256-Bit-Schlüssel; eine Verletzung ist ein Programmfehler.</summary>
    public const int SchluesselLaenge = 32;

    /// <summary>Nonce der IETF-Variante (RFC 8439) in Bytes.</summary>
    public const int NonceLaenge = 12;

    /// <summary>Nonce der Ur-Variante (djb) in Bytes.</summary>
    public const int UrsprungNonceLaenge = 8;

    /// <summary>Ein Block des Stroms in Bytes.</summary>
    public const int BlockLaenge = 64;

    // "expand 32-byte k" – die vier Konstanten der Startzustände (RFC 8439, Abschnitt 2.3).
    private const uint C0 = 0x61707865;
    /// <summary>
    /// The four words are the fixed constants of RFC 8439, section 2.3. They fill state words 0 to
    /// 3 of every block, so changing any of them breaks compatibility with every other ChaCha20.
    /// </summary>
    private const uint C1 = 0x3320646E;
    private const uint C2 = 0x79622D32;
    private const uint C3 = 0x6B206574;

    /// <summary>
    /// Schaltet den SIMD-Pfad ab; alles läuft dann über die skalare Fassung.
    /// </summary>
    internal static bool OhneSimd { get; set; }

    /// <summary>
    /// Erzeugt einen 64-Byte-Block des Schlüsselstroms (RFC 8439, Abschnitt 2.3).
    /// </summary>
    /// <param name="schluessel">32 Byte.</param>
    /// <param name="zaehler">32-Bit-Blockzähler (IETF-Variante).</param>
    /// <param name="nonce">12 Byte.</param>
    /// <param name="ziel">64 Byte.</param>
    public static void Block(
        ReadOnlySpan<byte> schluessel, uint zaehler, ReadOnlySpan<byte> nonce, Span<byte> ziel)
    {
        // Lengths are checked before anything is written. A wrong key, nonce or target throws
        // ArgumentException and leaves ziel untouched.
        PruefeLaenge(schluessel.Length, SchluesselLaenge, nameof(schluessel));
        PruefeLaenge(nonce.Length, NonceLaenge, nameof(nonce));
        PruefeLaenge(ziel.Length, BlockLaenge, nameof(ziel));

        // Words 12 to 15 are the counter and the nonce. The nonce is read as three little-endian
        // words, so nonce[0..4] becomes word 13.
        Span<uint> zustand = stackalloc uint[16];
        Fuelle(zustand, schluessel, zaehler,
            BinaryPrimitives.ReadUInt32LittleEndian(nonce),
            BinaryPrimitives.ReadUInt32LittleEndian(nonce[4..]),
            BinaryPrimitives.ReadUInt32LittleEndian(nonce[8..]));
        Kern(zustand, ziel);
        // Words 4 to 11 of the state hold the key, so they are zeroed before returning.
        zustand.Clear();
    }

    /// <summary>
    /// Verschlüsselt <paramref name="eingabe"/> nach <paramref name="ausgabe"/> mit dem Strom
    /// von <paramref name="startZaehler"/> an (IETF-Variante, 32-Bit-Zähler). Die Eingabe darf
    /// mit der Ausgabe identisch sein (Chiffrierung steht auf der Stelle); alles andere nicht.
    /// </summary>
    public static void Verschluessele(
        ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> nonce, uint startZaehler,
        ReadOnlySpan<byte> eingabe, Span<byte> ausgabe)
    {
        PruefeLaenge(schluessel.Length, SchluesselLaenge, nameof(schluessel));
        PruefeLaenge(nonce.Length, NonceLaenge, nameof(nonce));
        // The output must be exactly as long as the input. In-place use passes the same memory
        // twice; a partial overlap is not allowed.
        PruefeLaenge(ausgabe.Length, eingabe.Length, nameof(ausgabe));

        // Die IETF-Variante hat einen 32-Bit-Zähler (RFC 8439): über vier Milliarden Blöcke
        // von 64 Byte, also 256 GiB, geht ein Strom nicht – und ein überlaufender Zähler würde
        // stillschweigend einen bereits benutzten Strom wiederholen. Die Ur-Variante
        // (VerschluesseleUrsprung) hat 64 Bit.
        long blockAnzahl = (eingabe.Length + (long)BlockLaenge - 1) / BlockLaenge;
        // The sum is taken in long, so it cannot wrap itself. With startZaehler = uint.MaxValue,
        // 64 bytes is one block and passes, while 65 bytes needs a second block and throws. Empty
        // input gives blockAnzahl 0 and always passes.
        if ((long)startZaehler + blockAnzahl - 1 > uint.MaxValue)
            throw new ArgumentException(
                "Der 32-Bit-Blockzähler von ChaCha20 (IETF) liefe über.", nameof(eingabe));

        Span<uint> zustand = stackalloc uint[16];
        Fuelle(zustand, schluessel, startZaehler,
            BinaryPrimitives.ReadUInt32LittleEndian(nonce),
            BinaryPrimitives.ReadUInt32LittleEndian(nonce[4..]),
            BinaryPrimitives.ReadUInt32LittleEndian(nonce[8..]));
        // Strom advances word 12 from this state and zeroes the state when it is done.
        Strom(zustand, zaehler64: false, eingabe, ausgabe);
    }

    /// <summary>
    /// Ur-Variante (djb): 8 Byte Nonce und 64-Bit-Blockzähler.
    /// </summary>
    /// <param name="startZaehler">
    /// Blockzähler des ersten Blocks.
    /// </param>
    public static void VerschluesseleUrsprung(
        ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> nonce, ulong startZaehler,
        ReadOnlySpan<byte> eingabe, Span<byte> ausgabe)
    {
        PruefeLaenge(schluessel.Length, SchluesselLaenge, nameof(schluessel));
        // Words 12 and 13 take the low and high half of the 64-bit counter. For example,
        // startZaehler = 0x1_0000_0002 gives word 12 = 2 and word 13 = 1.
        PruefeLaenge(nonce.Length, UrsprungNonceLaenge, nameof(nonce));
        PruefeLaenge(ausgabe.Length, eingabe.Length, nameof(ausgabe));

        Span<uint> zustand = stackalloc uint[16];
        Fuelle(zustand, schluessel,
            w12: (uint)startZaehler, w13: (uint)(startZaehler >> 32),
            w14: BinaryPrimitives.ReadUInt32LittleEndian(nonce),
            w15: BinaryPrimitives.ReadUInt32LittleEndian(nonce[4..]));
        // With zaehler64, a wrap of word 12 carries into word 13, which is why no length limit is
        // checked here.
        Strom(zustand, zaehler64: true, eingabe, ausgabe);
    }

    /// <summary>Verschlüsselt <paramref name="eingabe"/> nach <paramref name="ausgabe"/>.</summary>
    /// <param name="schluesselWoerter">Die acht Schlüssel-Wörter nach <see cref="LiesSchluessel"/>.</param>
    internal static void StromUrsprung(
        ReadOnlySpan<uint> schluesselWoerter, ulong nonce, ulong startZaehler,
        ReadOnlySpan<byte> eingabe, Span<byte> ausgabe)
    {
        // Lengths are not checked here. schluesselWoerter must hold exactly eight words as written
        // by LiesSchluessel, and ausgabe must be at least as long as eingabe.
        Span<uint> zustand = stackalloc uint[16];
        zustand[0] = C0; zustand[1] = C1; zustand[2] = C2; zustand[3] = C3;
        schluesselWoerter.CopyTo(zustand[4..]);
        zustand[12] = (uint)startZaehler;
        zustand[13] = (uint)(startZaehler >> 32);
        // This gives the same words 14 and 15 that VerschluesseleUrsprung reads from bytes,
        // provided the ulong is those eight bytes read big-endian. For example, bytes 01..08 give
        // 0x0102030405060708, and word 14 = 0x04030201.
        zustand[14] = BinaryPrimitives.ReverseEndianness((uint)(nonce >> 32));
        zustand[15] = BinaryPrimitives.ReverseEndianness((uint)nonce);
        Strom(zustand, zaehler64: true, eingabe, ausgabe);
    }

    /// <summary>
    /// Liest acht Schlüssel-Wörter aus den 32 Bytes.
    /// </summary>
    internal static void LiesSchluessel(ReadOnlySpan<byte> schluessel, Span<uint> woerter)
    {
        // RFC 8439 requires little-endian key words. schluessel needs 32 bytes and woerter eight
        // words.
        for (int i = 0; i < 8; i++)
            woerter[i] = BinaryPrimitives.ReadUInt32LittleEndian(schluessel[(i * 4)..]);
    }

    /// <summary>
    /// Builds the 16-word starting state: four constants, eight key words, then the caller's four
    /// words as words 12 to 15.
    /// </summary>
    private static void Fuelle(
        Span<uint> zustand, ReadOnlySpan<byte> schluessel, uint w12, uint w13, uint w14, uint w15)
    {
        zustand[0] = C0; zustand[1] = C1; zustand[2] = C2; zustand[3] = C3;
        LiesSchluessel(schluessel, zustand[4..]);
        zustand[12] = w12;
        zustand[13] = w13;
        zustand[14] = w14;
        zustand[15] = w15;
    }

    /// <summary>
    /// Erzeugt den Strom über den Zähler hinweg (der geteilte Rumpf). <paramref name="zaehler64"/>:
    /// die Ur-Variante, der auch das Wort 13 zählt. Der Zustand wird fortgeschrieben und am
    /// Ende gelöscht.
    /// </summary>
    private static void Strom(Span<uint> zustand, bool zaehler64, ReadOnlySpan<byte> eingabe, Span<byte> ausgabe)
    {
        // Vier Blöcke zugleich, wo die Maschine es kann: dieselbe Mathematik vierfach parallel.
        // Nur dort, wo kein Wort des Zählers überläuft – sonst fällt der Rest in die skalare
        // Schleife.
        if (System.Runtime.Intrinsics.Vector128.IsHardwareAccelerated && !OhneSimd)
        {
            // Vier gives its lanes the counters z12 to z12+3 without carrying into word 13, so it
            // runs only while z12+3 cannot wrap. z12 = 0xFFFFFFFC still qualifies. z12 =
            // 0xFFFFFFFD leaves the rest to the scalar loop, which carries per block.
            while (eingabe.Length >= 4 * BlockLaenge && zustand[12] <= uint.MaxValue - 3)
            {
                Vier(zustand, eingabe[..(4 * BlockLaenge)], ausgabe[..(4 * BlockLaenge)]);
                eingabe = eingabe[(4 * BlockLaenge)..];
                ausgabe = ausgabe[(4 * BlockLaenge)..];
                // Word 12 can wrap to 0 here only from 0xFFFFFFFC. In the 32-bit variant, the
                // check in Verschluessele ensures no further input follows that wrap.
                zustand[12] += 4;
                if (zaehler64 && zustand[12] == 0) zustand[13]++;
            }
        }

        // Der Rest (und die Maschinen ohne die Intrinsics): ein Block nach dem anderen. Der
        // Zähler der Ur-Variante wächst über 2^32 hinaus – das Wort 13 wächst mit.
        Span<byte> block = stackalloc byte[BlockLaenge];
        // Each pass consumes one keystream block. For a trailing partial block, only the first n
        // bytes are used and the rest of that block is dropped.
        while (!eingabe.IsEmpty)
        {
            Kern(zustand, block);

            int n = Math.Min(BlockLaenge, eingabe.Length);
            // Volle Blöcke wortweise, der Rest byteweise.
            if (n == BlockLaenge)
            {
                // Reading and writing little-endian on both sides keeps the byte order the same on
                // every machine.
                for (int k = 0; k < BlockLaenge; k += 8)
                {
                    ulong wort = BinaryPrimitives.ReadUInt64LittleEndian(eingabe[k..])
                               ^ BinaryPrimitives.ReadUInt64LittleEndian(block[k..]);
                    BinaryPrimitives.WriteUInt64LittleEndian(ausgabe[k..], wort);
                }
            }
            else
            {
                for (int k = 0; k < n; k++) ausgabe[k] = (byte)(eingabe[k] ^ block[k]);
            }

            eingabe = eingabe[n..];
            ausgabe = ausgabe[n..];
            // In the 32-bit variant, word 12 can wrap to 0 after the last permitted block. The
            // state is zeroed right after the loop, so the wrapped value is never used.
            zustand[12]++;
            // Die 32-Bit-Variante prüfte oben den ganzen Strom; die 64-Bit-Variante trägt
            // blockweise ins Wort 13 über.
            if (zaehler64 && zustand[12] == 0) zustand[13]++;
        }

        // Kopien sind Schlüssel wie das Original: löschen.
        block.Clear();
        // Callers must not read the state after Strom returns, because it is zeroed here.
        zustand.Clear();
    }

    /// <summary>
    /// Vier Blöcke zugleich in je 128 Bit breiten Lanen: jedes Register hält dasselbe Wort der
    /// vier Blöcke, je Lane ein Block. Die Ausgabe gleicht dem Schreiben über <see cref="Kern"/>.
    /// </summary>
    private static void Vier(ReadOnlySpan<uint> z, ReadOnlySpan<byte> eingabe, Span<byte> ausgabe)
    {
        // Each vector broadcasts one state word to four lanes. Lane i computes the block with
        // counter z12+i.
        var w0 = System.Runtime.Intrinsics.Vector128.Create(z[0]);
        var w1 = System.Runtime.Intrinsics.Vector128.Create(z[1]);
        var w2 = System.Runtime.Intrinsics.Vector128.Create(z[2]);
        var w3 = System.Runtime.Intrinsics.Vector128.Create(z[3]);
        var w4 = System.Runtime.Intrinsics.Vector128.Create(z[4]);
        var w5 = System.Runtime.Intrinsics.Vector128.Create(z[5]);
        var w6 = System.Runtime.Intrinsics.Vector128.Create(z[6]);
        var w7 = System.Runtime.Intrinsics.Vector128.Create(z[7]);
        var w8 = System.Runtime.Intrinsics.Vector128.Create(z[8]);
        var w9 = System.Runtime.Intrinsics.Vector128.Create(z[9]);
        var w10 = System.Runtime.Intrinsics.Vector128.Create(z[10]);
        var w11 = System.Runtime.Intrinsics.Vector128.Create(z[11]);
        // Der Blockzähler je Block: die ersten vier Werte, in den Lanen anzusetzend.
        var blockzaehler = System.Runtime.Intrinsics.Vector128.Create(z[12])
                         + System.Runtime.Intrinsics.Vector128.Create(0u, 1u, 2u, 3u);
        // blockzaehler stays unchanged so it can be added back at the end, just as Kern adds
        // z[12].
        var w12 = blockzaehler;
        var w13 = System.Runtime.Intrinsics.Vector128.Create(z[13]);
        var w14 = System.Runtime.Intrinsics.Vector128.Create(z[14]);
        var w15 = System.Runtime.Intrinsics.Vector128.Create(z[15]);

        // Zehn Doppelrunden – die gleichen Stellen wie im skalaren Kern.
        for (int runde = 0; runde < 10; runde++)
        {
            // These are the same column and diagonal quarter rounds as in Kern. Lanes never
            // interact, so each lane equals one scalar block.
            Viertel(ref w0, ref w4, ref w8, ref w12);
            Viertel(ref w1, ref w5, ref w9, ref w13);
            Viertel(ref w2, ref w6, ref w10, ref w14);
            Viertel(ref w3, ref w7, ref w11, ref w15);
            Viertel(ref w0, ref w5, ref w10, ref w15);
            Viertel(ref w1, ref w6, ref w11, ref w12);
            Viertel(ref w2, ref w7, ref w8, ref w13);
            Viertel(ref w3, ref w4, ref w9, ref w14);
        }

        // Ausgabe: je Block die sechzehn Wörter in Folge, jeweils vier Bytes zur Eingabe.
        ref byte einRef = ref System.Runtime.InteropServices.MemoryMarshal.GetReference(eingabe);
        ref byte ausRef = ref System.Runtime.InteropServices.MemoryMarshal.GetReference(ausgabe);
        // This adds the starting words back, four words at a time. Offsets 0, 16, 32 and 48 are
        // the byte positions of words 0, 4, 8 and 12 within each block.
        Schreibe4(ref einRef, ref ausRef, 0u, w0 + System.Runtime.Intrinsics.Vector128.Create(z[0]),
            w1 + System.Runtime.Intrinsics.Vector128.Create(z[1]), w2 + System.Runtime.Intrinsics.Vector128.Create(z[2]),
            w3 + System.Runtime.Intrinsics.Vector128.Create(z[3]));
        Schreibe4(ref einRef, ref ausRef, 16, w4 + System.Runtime.Intrinsics.Vector128.Create(z[4]),
            w5 + System.Runtime.Intrinsics.Vector128.Create(z[5]), w6 + System.Runtime.Intrinsics.Vector128.Create(z[6]),
            w7 + System.Runtime.Intrinsics.Vector128.Create(z[7]));
        Schreibe4(ref einRef, ref ausRef, 32, w8 + System.Runtime.Intrinsics.Vector128.Create(z[8]),
            w9 + System.Runtime.Intrinsics.Vector128.Create(z[9]), w10 + System.Runtime.Intrinsics.Vector128.Create(z[10]),
            w11 + System.Runtime.Intrinsics.Vector128.Create(z[11]));
        Schreibe4(ref einRef, ref ausRef, 48, w12 + blockzaehler,
            w13 + System.Runtime.Intrinsics.Vector128.Create(z[13]), w14 + System.Runtime.Intrinsics.Vector128.Create(z[14]),
            w15 + System.Runtime.Intrinsics.Vector128.Create(z[15]));
    }

    /// <summary>
    /// Ordnet vier Wörter der vier Blöcke um (Kette aus unpack low/high; little-endian) und
    /// verknüpft sie an den Stellen der vier Blöcke mit der Eingabe.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void Schreibe4(
        ref byte ein, ref byte aus, nuint versatz, System.Runtime.Intrinsics.Vector128<uint> a,
        System.Runtime.Intrinsics.Vector128<uint> b, System.Runtime.Intrinsics.Vector128<uint> c,
        System.Runtime.Intrinsics.Vector128<uint> d)
    {
        // This is a 4×4 transpose. After both zips, the vector at +0 holds (a0,b0,c0,d0) of block
        // 0, +64 holds the same words of block 1, and so on.
        var ab = Zip32(a, b, false); var cd = Zip32(a, b, true);
        var ef = Zip32(c, d, false); var gh = Zip32(c, d, true);
        Xor(ref ein, ref aus, versatz, Zip64(ab, ef, false));
        Xor(ref ein, ref aus, versatz + 64, Zip64(ab, ef, true));
        Xor(ref ein, ref aus, versatz + 128, Zip64(cd, gh, false));
        Xor(ref ein, ref aus, versatz + 192, Zip64(cd, gh, true));
    }

    /// <summary>
    /// Verknüpft 16 Byte der Eingabe an der Stelle mit dem Strom (little-endian). Wo das
    /// System big-endian ist, werden die Bytes jedes Worts vorher getauscht.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void Xor(
        ref byte ein, ref byte aus, nuint stelle, System.Runtime.Intrinsics.Vector128<uint> strom)
    {
        // On little-endian machines the vector bytes already are each word's little-endian bytes.
        // On big-endian machines the shuffle reverses each word.
        var block = System.BitConverter.IsLittleEndian
            ? System.Runtime.Intrinsics.Vector128.AsByte(strom)
            : System.Runtime.Intrinsics.Vector128.Shuffle(
                System.Runtime.Intrinsics.Vector128.AsByte(strom),
                System.Runtime.Intrinsics.Vector128.Create(
                    (byte)3, 2, 1, 0, 7, 6, 5, 4, 11, 10, 9, 8, 15, 14, 13, 12));
        // LoadUnsafe and StoreUnsafe skip bounds checks. Vier receives spans sliced to exactly 256
        // bytes, and the highest access ends at 48 + 192 + 16 = 256. Each 16-byte chunk is loaded
        // before it is stored, so in-place use works.
        var ziel = System.Runtime.Intrinsics.Vector128.LoadUnsafe(ref ein, stelle);
        (ziel ^ block).StoreUnsafe(ref aus, stelle);
    }

    /// <summary>Verschränkt die unteren bzw. oberen 32-Bit-Wörter zweier Vektoren.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static System.Runtime.Intrinsics.Vector128<uint> Zip32(
        System.Runtime.Intrinsics.Vector128<uint> a,
        System.Runtime.Intrinsics.Vector128<uint> b, bool hoch)
    {
        // Every path yields a0,b0,a1,b1 for the low half and a2,b2,a3,b3 for the high half. The
        // last path is the portable fallback.
        if (System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.IsSupported)
            return hoch
                ? System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.ZipHigh(a, b)
                : System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.ZipLow(a, b);
        if (System.Runtime.Intrinsics.X86.Sse2.IsSupported)
            return hoch
                ? System.Runtime.Intrinsics.X86.Sse2.UnpackHigh(a, b)
                : System.Runtime.Intrinsics.X86.Sse2.UnpackLow(a, b);
        int s = hoch ? 2 : 0;
        return System.Runtime.Intrinsics.Vector128.Create(
            a.GetElement(s), b.GetElement(s), a.GetElement(s + 1), b.GetElement(s + 1));
    }

    /// <summary>Verschränkt die unteren bzw. oberen 64-Bit-Hälften zweier Vektoren.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static System.Runtime.Intrinsics.Vector128<uint> Zip64(
        System.Runtime.Intrinsics.Vector128<uint> a,
        System.Runtime.Intrinsics.Vector128<uint> b, bool hoch)
    {
        // The same interleave on 64-bit halves: low gives (a.lo, b.lo), high gives (a.hi, b.hi).
        var l = System.Runtime.Intrinsics.Vector128.AsUInt64(a);
        var r = System.Runtime.Intrinsics.Vector128.AsUInt64(b);
        if (System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.IsSupported)
            return System.Runtime.Intrinsics.Vector128.AsUInt32(hoch
                ? System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.ZipHigh(l, r)
                : System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.ZipLow(l, r));
        if (System.Runtime.Intrinsics.X86.Sse2.IsSupported)
            return System.Runtime.Intrinsics.Vector128.AsUInt32(hoch
                ? System.Runtime.Intrinsics.X86.Sse2.UnpackHigh(l, r)
                : System.Runtime.Intrinsics.X86.Sse2.UnpackLow(l, r));
        int s = hoch ? 1 : 0;
        return System.Runtime.Intrinsics.Vector128.AsUInt32(System.Runtime.Intrinsics.Vector128.Create(
            l.GetElement(s), r.GetElement(s)));
    }

    /// <summary>
    /// Das Viertel in den Lanen: Addition, XOR und Drehung vektorweise – Schieben-und-Einfügen
    /// bzw. Byte-Tausch, dieselben Drehungen wie im skalaren Viertel.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void Viertel(
        ref System.Runtime.Intrinsics.Vector128<uint> a,
        ref System.Runtime.Intrinsics.Vector128<uint> b,
        ref System.Runtime.Intrinsics.Vector128<uint> c,
        ref System.Runtime.Intrinsics.Vector128<uint> d)
    {
        // Rotations by 16, 12, 8 and 7 in this order, as in the scalar Viertel.
        a += b; d = Rotiere16(d ^ a); c += d; b = Rotiere12(b ^ c);
        a += b; d = Rotiere8(d ^ a); c += d; b = Rotiere7(b ^ c);
    }

    /// <summary>
    /// On ARM, ShiftLeftAndInsert merges both shifts into one instruction. Elsewhere, two shifts
    /// joined with OR form the rotation. For example, 0x80000001 rotated left by 12 gives
    /// 0x00001800.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static System.Runtime.Intrinsics.Vector128<uint> Rotiere12(System.Runtime.Intrinsics.Vector128<uint> v)
        => System.Runtime.Intrinsics.Arm.AdvSimd.IsSupported
            ? System.Runtime.Intrinsics.Arm.AdvSimd.ShiftLeftAndInsert(
                System.Runtime.Intrinsics.Arm.AdvSimd.ShiftRightLogical(v, 20), v, 12)
            : System.Runtime.Intrinsics.Vector128.ShiftLeft(v, 12) | System.Runtime.Intrinsics.Vector128.ShiftRightLogical(v, 20);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static System.Runtime.Intrinsics.Vector128<uint> Rotiere7(System.Runtime.Intrinsics.Vector128<uint> v)
        => System.Runtime.Intrinsics.Arm.AdvSimd.IsSupported
            ? System.Runtime.Intrinsics.Arm.AdvSimd.ShiftLeftAndInsert(
                System.Runtime.Intrinsics.Arm.AdvSimd.ShiftRightLogical(v, 25), v, 7)
            : System.Runtime.Intrinsics.Vector128.ShiftLeft(v, 7) | System.Runtime.Intrinsics.Vector128.ShiftRightLogical(v, 25);

    // ARM: die 16-Bit-Drehung ist ein Tausch der Halbwörter (ReverseElement16).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static System.Runtime.Intrinsics.Vector128<uint> Rotiere16(System.Runtime.Intrinsics.Vector128<uint> v)
        => System.Runtime.Intrinsics.Arm.AdvSimd.IsSupported
            ? System.Runtime.Intrinsics.Vector128.AsUInt32(System.Runtime.Intrinsics.Arm.AdvSimd.ReverseElement16(
                System.Runtime.Intrinsics.Vector128.AsInt32(v)))
            : System.Runtime.Intrinsics.Vector128.AsUInt32(System.Runtime.Intrinsics.Vector128.Shuffle(
                System.Runtime.Intrinsics.Vector128.AsByte(v), System.Runtime.Intrinsics.Vector128.Create(
                    (byte)2, 3, 0, 1, 6, 7, 4, 5, 10, 11, 8, 9, 14, 15, 12, 13)));

    /// <summary>
    /// Rotation by 8 is a byte shuffle within each word, assuming little-endian lanes. For example,
    /// 0x11223344 becomes 0x22334411.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static System.Runtime.Intrinsics.Vector128<uint> Rotiere8(System.Runtime.Intrinsics.Vector128<uint> v)
        => System.Runtime.Intrinsics.Vector128.AsUInt32(System.Runtime.Intrinsics.Vector128.Shuffle(
            System.Runtime.Intrinsics.Vector128.AsByte(v), System.Runtime.Intrinsics.Vector128.Create(
                (byte)3, 0, 1, 2, 7, 4, 5, 6, 11, 8, 9, 10, 15, 12, 13, 14)));

    /// <summary>Die skalare Fassung der zwanzig Runden für einen Block.</summary>
    private static void Kern(ReadOnlySpan<uint> z, Span<byte> ziel)
    {
        // The rounds work on copies, so z stays intact for the addition at the end.
        uint x0 = z[0], x1 = z[1], x2 = z[2], x3 = z[3];
        uint x4 = z[4], x5 = z[5], x6 = z[6], x7 = z[7];
        uint x8 = z[8], x9 = z[9], x10 = z[10], x11 = z[11];
        uint x12 = z[12], x13 = z[13], x14 = z[14], x15 = z[15];

        // Ten double rounds, each a column round plus a diagonal round, make the twenty rounds of
        // ChaCha20.
        for (int runde = 0; runde < 10; runde++)
        {
            // Spaltenrunde
            Viertel(ref x0, ref x4, ref x8, ref x12);
            Viertel(ref x1, ref x5, ref x9, ref x13);
            Viertel(ref x2, ref x6, ref x10, ref x14);
            Viertel(ref x3, ref x7, ref x11, ref x15);
            // Diagonalrunde
            Viertel(ref x0, ref x5, ref x10, ref x15);
            Viertel(ref x1, ref x6, ref x11, ref x12);
            Viertel(ref x2, ref x7, ref x8, ref x13);
            Viertel(ref x3, ref x4, ref x9, ref x14);
        }

        // Adding the starting words back is part of the block function; without it, the rounds
        // could be undone from the output.
        BinaryPrimitives.WriteUInt32LittleEndian(ziel, x0 + z[0]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[4..], x1 + z[1]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[8..], x2 + z[2]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[12..], x3 + z[3]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[16..], x4 + z[4]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[20..], x5 + z[5]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[24..], x6 + z[6]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[28..], x7 + z[7]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[32..], x8 + z[8]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[36..], x9 + z[9]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[40..], x10 + z[10]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[44..], x11 + z[11]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[48..], x12 + z[12]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[52..], x13 + z[13]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[56..], x14 + z[14]);
        BinaryPrimitives.WriteUInt32LittleEndian(ziel[60..], x15 + z[15]);
    }

    /// <summary>Das Viertel (RFC 8439, Abschnitt 2.1).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void Viertel(ref uint a, ref uint b, ref uint c, ref uint d)
    {
        // The uint additions must wrap modulo 2^32; this relies on the default unchecked context.
        a += b; d = System.Numerics.BitOperations.RotateLeft(d ^ a, 16);
        c += d; b = System.Numerics.BitOperations.RotateLeft(b ^ c, 12);
        a += b; d = System.Numerics.BitOperations.RotateLeft(d ^ a, 8);
        c += d; b = System.Numerics.BitOperations.RotateLeft(b ^ c, 7);
    }

    private static void PruefeLaenge(int laenge, int erwartet, string name)
    {
        if (laenge != erwartet)
            throw new ArgumentException($"ChaCha20 erwartet hier genau {erwartet} Bytes.", name);
    }
}
