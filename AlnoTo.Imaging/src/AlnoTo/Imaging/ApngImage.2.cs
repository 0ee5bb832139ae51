/*
 * Reads and writes animated PNGs. IsAnimated scans chunk headers for an acTL that comes before the
 * first image data. DecodeAnimation parses every chunk into frame descriptions, rebuilds each
 * frame as a standalone PNG for PngDecoder, and composites the results onto one RGBA canvas,
 * applying blend and dispose operations in file order. Files without usable animation data fall
 * back to a single still image. EncodeAnimation writes full-size, unfiltered RGBA frames, the
 * first in IDAT and the rest in fdAT, with one sequence counter shared by the fcTL and fdAT
 * chunks.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlnoTo.Kompression;
namespace AlnoTo.Imaging;
/// <summary>
/// Animierte PNGs (APNG). Das Standbild eines APNG ist ein gewoehnliches PNG und laeuft daher auch
/// durch <see cref="PngDecoder"/>. <see cref="DecodeAnimation"/> legt die Teilbilder auf einen
/// gemeinsamen RGBA-Puffer (beide Ueberlagerungsarten, dispose_op <c>background</c> und <c>previous</c>).
/// </summary>
public static partial class ApngImage
{
    /// <summary>
    /// The eight-byte PNG signature, checked by both readers and written first by both writers.
    /// </summary>
    static ReadOnlySpan<byte> Signature => new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>true, wenn das PNG mehrere Bilder traegt (APNG).</summary>
    public static bool IsAnimated(ReadOnlySpan<byte> data)
    {
        // Only chunk headers are read here, so a file whose last chunk is cut short still gets an
        // answer instead of an exception.
        if (data.Length < 8 || !data[..8].SequenceEqual(Signature)) return false;
        long o = 8;
        while (o + 8 <= data.Length)
        {
            long l = BinaryPrimitives.ReadUInt32BigEndian(data.Slice((int)o, 4));
            var typ = data.Slice((int)o + 4, 4);
            // acTL counts only if it appears before the first IDAT or IEND, which is where the
            // APNG layout places it.
            if (typ.SequenceEqual("acTL"u8)) return true;
            if (typ.SequenceEqual("IDAT"u8) || typ.SequenceEqual("IEND"u8)) return false;
            // Each chunk occupies 4 length bytes, 4 type bytes, the data and a 4-byte CRC, hence
            // 12 plus the data length.
            o += 12 + l;
        }
        return false;
    }

    /// <summary>
    /// Liest eine (APNG-)Animation. Ein gewoehnliches PNG gibt genau ein Bild mit
    /// <see cref="AnimationFrame.DelayMilliseconds"/> 0 zurueck. <paramref name="maxTotalPixels"/>
    /// begrenzt Speicher und Dekodierarbeit: die Pixel aller Bilder werden zusammengerechnet, Bilder
    /// darueber hinaus entfallen (das erste bleibt immer).
    /// </summary>
    public static ApngAnimation DecodeAnimation(ReadOnlyMemory<byte> data, long maxTotalPixels = long.MaxValue)
    {
        var bytes = data.Span;
        if (bytes.Length < 8 || !bytes[..8].SequenceEqual(Signature))
            throw new InvalidDataException("Kein PNG (Signatur fehlt).");
        byte[]? ihdr = null;
        var hilfsbloecke = new List<(string Typ, byte[] Inhalt)>();
        var teilbilder = new List<Teilbild>();
        int wiederholungen = 0;           // acTL: 0 = unendlich
        bool apng = false;
        Teilbild? aktuell = null;          // fcTL schaltet das folgende Bild um
        var standbildDaten = new List<byte>();
        bool idat = false;
        int ziel = 8;
        while (ziel + 8 <= bytes.Length)
        {
            // The length is clamped to int.MaxValue, and the end check below is done in long
            // arithmetic, so a huge declared length throws instead of wrapping around.
            int l = (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(ziel, 4)));
            if (l < 0 || ziel + 12L + l > bytes.Length) throw new InvalidDataException("PNG-Block liegt ausserhalb der Datei.");
            string typ = System.Text.Encoding.ASCII.GetString(bytes.Slice(ziel + 4, 4));
            // The data is copied out because spans cannot be kept in the lists that outlive this
            // loop.
            var inhalt = bytes.Slice(ziel + 8, l).ToArray();
            ziel += 12 + l;
            switch (typ)
            {
                // If IHDR occurs more than once, the last one wins.
                case "IHDR": ihdr = inhalt; break;
                // These ancillary chunks are replayed, in file order, into every per-frame PNG so
                // that palette, transparency and colour information apply to each frame.
                case "PLTE": case "tRNS": case "gAMA": case "cHRM": case "sRGB":
                    hilfsbloecke.Add((typ, inhalt)); break;
                case "acTL":
                    // A truncated acTL is ignored and leaves apng false. Only num_plays at offset
                    // 4 is read; the frame count at offset 0 is not used.
                    if (inhalt.Length < 8) break;
                    apng = true;
                    wiederholungen = (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(inhalt.AsSpan(4, 4)));
                    break;
                case "fcTL":
                    if (inhalt.Length < 26) break;
                    // A new fcTL closes the frame opened by the previous one.
                    if (aktuell != null) teilbilder.Add(aktuell);
                    aktuell = LiesFrameControl(inhalt);
                    break;
                case "IDAT":
                    // IDAT gehoert nur dann zur Bildfolge, wenn ein fcTL davor steht.
                    idat = true;
                    standbildDaten.AddRange(inhalt);
                    // Example: with acTL, fcTL, IDAT, fcTL, fdAT, the IDAT feeds the first frame
                    // and the fdAT the second. With acTL, IDAT, fcTL, fdAT, the IDAT is only the
                    // default image and the animation starts with the fdAT frame.
                    if (aktuell != null && teilbilder.Count == 0) aktuell.Daten.AddRange(inhalt);
                    break;
                case "fdAT":
                    // fdAT data without an open fcTL is dropped. Frames are ordered by position in
                    // the file, not by their sequence numbers.
                    if (inhalt.Length < 4 || aktuell == null) break;   // Folgenummer abschneiden
                    aktuell.Daten.AddRange(inhalt.AsSpan(4).ToArray());
                    break;
                case "IEND":
                    // Jumping to the end stops the loop, so any bytes after IEND are ignored.
                    ziel = bytes.Length;
                    break;
            }
        }
        // The last frame has no following fcTL to close it, so it is added here.
        if (aktuell != null) teilbilder.Add(aktuell);
        if (ihdr == null || ihdr.Length < 13 || !idat) throw new InvalidDataException("PNG ohne Kopf oder ohne Bilddaten.");
        int breite = (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(ihdr.AsSpan(0, 4)));
        int hoehe = (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(ihdr.AsSpan(4, 4)));
        // Values are clamped to int.MaxValue and then capped at 64,000,000 pixels: 8000x8000
        // passes, 8001x8000 throws. The cap also keeps breite*hoehe*4 well within int range for
        // the canvas allocation.
        if (breite <= 0 || hoehe <= 0 || (long)breite * hoehe > 64_000_000L)
            throw new InvalidDataException($"PNG: unbrauchbare Masse {breite}x{hoehe}.");
        // Teilbilder ohne Bilddaten zaehlen nicht.
        var mitDaten = teilbilder.Where(t => t.Daten.Count > 0).ToList();
        // Kein acTL oder kein Teilbild mit Daten: ein gewoehnliches PNG.
        if (!apng || mitDaten.Count == 0)
            return new ApngAnimation(breite, hoehe, new[] { new AnimationFrame(PngDecoder.Decode(data.Span), 0) }, 0);
        // The canvas starts zero-filled, that is, fully transparent.
        var bild = new byte[breite * hoehe * 4];
        var frames = new List<AnimationFrame>();
        byte[]? sicherung = null;         // dispose_op previous: der Puffer, wie er vor dem Teilbild aussah
        foreach (var teil in mitDaten)
        {
            // The budget counts whole canvases, not sub-frame sizes, and the first frame is always
            // kept. Example: at 100x100 with maxTotalPixels 25,000, frames one (10,000) and two
            // (20,000) are kept, and frame three (30,000) stops the loop, dropping it and every
            // later frame.
            if (frames.Count > 0 && (long)breite * hoehe * (frames.Count + 1) > maxTotalPixels) break;
            var teilBild = PngDecoder.Decode(BaueEinzelPng(ihdr, hilfsbloecke, teil));
            // The snapshot is taken before painting, so dispose_op previous restores the canvas as
            // it was before this frame.
            if (teil.Dispose == ApngDisposeWiederherstellen) sicherung = (byte[])bild.Clone();
            Male(bild, breite, hoehe, teilBild, teil.X, teil.Y, teil.Blend == ApngBlendUeberlagern);
            // Each output frame gets its own copy of the canvas, because later painting and
            // disposal keep changing bild.
            frames.Add(new AnimationFrame(new RgbaImage(breite, hoehe, (byte[])bild.Clone()), teil.DelayMs));
            // Disposal runs after the frame has been captured, so it only affects what the next
            // frame is drawn on. dispose_op 0 leaves the canvas unchanged.
            switch (teil.Dispose)
            {
                // The cleared area uses the decoded frame size, which comes from the fcTL width
                // and height written into the rebuilt IHDR.
                case ApngDisposeTeilbeschaedigt: Loesche(bild, breite, hoehe, teil.X, teil.Y, teilBild.Width, teilBild.Height); break;
                case ApngDisposeWiederherstellen: if (sicherung != null) bild = (byte[])sicherung.Clone(); break;
            }
        }
        return new ApngAnimation(breite, hoehe, frames, wiederholungen);
    }

    /// <summary>Schreibt einen APNG. Alle Bilder muessen dieselben Masse haben; ein IHDR traegt nur eines.</summary>
    public static byte[] EncodeAnimation(IReadOnlyList<AnimationFrame> frames, int loopCount = 0)
    {
        ArgumentNullException.ThrowIfNull(frames);
        if (frames.Count == 0) throw new ArgumentException("Eine Animation braucht mindestens ein Einzelbild.", nameof(frames));
        int breite = frames[0].Image.Width;
        int hoehe = frames[0].Image.Height;
        foreach (var f in frames)
        {
            ArgumentNullException.ThrowIfNull(f);
            if (f.Image.Width != breite || f.Image.Height != hoehe)
                throw new ArgumentException("Alle Einzelbilder einer Animation muessen dieselben Masse haben.", nameof(frames));
        }
        using var ms = new MemoryStream();
        ms.Write(Signature);
        var kopf = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(kopf.AsSpan(0, 4), (uint)breite);
        BinaryPrimitives.WriteUInt32BigEndian(kopf.AsSpan(4, 4), (uint)hoehe);
        // Bytes 10 to 12 stay 0: compression method 0, filter method 0 and no interlacing.
        kopf[8] = 8; kopf[9] = 6;       // Bit-Tiefe 8, Farbart 6 (RGBA)
        SchreibeBlock(ms, "IHDR", kopf);
        var acTL = new byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(acTL.AsSpan(0, 4), (uint)frames.Count);
        // Negative loop counts are written as 0.
        BinaryPrimitives.WriteUInt32BigEndian(acTL.AsSpan(4, 4), (uint)Math.Max(0, loopCount));
        SchreibeBlock(ms, "acTL", acTL);
        // One counter numbers fcTL and fdAT chunks together: frame 0 gets fcTL 0 and a plain IDAT,
        // frame 1 gets fcTL 1 and fdAT 2, frame 2 gets fcTL 3 and fdAT 4.
        uint folge = 0;
        for (int i = 0; i < frames.Count; i++)
        {
            SchreibeBlock(ms, "fcTL", BaueFrameControl(folge++, breite, hoehe, frames[i].DelayMilliseconds));
            var idat = Zlib.Deflate(Zeilen(frames[i].Image));
            // The first frame goes into IDAT, so it also serves as the still image for decoders
            // that ignore animation chunks.
            if (i == 0) SchreibeBlock(ms, "IDAT", idat);
            else
            {
                var fdAT = new byte[4 + idat.Length];
                BinaryPrimitives.WriteUInt32BigEndian(fdAT.AsSpan(0, 4), folge++);
                idat.CopyTo(fdAT, 4);
                SchreibeBlock(ms, "fdAT", fdAT);
            }
        }
        SchreibeBlock(ms, "IEND", ReadOnlySpan<byte>.Empty);
        return ms.ToArray();
    }

    /// <summary>
    /// Values not listed here, dispose_op 0 and blend_op 0, take the default paths: the canvas is
    /// kept, and pixels are copied over it.
    /// </summary>
    const int ApngDisposeTeilbeschaedigt = 1;     // dispose_op 1: Teilbildflaeche danach loeschen
    const int ApngDisposeWiederherstellen = 2;    // dispose_op 2: Puffer von vor dem Teilbild
    const int ApngBlendUeberlagern = 1;           // blend_op 1: mit dem Bild darunter verrechnen

    /// <summary>
    /// Holds the fcTL fields of one frame together with its compressed image data, concatenated
    /// from IDAT or from fdAT chunks with their sequence numbers removed.
    /// </summary>
    sealed class Teilbild
    {
        public int Width { get; init; }
        public int Height { get; init; }
        public int X { get; init; }
        public int Y { get; init; }
        public int DelayMs { get; init; }
        public int Dispose { get; init; }
        public int Blend { get; init; }
        public List<byte> Daten { get; } = new();
    }

    static Teilbild LiesFrameControl(byte[] inhalt)
    {
        ushort delayZaehler = BinaryPrimitives.ReadUInt16BigEndian(inhalt.AsSpan(20, 2));
        ushort delayNenner = BinaryPrimitives.ReadUInt16BigEndian(inhalt.AsSpan(22, 2));
        double millisekunden = delayZaehler * 1000.0;
        // The delay is numerator/denominator seconds, and a denominator of 0 is treated as 100.
        // Examples: 1/10 gives 100 ms, and 3/0 gives 3000/100 = 30 ms.
        int delayMs = (int)Math.Round(millisekunden / (delayNenner == 0 ? 100 : delayNenner));
        return new Teilbild
        {
            Width = (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(inhalt.AsSpan(4, 4))),
            Height = (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(inhalt.AsSpan(8, 4))),
            X = (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(inhalt.AsSpan(12, 4))),
            Y = (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(inhalt.AsSpan(16, 4))),
            DelayMs = delayMs,
            Dispose = inhalt[24],
            Blend = inhalt[25],
        };
    }

    /// <summary>
    /// Every encoded frame covers the full canvas at offset 0,0. Delays are clamped to 0..65535 ms,
    /// so 70000 is written as 65535.
    /// </summary>
    static byte[] BaueFrameControl(uint folge, int breite, int hoehe, int delayMs)
    {
        var inhalt = new byte[26];
        BinaryPrimitives.WriteUInt32BigEndian(inhalt.AsSpan(0, 4), folge);
        BinaryPrimitives.WriteUInt32BigEndian(inhalt.AsSpan(4, 4), (uint)breite);
        BinaryPrimitives.WriteUInt32BigEndian(inhalt.AsSpan(8, 4), (uint)hoehe);
        BinaryPrimitives.WriteUInt32BigEndian(inhalt.AsSpan(12, 4), 0);                          // x_offset: oben links
        BinaryPrimitives.WriteUInt32BigEndian(inhalt.AsSpan(16, 4), 0);                          // y_offset
        BinaryPrimitives.WriteUInt16BigEndian(inhalt.AsSpan(20, 2), (ushort)Math.Clamp(delayMs, 0, 65535));
        BinaryPrimitives.WriteUInt16BigEndian(inhalt.AsSpan(22, 2), 1000);                       // als Tausendstelsekunden
        inhalt[24] = 0;                                                                          // nichts loeschen ...
        inhalt[25] = 0;                                                                          // ... einfach auflegen: sauber fuer jedes Teilbild
        return inhalt;
    }

    /// <summary>Baut aus dem Kopf, den Hilfsbloecken und den Bilddaten eines Teilbilds ein eigenstaendiges PNG.</summary>
    static byte[] BaueEinzelPng(byte[] ihdr, List<(string Typ, byte[] Inhalt)> hilfsbloecke, Teilbild teil)
    {
        // The clone keeps the bit depth, colour type and interlace settings of the file's IHDR and
        // replaces only the dimensions. A width or height of 0 is raised to 1.
        var eigen = (byte[])ihdr.Clone();
        BinaryPrimitives.WriteUInt32BigEndian(eigen.AsSpan(0, 4), (uint)Math.Max(1, teil.Width));
        BinaryPrimitives.WriteUInt32BigEndian(eigen.AsSpan(4, 4), (uint)Math.Max(1, teil.Height));
        using var ms = new MemoryStream();
        ms.Write(Signature);
        SchreibeBlock(ms, "IHDR", eigen);
        foreach (var (typ, inhalt) in hilfsbloecke) SchreibeBlock(ms, typ, inhalt);
        SchreibeBlock(ms, "IDAT", teil.Daten.ToArray());
        SchreibeBlock(ms, "IEND", ReadOnlySpan<byte>.Empty);
        return ms.ToArray();
    }

    /// <summary>Legt ein Teilbild auf den laufenden RGBA-Puffer: ueberblenden oder einfach auflegen.</summary>
    static void Male(byte[] flaeche, int breite, int hoehe, RgbaImage bild, int x0, int y0, bool ueberblenden)
    {
        var rgba = bild.ToRgbaBytes();
        for (int y = 0; y < bild.Height; y++)
        {
            int ziel = y0 + y;
            if (ziel < 0 || ziel >= hoehe) continue;
            for (int x = 0; x < bild.Width; x++)
            {
                int zx = x0 + x;
                // Pixels outside the canvas are clipped row by row and column by column, so
                // offsets and sizes may extend past the edges.
                if (zx < 0 || zx >= breite) continue;
                int quelle = (y * bild.Width + x) * 4;
                int index = (ziel * breite + zx) * 4;
                if (!ueberblenden)
                {
                    flaeche[index] = rgba[quelle]; flaeche[index + 1] = rgba[quelle + 1];
                    flaeche[index + 2] = rgba[quelle + 2]; flaeche[index + 3] = rgba[quelle + 3];
                }
                else
                {
                    // Ueber: gerade Pixel der Teilbilder verwenden nicht vorab verrechnetes Alpha.
                    double a = rgba[quelle + 3] / 255.0;
                    double d = flaeche[index + 3] / 255.0;
                    // Source-over compositing with straight alpha. Example: red with alpha 128
                    // over opaque blue gives a = 0.502 and d = 1, so aus = 1. Red becomes
                    // 255*0.502 = 128 and blue becomes 255*0.498 = 127, and alpha is 128 + 127 =
                    // 255.
                    double aus = a + d * (1 - a);
                    for (int kanal = 0; kanal < 3; kanal++)
                        flaeche[index + kanal] = aus <= 0 ? (byte)0 : (byte)Math.Round((rgba[quelle + kanal] * a + flaeche[index + kanal] * d * (1 - a)) / aus);
                    // The cast truncates the fraction, and Math.Min keeps the result within byte
                    // range.
                    flaeche[index + 3] = (byte)Math.Min(255, rgba[quelle + 3] + flaeche[index + 3] * (1 - a));
                }
            }
        }
    }

    /// <summary>Teilbildflaeche auf durchsichtig zurueck.</summary>
    static void Loesche(byte[] flaeche, int breite, int hoehe, int x0, int y0, int w, int h)
    {
        for (int y = 0; y < h; y++)
        {
            int ziel = y0 + y;
            if (ziel < 0 || ziel >= hoehe) continue;
            for (int x = 0; x < w; x++)
            {
                int zx = x0 + x;
                // Clipping here matches Male, so only canvas pixels the frame could have painted
                // are reset to RGBA 0.
                if (zx >= 0 && zx < breite) Array.Clear(flaeche, (ziel * breite + zx) * 4, 4);
            }
        }
    }

    static byte[] Zeilen(RgbaImage bild)
    {
        var rgba = bild.ToRgbaBytes();
        int zeile = bild.Width * 4;
        // Each row gets one extra leading byte for the PNG filter type. Example: width 2 gives 8
        // data bytes and 9 raw bytes per row, and row y is copied to offset y*9+1.
        var roh = new byte[bild.Height * (zeile + 1)];
        for (int y = 0; y < bild.Height; y++)
            Array.Copy(rgba, y * zeile, roh, y * (zeile + 1) + 1, zeile);   // Filter-Byte 0: keine
        return roh;
    }
}
/// <summary>
/// LoopCount is the acTL play count, where 0 means endless. Still images carry 0.
/// </summary>
public sealed record ApngAnimation(int Width, int Height, IReadOnlyList<AnimationFrame> Frames, int LoopCount);
