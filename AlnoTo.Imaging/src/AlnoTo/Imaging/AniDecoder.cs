/*
 * Decodes an animated cursor file into an AniCursor. Decode checks the header, then ParseChunks
 * walks the RIFF chunks, recursing into list chunks, and fills the caller's locals through ref
 * parameters: size, default duration, the seq and rate arrays, and raw icon chunk slices. Each
 * icon slice goes through IcoDecoder, and frames that fail to decode are skipped. A position map
 * ties chunk indices to decoded frames so that seq entries can be remapped. Le32 and ChunkId
 * return 0 or an empty string past the end of the span instead of throwing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTo.Imaging;

/// <summary>
/// Dekoder für animierte Cursor im Windows-<c>acon</c>-Format. RIFF-Chunks werden
/// einzeln geparst; nicht dekodierbare Frame-Bilder werden übersprungen. Jeder
/// <c>icon</c>-Chunk liefert über <see cref="IcoDecoder.DecodeAll"/> sein erstes Bild
/// samt Hotspot als Frame.
/// </summary>
public static class AniDecoder
{
    /// <param name="data">Vollständiger Inhalt der <c>.ani</c>-Datei.</param>
    /// <exception cref="InvalidDataException">Kein gültiger RIFF/ACON-Container oder keine Frames.</exception>
    public static AniCursor Decode(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        if (!IstAni(span))
        {
            throw new InvalidDataException(Resources.Messages.ArtInvalidAni());
        }

        // Grenze aus der 32-Bit-RIFF-Größe, auf die tatsächliche Datenlänge gekappt.
        int ende = Math.Min(span.Length, 8 + (int)Math.Min((uint)int.MaxValue - 8, Le32(span, 4)));

        // Zero means not set: width and height fall back to the first frame's image size, and a
        // missing default leaves frames at 0 jiffies.
        int breite = 0, hoehe = 0, standardJiffies = 0;
        int[]? sequenz = null, folge = null;
        List<ReadOnlyMemory<byte>> frameChunks = [];
        // Parsing starts at 12, after the RIFF id, size and form type. The end is capped: a
        // 1000-byte file declaring a RIFF size of 2000 yields 1000.
        ParseChunks(data, 12, ende, ref breite, ref hoehe, ref standardJiffies, ref sequenz, ref folge, frameChunks);

        if (frameChunks.Count == 0)
        {
            throw new InvalidDataException(Resources.Messages.ArtInvalidAniNoFrames());
        }

        List<AniFrame> allBilder = [];
        List<IconImage> dekodiert = [];
        // Maps each icon chunk index to its slot in allBilder, or -1 if decoding failed. For three
        // chunks where chunk 1 fails, this gives [0, -1, 1].
        int[] position = new int[frameChunks.Count];
        for (int i = 0; i < frameChunks.Count; i++)
        {
            position[i] = -1;
            IconImage bild;
            try
            {
                // Only the first image of each icon chunk becomes a frame.
                bild = IcoDecoder.DecodeAll(frameChunks[i])[0];
            }
#pragma warning disable CA1031 // Ein nicht dekodierbares Frame erscheint bloß nicht in der Animation.
            catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
            {
                continue;
            }
#pragma warning restore CA1031
            // Rate entries count per frame only when there is no seq chunk. They are indexed by
            // chunk index, so a skipped chunk still uses up its entry.
            int jiffies = folge is not null && sequenz is null && i < folge.Length ? folge[i] : standardJiffies;
            position[i] = allBilder.Count;
            dekodiert.Add(bild);
            allBilder.Add(new AniFrame(bild.Image, bild.HotspotX, bild.HotspotY, jiffies));
        }

        if (allBilder.Count == 0)
        {
            throw new InvalidDataException(Resources.Messages.ArtInvalidAniNoDecodableFrames());
        }

        // Defekte seq-Indizes rausfiltern und auf die Positionen der dekodierten Frames abbilden;
        // bleibt keiner übrig (Dekodierlücken), den Standardablauf nehmen.
        int[] bildIndizes = sequenz is not null
            ? [.. sequenz.Where(s => s >= 0 && s < position.Length && position[s] >= 0).Select(s => position[s])]
            : [.. Enumerable.Range(0, allBilder.Count)];
        // With both seq and rate, frames are expanded per step. For seq [0,0,2], rate [5,10,15]
        // and position [0,-1,1], the frames are image 0 for 5, image 0 for 10 and image 1 for 15,
        // and Sequence becomes [0,1,2]. Rate stays aligned to the original step even when a step
        // is dropped.
        if (sequenz is not null && folge is not null && bildIndizes.Length > 0)
        {
            // rate-Einträge gehören zu den seq-Schritten: jeder Schritt erhält ein eigenes Frame mit seiner Dauer.
            List<AniFrame> schritte = [];
            for (int schritt = 0; schritt < sequenz.Length; schritt++)
            {
                int s = sequenz[schritt];
                if (s >= 0 && s < position.Length && position[s] >= 0)
                {
                    IconImage bild = dekodiert[position[s]];
                    schritte.Add(new AniFrame(bild.Image, bild.HotspotX, bild.HotspotY, schritt < folge.Length ? folge[schritt] : standardJiffies));
                }
            }

            allBilder = schritte;
            bildIndizes = [.. Enumerable.Range(0, schritte.Count)];
        }
        // If every seq entry was invalid, Sequence falls back to all decoded frames in order.
        return new AniCursor(
            breite > 0 ? breite : allBilder[0].Image.Width,
            hoehe > 0 ? hoehe : allBilder[0].Image.Height,
            allBilder,
            bildIndizes.Length > 0 ? bildIndizes : [.. Enumerable.Range(0, allBilder.Count)]);
    }

    /// <summary>Ob die Daten wie ein animierter Cursor aussehen (RIFF-Container mit ACON-Kennung).</summary>
    public static bool IstAni(ReadOnlySpan<byte> span) =>
        span.Length >= 12 && ChunkId(span, 0) == Resources.Messages.ArtChunkRiff() && ChunkId(span, 8) == Resources.Messages.ArtChunkAcon();

    private static void ParseChunks(
        ReadOnlyMemory<byte> data, int offset, int grenze, ref int breite, ref int hoehe, ref int standardJiffies,
        ref int[]? sequenz, ref int[]? folge, List<ReadOnlyMemory<byte>> bilder)
    {
        var span = data.Span;
        // Each chunk needs an 8-byte header of id and size.
        while (offset + 8 <= grenze)
        {
            string id = ChunkId(span, offset);
            uint groesse = Le32(span, offset + 4);
            // The size is compared as unsigned against the remaining bytes, so huge values cannot
            // overflow the offset sums below.
            if (groesse > (uint)(grenze - offset - 8))
            {
                return;         // Beschädigtes Längenfeld: weiter zerlegen sinnlos.
            }

            int datenStart = offset + 8;
            int datenGroesse = (int)groesse;

            if (id == Resources.Messages.ArtChunkInfo())
            {
                // Width, height and default jiffies are read at data offsets 12, 16 and 28. Values
                // above int.MaxValue turn negative and later fail the > 0 checks.
                if (datenGroesse >= 36)
                {
                    breite = (int)Le32(span, datenStart + 12);
                    hoehe = (int)Le32(span, datenStart + 16);
                    standardJiffies = (int)Le32(span, datenStart + 28);
                }
            }
            else if (id == Resources.Messages.ArtChunkSeq())
            {
                // A later chunk of the same kind replaces an earlier one.
                sequenz = LeU32Array(span, datenStart, datenGroesse);
            }
            else if (id == Resources.Messages.ArtChunkRate())
            {
                folge = LeU32Array(span, datenStart, datenGroesse);
            }
            else if (id == Resources.Messages.ArtChunkList())
            {
                if (datenGroesse >= 4 && ChunkId(span, datenStart) == Resources.Messages.ArtList())
                {
                    // Recursion is bounded by the list chunk's own end. Only lists whose form type
                    // matches ArtList are entered.
                    ParseChunks(data, datenStart + 4, datenStart + datenGroesse, ref breite, ref hoehe, ref standardJiffies, ref sequenz, ref folge, bilder);
                }
            }
            else if (id == Resources.Messages.ArtChunkIcon())
            {
                // Nur Chunks, die mehr als den 6-Byte-ICO-Kopf enthalten, können ein Bild liefern.
                if (datenGroesse > 6)
                {
                    bilder.Add(data.Slice(datenStart, datenGroesse));
                }
            }

            // Odd sizes skip one pad byte, so size 7 moves to datenStart + 8. If the padding goes
            // past grenze, the loop condition ends parsing.
            offset = datenStart + datenGroesse + (datenGroesse & 1);  // WORD-Padding zur Grundausrichtung.
        }
    }

    /// <summary>Vorzeichenlose Little-Endian-32-Bit-Zahlen in das frame-indizierende <c>int</c>-Format.</summary>
    private static int[] LeU32Array(ReadOnlySpan<byte> span, int offset, int groesse)
    {
        // Trailing bytes that do not fill four are ignored. Values above int.MaxValue become
        // negative, so the seq filter drops them.
        int anzahl = groesse / 4;
        int[] werte = new int[anzahl];
        for (int i = 0; i < anzahl; i++)
        {
            werte[i] = (int)Le32(span, offset + i * 4);
        }

        return werte;
    }

    /// <summary>
    /// Each byte maps directly to one char. Fewer than four bytes yield an empty id, which matches
    /// no chunk name.
    /// </summary>
    private static string ChunkId(ReadOnlySpan<byte> span, int offset) =>
        offset + 4 <= span.Length ? string.Create(4, (span[offset], span[offset + 1], span[offset + 2], span[offset + 3]), static (ziel, id) =>
        {
            ziel[0] = (char)id.Item1;
            ziel[1] = (char)id.Item2;
            ziel[2] = (char)id.Item3;
            ziel[3] = (char)id.Item4;
        }) : string.Empty;

    /// <summary>
    /// Returns 0 when fewer than four bytes remain, so truncated fields read as zero.
    /// </summary>
    private static uint Le32(ReadOnlySpan<byte> span, int offset) =>
        offset + 3 < span.Length ? BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset, 4)) : 0U;
}
