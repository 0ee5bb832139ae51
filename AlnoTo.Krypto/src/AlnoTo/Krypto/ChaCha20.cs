/*
 * Generates the ChaCha20 keystream and XORs it onto data, either as a single 64-byte block or over
 * input of any length. Each public entry point checks span lengths, builds a 16-word state and
 * hands it to the private Verschluessele. That method runs four blocks at a time through the
 * Vector128 path while the input and counter allow it, then finishes block by block with the
 * scalar routine. The 96-bit layout keeps a 32-bit counter in word 12. The 64-bit layout and
 * PrepareStateAndEncrypt treat words 12 and 13 as one 64-bit counter, carried when word 12 wraps.
 * The state lives on the stack and is cleared when the work ends.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;

namespace AlnoTo.Krypto;

/// <summary>
/// ChaCha20-Stromverschlüsselung nach RFC 8439.
/// </summary>
public static class ChaCha20
{
  /// <summary>
  /// Schlüssellänge in Bytes (256 Bit).
  /// </summary>
  public const int SchluesselLaenge = 32;

  /// <summary>
  /// Nonce-Länge im standardisierten 96-Bit-Format.
  /// </summary>
  public const int NonceLaenge = 12;

  /// <summary>
  /// Nonce-Länge im ursprünglichen 64-Bit-Format.
  /// </summary>
  public const int UrsprungNonceLaenge = 8;

  /// <summary>
  /// Blockgröße von ChaCha20 in Bytes.
  /// </summary>
  public const int BlockLaenge = 64;

  // Die vier festen Startworte aus RFC 8439: ASCII für "expand 32-byte k".
  private const uint AnfangA = 0x61707865;
  private const uint AnfangB = 0x3320646e;
  private const uint AnfangC = 0x79622d32;
  private const uint AnfangD = 0x6b206574;

  /// <summary>
  /// Process-wide switch shared by all threads. When set, Verschluessele skips the four-block
  /// vector loop, so the scalar and vector paths can be run on the same input.
  /// </summary>
  private static bool _skalarErzwingen;

  /// <summary>
  /// Erzwingt die skalare Berechnung, auch wenn Vektorbefehle verfügbar sind.
  /// </summary>
  internal static bool SkalarErzwingen
  {
    get => _skalarErzwingen;
    set => _skalarErzwingen = value;
  }

  /// <summary>
  /// Berechnet einen 64-Byte-ChaCha20-Block im standardisierten 96-Bit-Format.
  /// </summary>
  /// <param name="schluessel">32-Byte-Schlüssel.</param>
  /// <param name="zaehler">32-Bit-Blockzähler.</param>
  /// <param name="nonce">12-Byte-Nonce.</param>
  /// <param name="ziel">64-Byte-Ausgabe.</param>
  public static void Block(
      ReadOnlySpan<byte> schluessel,
      uint zaehler,
      ReadOnlySpan<byte> nonce,
      Span<byte> ziel)
  {
    // Each check throws ArgumentException for any length other than exactly the expected one, so
    // shorter and longer spans are both rejected before any state is built.
    PruefeLaenge(schluessel.Length, SchluesselLaenge, nameof(schluessel));
    PruefeLaenge(nonce.Length, NonceLaenge, nameof(nonce));
    PruefeLaenge(ziel.Length, BlockLaenge, nameof(ziel));

    // Word layout: 0–3 are the constants, 4–11 the key, 12 the counter, and 13–15 the three nonce
    // words read little-endian from bytes 0, 4 and 8.
    Span<uint> zustand = stackalloc uint[16];
    ErzeugeZustand(
        zustand,
        schluessel,
        zaehler,
        BinaryPrimitives.ReadUInt32LittleEndian(nonce),
        BinaryPrimitives.ReadUInt32LittleEndian(nonce[4..]),
        BinaryPrimitives.ReadUInt32LittleEndian(nonce[8..]));
    // Block always uses the scalar routine, whatever SkalarErzwingen says; a single block never
    // reaches the vector path.
    SkalaereCIChaCha20Block(zustand, ziel);
    // Wipes the key words from the stack once the block is written.
    zustand.Clear();
  }

  /// <summary>
  /// Versieht Klartext per XOR mit dem ChaCha20-Schlüsselstrom.
  /// </summary>
  /// <param name="schluessel">32-Byte-Schlüssel.</param>
  /// <param name="nonce">12-Byte-Nonce.</param>
  /// <param name="startZaehler">Blockzähler des ersten Schlüsselstrom-Blocks.</param>
  /// <param name="eingabe">Klartext.</param>
  /// <param name="ausgabe">Schlüsselstrom-Ausgabe gleicher Länge.</param>
  public static void Verschluessele(
      ReadOnlySpan<byte> schluessel,
      ReadOnlySpan<byte> nonce,
      uint startZaehler,
      ReadOnlySpan<byte> eingabe,
      Span<byte> ausgabe)
  {
    PruefeLaenge(schluessel.Length, SchluesselLaenge, nameof(schluessel));
    PruefeLaenge(nonce.Length, NonceLaenge, nameof(nonce));
    PruefeLaenge(ausgabe.Length, eingabe.Length, nameof(ausgabe));

    // Rounds up to whole blocks: 65 bytes give (65 + 63) / 64 = 2 blocks, and an empty input gives
    // 0. The arithmetic is done in long, so the sum cannot wrap.
    long bloecke = (eingabe.Length + 64L - 1) / 64;
    // The last block uses counter startZaehler + bloecke - 1. With startZaehler = uint.MaxValue
    // one block passes, but two blocks would need MaxValue + 1 and are rejected. An empty input
    // gives startZaehler - 1 and never throws.
    if (startZaehler + bloecke - 1 > uint.MaxValue)
      throw new ArgumentException(
          "Blockbereich überschreitet den 32-Bit-ChaCha20-Zähler.",
          nameof(eingabe));

    Span<uint> zustand = stackalloc uint[16];
    ErzeugeZustand(
        zustand,
        schluessel,
        startZaehler,
        BinaryPrimitives.ReadUInt32LittleEndian(nonce),
        BinaryPrimitives.ReadUInt32LittleEndian(nonce[4..]),
        BinaryPrimitives.ReadUInt32LittleEndian(nonce[8..]));
    // verlaengern is false, so word 13 stays a nonce word and the counter never carries into it.
    // The range check above ensures the data ends before the counter could wrap.
    Verschluessele(zustand, verlaengern: false, eingabe, ausgabe);
  }

  /// <summary>
  /// Versieht Klartext per XOR mit dem ursprünglichen 64-Bit-Nonce-Layout.
  /// </summary>
  /// <param name="schluessel">32-Byte-Schlüssel.</param>
  /// <param name="nonce">8-Byte-Nonce.</param>
  /// <param name="startZaehler">64-Bit-Blockzähler.</param>
  /// <param name="eingabe">Klartext.</param>
  /// <param name="ausgabe">Schlüsselstrom-Ausgabe gleicher Länge.</param>
  public static void VerschluesseleUrsprung(
      ReadOnlySpan<byte> schluessel,
      ReadOnlySpan<byte> nonce,
      ulong startZaehler,
      ReadOnlySpan<byte> eingabe,
      Span<byte> ausgabe)
  {
    PruefeLaenge(schluessel.Length, SchluesselLaenge, nameof(schluessel));
    PruefeLaenge(nonce.Length, UrsprungNonceLaenge, nameof(nonce));
    PruefeLaenge(ausgabe.Length, eingabe.Length, nameof(ausgabe));

    Span<uint> zustand = stackalloc uint[16];
    // In the 64-bit layout the counter fills words 12 (low half) and 13 (high half), and the
    // 8-byte nonce fills words 14 and 15. For example, startZaehler = 0x1_0000_0002 gives word 12
    // = 2 and word 13 = 1.
    ErzeugeZustand(
        zustand,
        schluessel,
        (uint)startZaehler,
        (uint)(startZaehler >> 32),
        BinaryPrimitives.ReadUInt32LittleEndian(nonce),
        BinaryPrimitives.ReadUInt32LittleEndian(nonce[4..]));
    // verlaengern lets a wrap of word 12 carry into word 13, so the stream continues across the
    // 2^32-block boundary; no length limit is checked here.
    Verschluessele(zustand, verlaengern: true, eingabe, ausgabe);
  }

  /// <summary>
  /// Verschlüsselt mit bereits gelesenen Schlüsselworten, einem 64-Bit-Zähler
  /// und einer als Big-Endian abgelegten 64-Bit-Nonce.
  /// </summary>
  internal static void PrepareStateAndEncrypt(
      ReadOnlySpan<uint> schluesselWorte,
      ulong nonce,
      ulong zaehler,
      ReadOnlySpan<byte> eingabe,
      Span<byte> ausgabe)
  {
    // Builds the same 64-bit-counter layout as VerschluesseleUrsprung without any length checks.
    // schluesselWorte is copied into words 4 onward, in the form LeseSchluessel produces.
    Span<uint> zustand = stackalloc uint[16];
    zustand[0] = AnfangA;
    zustand[1] = AnfangB;
    zustand[2] = AnfangC;
    zustand[3] = AnfangD;
    schluesselWorte.CopyTo(zustand[4..]);
    zustand[NonceLaenge] = (uint)zaehler;
    zustand[13] = (uint)(zaehler >> 32);
    // The high half of nonce goes into word 14 and the low half into word 15, each byte-swapped. A
    // nonce whose 8 bytes were read big-endian therefore lands in the state as the same bytes read
    // little-endian.
    zustand[14] = BinaryPrimitives.ReverseEndianness((uint)(nonce >> 32));
    zustand[15] = BinaryPrimitives.ReverseEndianness((uint)nonce);
    Verschluessele(zustand, verlaengern: true, eingabe, ausgabe);
  }

  /// <summary>
  /// Reads the 32-byte key as eight little-endian words. The caller must supply at least 32 bytes
  /// and 8 word slots, otherwise the span access throws.
  /// </summary>
  internal static void LeseSchluessel(ReadOnlySpan<byte> schluessel, Span<uint> worte)
  {
    for (int i = 0; i < 8; i++)
      worte[i] = BinaryPrimitives.ReadUInt32LittleEndian(schluessel[(i * 4)..]);
  }

  /// <summary>
  /// Fills the 16-word state in RFC 8439 order. The caller decides what the three words after the
  /// counter mean: three nonce words in the 96-bit layout, or a high counter word plus two nonce
  /// words in the 64-bit layout.
  /// </summary>
  private static void ErzeugeZustand(
      Span<uint> zustand,
      ReadOnlySpan<byte> schluessel,
      uint zaehler,
      uint nonceA,
      uint nonceB,
      uint nonceC)
  {
    zustand[0] = AnfangA;
    zustand[1] = AnfangB;
    zustand[2] = AnfangC;
    zustand[3] = AnfangD;
    LeseSchluessel(schluessel, zustand.Slice(4, 8));
    // NonceLaenge is 12 and serves here as the index of the counter word, as it does throughout
    // this class.
    zustand[NonceLaenge] = zaehler;
    zustand[13] = nonceA;
    zustand[14] = nonceB;
    zustand[15] = nonceC;
  }

  /// <summary>
  /// Shared core of all XOR entry points. It consumes eingabe in order and advances the counter in
  /// zustand after each block, so output byte n uses keystream block startCounter + n / 64,
  /// whichever path produced it.
  /// </summary>
  private static void Verschluessele(
      Span<uint> zustand,
      bool verlaengern,
      ReadOnlySpan<byte> eingabe,
      Span<byte> ausgabe)
  {
    // The vector loop runs only for at least 256 remaining bytes. It stops early when counter + 3
    // would exceed uint.MaxValue, leaving the rest to the scalar loop, which handles the carry
    // block by block.
    if (Vector128.IsHardwareAccelerated && !SkalarErzwingen)
    {
      // Verarbeitet vier Blöcke auf einmal, solange der Zähler dabei nicht überläuft.
      while (eingabe.Length >= 4 * BlockLaenge && zustand[NonceLaenge] <= uint.MaxValue - 3)
      {
        Verschlussel2x128AMD(zustand, eingabe[..(4 * BlockLaenge)], ausgabe[..(4 * BlockLaenge)]);
        eingabe = eingabe[(4 * BlockLaenge)..];
        ausgabe = ausgabe[(4 * BlockLaenge)..];
        // After four blocks the counter reaches exactly 0 only if it was uint.MaxValue - 3; in the
        // 64-bit layout that wrap is carried into word 13.
        zustand[NonceLaenge] += 4;
        if (verlaengern && zustand[NonceLaenge] == 0)
          zustand[13]++;
      }
    }

    // Remaining input is taken one keystream block at a time, including a final partial block of 1
    // to 63 bytes.
    Span<byte> schluesselstrom = stackalloc byte[BlockLaenge];
    while (!eingabe.IsEmpty)
    {
      SkalaereCIChaCha20Block(zustand, schluesselstrom);
      int laenge = Math.Min(BlockLaenge, eingabe.Length);
      // Full blocks are XORed eight bytes at a time. Both sides are read and written
      // little-endian, so the result matches the bytewise XOR of the partial branch.
      if (laenge == BlockLaenge)
      {
        for (int i = 0; i < BlockLaenge; i += 8)
        {
          ulong wort = BinaryPrimitives.ReadUInt64LittleEndian(eingabe[i..]) ^
                       BinaryPrimitives.ReadUInt64LittleEndian(schluesselstrom[i..]);
          BinaryPrimitives.WriteUInt64LittleEndian(ausgabe[i..], wort);
        }
      }
      else
      {
        for (int i = 0; i < laenge; i++)
          ausgabe[i] = (byte)(eingabe[i] ^ schluesselstrom[i]);
      }

      eingabe = eingabe[laenge..];
      ausgabe = ausgabe[laenge..];
      // In the 32-bit layout, a wrap to 0 here is reached only after the last block the public
      // range check allowed.
      zustand[NonceLaenge]++;
      if (verlaengern && zustand[NonceLaenge] == 0)
        zustand[13]++;
    }
    // Keystream and state are both wiped on exit. The caller's state span is cleared too, so it
    // cannot be reused for a second call.
    schluesselstrom.Clear();
    zustand.Clear();
  }

  /// <summary>
  /// Berechnet vier aufeinanderfolgende Schlüsselstrom-Blöcke parallel
  /// und verknüpft sie per XOR mit 256 Byte Eingabe.
  /// </summary>
  private static void Verschlussel2x128AMD(
      ReadOnlySpan<uint> zustand0,
      ReadOnlySpan<byte> eingabe,
      Span<byte> ausgabe)
  {
    // Lane k of every vector holds state word j of block k. Constant, key and nonce words are
    // broadcast to all four lanes; only the counter row differs, with lanes counter + 0, 1, 2, 3.
    var ux0 = Vector128.Create(zustand0[0]);
    var ux1 = Vector128.Create(zustand0[1]);
    var ux2 = Vector128.Create(zustand0[2]);
    var ux3 = Vector128.Create(zustand0[3]);
    var ux4 = Vector128.Create(zustand0[4]);
    var ux5 = Vector128.Create(zustand0[5]);
    var ux6 = Vector128.Create(zustand0[6]);
    var ux7 = Vector128.Create(zustand0[7]);
    var ux8 = Vector128.Create(zustand0[8]);
    var ux9 = Vector128.Create(zustand0[9]);
    var ux10 = Vector128.Create(zustand0[10]);
    var ux11 = Vector128.Create(zustand0[11]);
    var increment = Vector128.Create(0u, 1, 2, 3);
    var ux12 = Vector128.Create(zustand0[NonceLaenge]) + increment;
    // ux12 keeps the per-lane counters for the final addition, while ux13 is the working copy.
    // From here on, ux13 to ux16 stand for state words 12 to 15.
    var ux13 = ux12;
    var ux14 = Vector128.Create(zustand0[13]);
    var ux15 = Vector128.Create(zustand0[14]);
    var ux16 = Vector128.Create(zustand0[15]);

    // Ten double rounds make the 20 ChaCha rounds: four column quarter-rounds, then four diagonal
    // ones, mirroring SkalaereCIChaCha20Block.
    for (int i = 0; i < 10; i++)
    {
      Viertelwende(ref ux0, ref ux4, ref ux8, ref ux13);
      Viertelwende(ref ux1, ref ux5, ref ux9, ref ux14);
      Viertelwende(ref ux2, ref ux6, ref ux10, ref ux15);
      Viertelwende(ref ux3, ref ux7, ref ux11, ref ux16);

      Viertelwende(ref ux0, ref ux5, ref ux10, ref ux16);
      Viertelwende(ref ux1, ref ux6, ref ux11, ref ux13);
      Viertelwende(ref ux2, ref ux7, ref ux8, ref ux14);
      Viertelwende(ref ux3, ref ux4, ref ux9, ref ux15);
    }

    // Each call adds the original state back to four rows and writes the matching 16 bytes of all
    // four blocks, at offsets 0, 16, 32 and 48 within each block. The spans must hold 256 bytes,
    // since the stores below do no bounds checks.
    ref byte eingabeReferenz = ref MemoryMarshal.GetReference(eingabe);
    ref byte ausgabeReferenz = ref MemoryMarshal.GetReference(ausgabe);
    SchreibeBechte128UND128Haermet(
        ref eingabeReferenz,
        ref ausgabeReferenz,
        0,
        ux0 + Vector128.Create(zustand0[0]),
        ux1 + Vector128.Create(zustand0[1]),
        ux2 + Vector128.Create(zustand0[2]),
        ux3 + Vector128.Create(zustand0[3]));
    SchreibeBechte128UND128Haermet(
        ref eingabeReferenz,
        ref ausgabeReferenz,
        16,
        ux4 + Vector128.Create(zustand0[4]),
        ux5 + Vector128.Create(zustand0[5]),
        ux6 + Vector128.Create(zustand0[6]),
        ux7 + Vector128.Create(zustand0[7]));
    SchreibeBechte128UND128Haermet(
        ref eingabeReferenz,
        ref ausgabeReferenz,
        32,
        ux8 + Vector128.Create(zustand0[8]),
        ux9 + Vector128.Create(zustand0[9]),
        ux10 + Vector128.Create(zustand0[10]),
        ux11 + Vector128.Create(zustand0[11]));
    // The counter row is added back with ux12, the per-lane counters, so each block gets its own
    // counter word.
    SchreibeBechte128UND128Haermet(
        ref eingabeReferenz,
        ref ausgabeReferenz,
        48,
        ux13 + ux12,
        ux14 + Vector128.Create(zustand0[13]),
        ux15 + Vector128.Create(zustand0[14]),
        ux16 + Vector128.Create(zustand0[15]));
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static void SchreibeBechte128UND128Haermet(
      ref byte eingabe,
      ref byte ausgabe,
      nuint versatz,
      Vector128<uint> x0,
      Vector128<uint> x4,
      Vector128<uint> x8,
      Vector128<uint> x12)
  {
    // Transposes four row vectors (lane = block) into block slices. Zipping 32-bit lanes pairs
    // rows 0/1 and 2/3, then zipping 64-bit halves gives [r0, r1, r2, r3] for one block. Low
    // halves serve blocks 0 and 1, high halves blocks 2 and 3, hence the offsets versatz, +64,
    // +128 and +192.
    var b0 = MakeShuffle128(x0, x4, oben: false);
    var b2 = MakeShuffle128(x0, x4, oben: true);
    var b1 = MakeShuffle128(x8, x12, oben: false);
    var b3 = MakeShuffle128(x8, x12, oben: true);

    WriteVector128(ref eingabe, ref ausgabe, versatz, MakeShuffle256(b0, b1, oben: false));
    WriteVector128(ref eingabe, ref ausgabe, versatz + BlockLaenge, MakeShuffle256(b0, b1, oben: true));
    WriteVector128(ref eingabe, ref ausgabe, versatz + 128, MakeShuffle256(b2, b3, oben: false));
    WriteVector128(ref eingabe, ref ausgabe, versatz + 192, MakeShuffle256(b2, b3, oben: true));
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static void WriteVector128(
      ref byte eingabe,
      ref byte ausgabe,
      nuint versatz,
      Vector128<uint> ergebnis)
  {
    // On big-endian hosts each 32-bit word is byte-swapped so the keystream bytes come out
    // little-endian as ChaCha20 specifies. The result is XORed with 16 input bytes at versatz and
    // stored at the same output offset.
    var daten = BitConverter.IsLittleEndian
        ? Vector128.AsByte(ergebnis)
        : Vector128.Shuffle(
            Vector128.AsByte(ergebnis),
            Vector128.Create((byte)3, 2, 1, 0, 7, 6, 5, 4, 11, 10, 9, 8, 15, 14, 13, 12));
    var schlusselstrom = Vector128.LoadUnsafe(ref eingabe, versatz) ^ daten;
    schlusselstrom.StoreUnsafe(ref ausgabe, versatz);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static Vector128<uint> MakeShuffle128(
      Vector128<uint> lower,
      Vector128<uint> upper,
      bool oben)
  {
    // Interleaves 32-bit lanes: low gives [lower0, upper0, lower1, upper1] and high gives [lower2,
    // upper2, lower3, upper3]. The Arm instructions, the x86 instructions and the element-wise
    // fallback all produce this order.
    if (AdvSimd.Arm64.IsSupported)
    {
      return oben ? AdvSimd.Arm64.ZipHigh(lower, upper) : AdvSimd.Arm64.ZipLow(lower, upper);
    }

    if (Sse2.IsSupported)
    {
      return oben ? Sse2.UnpackHigh(lower, upper) : Sse2.UnpackLow(lower, upper);
    }

    int indexLower = oben ? 2 : 0;
    return Vector128.Create(
        Vector128.GetElement(lower, indexLower),
        Vector128.GetElement(upper, indexLower),
        Vector128.GetElement(lower, indexLower + 1),
        Vector128.GetElement(upper, indexLower + 1));
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static Vector128<uint> MakeShuffle256(
      Vector128<uint> lower,
      Vector128<uint> upper,
      bool oben)
  {
    // Same interleave on 64-bit halves: low gives [lower.lo, upper.lo] and high gives [lower.hi,
    // upper.hi], each half carrying two 32-bit words.
    var lower64 = Vector128.AsUInt64(lower);
    var upper64 = Vector128.AsUInt64(upper);
    if (AdvSimd.Arm64.IsSupported)
      return Vector128.AsUInt32(oben ? AdvSimd.Arm64.ZipHigh(lower64, upper64) : AdvSimd.Arm64.ZipLow(lower64, upper64));

    if (Sse2.IsSupported)
      return Vector128.AsUInt32(oben ? Sse2.UnpackHigh(lower64, upper64) : Sse2.UnpackLow(lower64, upper64));

    int index64 = oben ? 1 : 0;
    return Vector128.AsUInt32(Vector128.Create(
        Vector128.GetElement(lower64, index64), Vector128.GetElement(upper64, index64)));
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static void Viertelwende(
      ref Vector128<uint> x0,
      ref Vector128<uint> x4,
      ref Vector128<uint> x8,
      ref Vector128<uint> x12)
  {
    // One ChaCha quarter-round applied to four blocks at once, with the same add, XOR and rotate
    // sequence as RundeA.
    x0 += x4;
    x12 = rotateLeft16(x12 ^ x0);
    x8 += x12;
    x4 = RotateLeft12(x4 ^ x8);
    x0 += x4;
    x12 = RotateLeft8(x12 ^ x0);
    x8 += x12;
    x4 = RotateLeft7(x4 ^ x8);
  }

  /// <summary>
  /// Rotate by 12. On Arm, ShiftLeftAndInsert places wert &lt;&lt; 12 over the low 12 bits taken
  /// from wert &gt;&gt; 20; elsewhere a shift and OR give the same word.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static Vector128<uint> RotateLeft12(Vector128<uint> wert) =>
      AdvSimd.IsSupported
          ? AdvSimd.ShiftLeftAndInsert(AdvSimd.ShiftRightLogical(wert, 20), wert, 12)
          : Vector128.ShiftLeft(wert, 12) | Vector128.ShiftRightLogical(wert, 20);

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static Vector128<uint> RotateLeft7(Vector128<uint> wert) =>
      AdvSimd.IsSupported
          ? AdvSimd.ShiftLeftAndInsert(AdvSimd.ShiftRightLogical(wert, 25), wert, 7)
          : Vector128.ShiftLeft(wert, 7) | Vector128.ShiftRightLogical(wert, 25);

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static Vector128<uint> rotateLeft16(Vector128<uint> wert)
  {
    // Rotate by 16 swaps the two 16-bit halves of each word, either by a byte shuffle or by
    // reversing the 16-bit elements within each 32-bit lane.
    return !AdvSimd.IsSupported
        ? Vector128.AsUInt32(Vector128.Shuffle(
            Vector128.AsByte(wert),
            Vector128.Create((byte)2, 3, 0, 1, 6, 7, 4, 5, 10, 11, 8, 9, 14, 15, 12, 13)))
        : Vector128.AsUInt32(AdvSimd.ReverseElement16(Vector128.AsInt32(wert)));
  }

  /// <summary>
  /// Rotate by 8 as a byte shuffle: within each little-endian word the top byte moves to the
  /// bottom, so 0x11223344 becomes 0x22334411.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static Vector128<uint> RotateLeft8(Vector128<uint> wert) =>
      Vector128.AsUInt32(Vector128.Shuffle(
          Vector128.AsByte(wert),
          Vector128.Create((byte)3, 0, 1, 2, 7, 4, 5, 6, 11, 8, 9, 10, 15, 12, 13, 14)));

  /// <summary>
  /// Computes one 64-byte keystream block from zustand without changing it. The rounds work on
  /// local copies, and the original words are added back before the little-endian output. ziel must
  /// hold at least 64 bytes.
  /// </summary>
  private static void SkalaereCIChaCha20Block(
      ReadOnlySpan<uint> zustand,
      Span<byte> ziel)
  {
    uint x0 = zustand[0];
    uint x1 = zustand[1];
    uint x2 = zustand[2];
    uint x3 = zustand[3];
    uint x4 = zustand[4];
    uint x5 = zustand[5];
    uint x6 = zustand[6];
    uint x7 = zustand[7];
    uint x8 = zustand[8];
    uint x9 = zustand[9];
    uint x10 = zustand[10];
    uint x11 = zustand[11];
    uint x12 = zustand[NonceLaenge];
    uint x13 = zustand[13];
    uint x14 = zustand[14];
    uint x15 = zustand[15];

    for (int runde = 0; runde < 10; runde++)
    {
      RundeA(ref x0, ref x4, ref x8, ref x12);
      RundeA(ref x1, ref x5, ref x9, ref x13);
      RundeA(ref x2, ref x6, ref x10, ref x14);
      RundeA(ref x3, ref x7, ref x11, ref x15);
      RundeA(ref x0, ref x5, ref x10, ref x15);
      RundeA(ref x1, ref x6, ref x11, ref x12);
      RundeA(ref x2, ref x7, ref x8, ref x13);
      RundeA(ref x3, ref x4, ref x9, ref x14);
    }

    BinaryPrimitives.WriteUInt32LittleEndian(ziel, x0 + zustand[0]);
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[4..], x1 + zustand[1]);
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[8..], x2 + zustand[2]);
    // ziel[NonceLaenge..] is byte offset 12, the fourth output word.
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[NonceLaenge..], x3 + zustand[3]);
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[16..], x4 + zustand[4]);
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[20..], x5 + zustand[5]);
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[24..], x6 + zustand[6]);
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[28..], x7 + zustand[7]);
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[32..], x8 + zustand[8]);
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[36..], x9 + zustand[9]);
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[40..], x10 + zustand[10]);
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[44..], x11 + zustand[11]);
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[48..], x12 + zustand[NonceLaenge]);
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[52..], x13 + zustand[13]);
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[56..], x14 + zustand[14]);
    BinaryPrimitives.WriteUInt32LittleEndian(ziel[60..], x15 + zustand[15]);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static void RundeA(
      ref uint a,
      ref uint b,
      ref uint c,
      ref uint d)
  {
    // RFC 8439 quarter-round on 32-bit words, with rotations of 16, 12, 8 and 7.
    a += b;
    d = BitOperations.RotateLeft(d ^ a, 16);
    c += d;
    b = BitOperations.RotateLeft(b ^ c, 12);
    a += b;
    d = BitOperations.RotateLeft(d ^ a, 8);
    c += d;
    b = BitOperations.RotateLeft(b ^ c, 7);
  }

  private static void PruefeLaenge(int laenge, int erwartet, string parameter)
  {
    // Requires an exact length match; the message gives the expected size, and the parameter name
    // identifies the span.
    if (laenge != erwartet)
      throw new ArgumentException(
          $"Erwartet wurden genau {erwartet} Byte.",
          parameter);
  }
}
