/*
 * Reads a Standard MIDI File into an immutable model of tracks and events. Read checks the MThd
 * chunk, takes track count and time division from fixed header offsets, then walks the chunks,
 * passing each MTrk body to ReadEvents and skipping other tags without counting them. ReadEvents
 * reads a variable-length delta before every event and keeps the last channel status for running
 * status. Lengths that run past the data are cut to what is there.
 */
namespace Wellavik.PDFTools.Midi;

/// <summary>Eine gelesene Standard-MIDI-Datei: Zeitbasis und Spuren.</summary>
public sealed class MidiFile
{
    /// <summary>Ticks je Viertelnote; null, wenn die Datei ihre Zeit als SMPTE-Zeitcode angibt.</summary>
    public int? TicksPerQuarterNote { get; init; }

    /// <summary>
    /// One entry per MTrk chunk found; fewer than the header's count if the data ends before all
    /// chunks.
    /// </summary>
    public IReadOnlyList<MidiTrack> Tracks { get; init; } = [];
}

/// <summary>Eine Spur: ihre Ereignisse in Dateireihenfolge.</summary>
public sealed class MidiTrack
{
    public IReadOnlyList<MidiEvent> Events { get; init; } = [];
}

/// <summary>Ein Ereignis mit seinem Abstand zum vorigen in Ticks.</summary>
public sealed class MidiEvent
{
    public int DeltaTime { get; init; }

    public MidiEventKind Kind { get; init; }

    /// <summary>Der Kanal, nullbasiert (9 ist der als 10 angezeigte).</summary>
    public byte Channel { get; init; }

    public byte Data1 { get; init; }

    /// <summary>
    /// Stays 0 for program change, channel pressure and when the track ends after the first data
    /// byte.
    /// </summary>
    public byte Data2 { get; init; }

    /// <summary>Der Typ eines Meta-Ereignisses (<see cref="MidiMetaType"/>).</summary>
    public byte MetaType { get; init; }

    /// <summary>Die Nutzdaten eines Meta- oder SysEx-Ereignisses.</summary>
    public ReadOnlyMemory<byte> Data { get; init; }

    /// <summary>Die Nutzdaten als Text gelesen.</summary>
    public string TextValue => System.Text.Encoding.Latin1.GetString(Data.Span);
}

/// <summary>Liest eine Standard-MIDI-Datei (Kopf "MThd", Spuren "MTrk").</summary>
public static class MidiFileReader
{
    public static MidiFile Read(ReadOnlySpan<byte> data)
    {
        int pos = 0;
        // 14 bytes cover the 8-byte chunk header and the six header bytes read below.
        if (data.Length < 14 || !data[..4].SequenceEqual("MThd"u8))
            throw new InvalidDataException("Keine Standard-MIDI-Datei: der Kopf 'MThd' fehlt.");
        int headerLength = (int)ReadUInt32(data, 4);
        int trackCount = (data[10] << 8) | data[11];
        int division = (data[12] << 8) | data[13];
        // The declared header length locates the first chunk, so a longer header is skipped; with
        // 6 the first chunk starts at byte 14.
        pos = 8 + headerLength;

        List<MidiTrack> tracks = [];
        for (int t = 0; t < trackCount && pos + 8 <= data.Length; t++)
        {
            int length = (int)ReadUInt32(data, pos + 4);
            bool isTrack = data.Slice(pos, 4).SequenceEqual("MTrk"u8);
            int start = pos + 8;
            // A chunk longer than the remaining data is cut at its end, giving a partial track.
            int end = Math.Min(data.Length, start + length);
            pos = end;
            // Fremde Bloecke werden uebersprungen.
            if (!isTrack) { t--; continue; }
            tracks.Add(new MidiTrack { Events = ReadEvents(data[start..end]) });
        }

        // Division 480 gives 480 ticks per quarter; 0xE728 has the top bit set and gives null.
        return new MidiFile
        {
            // Ein gesetztes oberstes Bit heisst SMPTE-Zeitcode statt Ticks je Viertelnote.
            TicksPerQuarterNote = (division & 0x8000) != 0 ? null : division,
            Tracks = tracks,
        };
    }

    private static List<MidiEvent> ReadEvents(ReadOnlySpan<byte> d)
    {
        List<MidiEvent> events = [];
        int pos = 0;
        // 0 means no status; meta and SysEx events reset it, so a data byte right after one throws
        // below.
        byte status = 0;
        while (pos < d.Length)
        {
            int delta = ReadVarLen(d, ref pos);
            // A delta at the very end with no event byte ends the track without adding an event.
            if (pos >= d.Length) break;
            byte b = d[pos];
            // For a data byte pos is not advanced, so that byte is read as Data1 below.
            if (b >= 0x80) { status = b; pos++; }
            // Ohne Status laeuft der vorige weiter (running status).

            if (status == 0xFF)
            {
                byte type = d[pos++];
                int len = ReadVarLen(d, ref pos);
                len = Math.Min(len, d.Length - pos);
                events.Add(new MidiEvent { DeltaTime = delta, Kind = MidiEventKind.Meta, MetaType = type, Data = d.Slice(pos, len).ToArray() });
                pos += len;
                status = 0;
                if (type == MidiMetaType.EndOfTrack) break;
            }
            else if (status is 0xF0 or 0xF7)
            {
                // F0 and F7 are read alike, length then payload; the status byte itself is not
                // part of Data.
                int len = ReadVarLen(d, ref pos);
                len = Math.Min(len, d.Length - pos);
                events.Add(new MidiEvent { DeltaTime = delta, Kind = MidiEventKind.SysEx, Data = d.Slice(pos, len).ToArray() });
                pos += len;
                status = 0;
            }
            else if (status >= 0x80)
            {
                // The high nibble picks the kind: status 0x93 gives (9 - 8) = 1 on channel 3.
                var kind = (MidiEventKind)((status >> 4) - 8);
                byte data1 = pos < d.Length ? d[pos++] : (byte)0;
                byte data2 = 0;
                // Programmwechsel und Kanaldruck tragen nur ein Datenbyte.
                if (kind is not (MidiEventKind.ProgramChange or MidiEventKind.ChannelPressure) && pos < d.Length) data2 = d[pos++];
                events.Add(new MidiEvent { DeltaTime = delta, Kind = kind, Channel = (byte)(status & 0x0F), Data1 = data1, Data2 = data2 });
            }
            else
            {
                throw new InvalidDataException("Ein Ereignis der MIDI-Spur hat kein Statusbyte.");
            }
        }
        return events;
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> d, int pos)
        => (uint)((d[pos] << 24) | (d[pos + 1] << 16) | (d[pos + 2] << 8) | d[pos + 3]);

    /// <summary>
    /// Big-endian base-128: each byte adds 7 bits and a set top bit means more follow, so 0x81 0x00
    /// gives 128. Stops after four bytes or at the end of data, returning 0 if nothing was read.
    /// </summary>
    private static int ReadVarLen(ReadOnlySpan<byte> d, ref int pos)
    {
        int value = 0;
        for (int i = 0; i < 4 && pos < d.Length; i++)
        {
            byte b = d[pos++];
            value = (value << 7) | (b & 0x7F);
            if ((b & 0x80) == 0) break;
        }
        return value;
    }
}
