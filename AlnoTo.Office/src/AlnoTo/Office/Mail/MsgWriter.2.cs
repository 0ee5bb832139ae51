using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace AlnoTo.Office.Mail;

/// <summary>
/// Schreibt einen <see cref="IMapiMessage"/> als Compound-File (.msg). Je Nachricht ein
/// <c>__properties_version1.0</c>-Strom mit der Kopfzeile plus einem Eintrag
/// <c>Tag, Flags, Größe/Wert, Reserve</c> je Eigenschaft; Variables liegt in <c>__substg1.0_&lt;XXXXXXXX&gt;</c>,
/// kleine Festwerte (≤ 8 Byte) direkt als Wert im Eintrag.
/// Empfängerzeilen <c>__recip_version1.0_#XXXXXXXX</c> (mit PidTagRowid je Index),
/// Anlagen <c>__attach_version1.0_#XXXXXXXX</c> (mit PidTagAttachNumber je Index); die Wurzel
/// bekommt ein PidTagStoreSupportMask passend zum Text-Modus.
/// </summary>
public static partial class MsgWriter
{
    private const ushort StoreSupportMask = 0x340D;
    private const uint StoreUnicodeOk = 0x00040000;
    private const ushort MessageCodepage = 0x3FFD;
    private const ushort InternetCodepage = 0x3FDE;
    private const ushort AttachData = 0x3701;
    private const ushort AttachMethod = 0x3705;
    private const ushort AttachNumber = 0x0E21;
    private const ushort Rowid = 0x3000;

    /// <summary>Schreibt die Nachricht als eine .msg in den Ziel-Stream.</summary>
    public static void Write(IMapiMessage message, Stream target)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(target);
        // Text mode and code page come from the root only and are shared by all nested messages.
        // The name map is likewise shared, and its node is added once, under the root.
        var lauf = new Lauf(new MsgNamen(), HatUnicode(message), Codepage(message));
        // The root header is 32 bytes and embedded messages get 24. Recipient and attachment
        // storages get 8 bytes, so only message headers carry the counts.
        var kinder = Inhalt(message, 32, lauf, wurzel: true);
        kinder.Add(lauf.Namen.Knoten());
        VerbundSchreiber.Schreibe(VerbundKnoten.Speicher("Root Entry", kinder), target);
    }

    /// <summary>Variante, die direkt MSG-Bytes liefert.</summary>
    public static byte[] Write(IMapiMessage message)
    {
        using var ms = new MemoryStream();
        Write(message, ms);
        return ms.ToArray();
    }

    /// <summary>Knoten einer (Teil-)Nachricht: Strom <c>__properties_version1.0</c> plus je Empfänger/Anlage ein Unterspeicher (dessen Unterspeicher ggf. rekursiv).</summary>
    private static List<VerbundKnoten> Inhalt(IMapiMessage m, int kopfGroesse, Lauf lauf,
        bool wurzel)
    {
        var props = m.Properties.ToList();
        if (wurzel) props = MitStoreSupportMask(props, lauf.Unicode);
        var kinder = new List<VerbundKnoten>();
        var kopf = new byte[kopfGroesse];
        // With an 8-byte header nothing is filled in, and the header stays all zero.
        if (kopfGroesse >= 24)
        {
            // Empfänger-/Anlagezahl doppelt im Kopf.
            BinaryPrimitives.WriteInt32LittleEndian(kopf.AsSpan(8), m.Recipients.Count);
            BinaryPrimitives.WriteInt32LittleEndian(kopf.AsSpan(12), m.Attachments.Count);
            BinaryPrimitives.WriteInt32LittleEndian(kopf.AsSpan(16), m.Recipients.Count);
            BinaryPrimitives.WriteInt32LittleEndian(kopf.AsSpan(20), m.Attachments.Count);
        }
        kinder.AddRange(Eigenschaften(props, kopf, lauf));
        for (int i = 0; i < m.Recipients.Count; i++)
        {
            var props2 = m.Recipients[i].ToList();
            // A Rowid given by the caller is kept. Otherwise the row index is used, e.g. 0 for the
            // first recipient.
            if (!props2.Any(p => p.PropertyId == Rowid))
                props2.Add(new MapiProperty(Rowid, MapiTyp.PtypInteger32, i));
            kinder.Add(VerbundKnoten.Speicher($"__recip_version1.0_#{i:X8}",
                Eigenschaften(props2, new byte[8], lauf)));
        }
        for (int i = 0; i < m.Attachments.Count; i++)
        {
            var att = m.Attachments[i];
            // Object data is dropped here and written below as a substorage with a hand-made
            // entry. Eigenschaften would skip it anyway.
            var props2 = att.Properties
                .Where(x => x.PropertyId != AttachData || x.PropertyType != MapiTyp.PtypObject)
                .ToList(); // Objekt-Daten kommen als Unterspeicher dazu
            if (!props2.Any(x => x.PropertyId == AttachNumber))
                props2.Add(new MapiProperty(AttachNumber, MapiTyp.PtypInteger32, i));
            var raw = Eigenschaften(props2, new byte[8], lauf);
            var eingebettet = att.EmbeddedMessage;
            if (eingebettet is not null)
            {
                // This is added after the Eigenschaften result, so index 0 is still the properties
                // stream that Ergaenze extends.
                raw.Add(VerbundKnoten.Speicher("__substg1.0_3701000D",
                    Inhalt(eingebettet, 24, lauf, wurzel: false)));
                // The reserve field is 1 for a message object here and 4 for a copied compound
                // file below. The size is uint.MaxValue in both cases.
                Ergaenze(raw, AttachData, MapiTyp.PtypObject, uint.MaxValue, 1);
            }
            else
            {
                // verschachtelter .msg-Embedded-Anhang: als substg1.0_3701000D ablegen
                var daten = att.Properties
                    .FirstOrDefault(x => x.PropertyId == AttachData &&
                                         x.PropertyType == MapiTyp.PtypObject)?.Value as byte[];
                // Object data that is not a compound file gets no stream and no entry.
                if (daten is not null && VerbundDatei.IstVerbunddatei(daten))
                {
                    // The tree is reused as is, and stream contents are read only when Daten is
                    // used.
                    raw.Add(Umbenannt(VerbundDatei.Oeffne(daten).Wurzel, "__substg1.0_3701000D"));
                    Ergaenze(raw, AttachData, MapiTyp.PtypObject, uint.MaxValue, 4);
                }
            }
            kinder.Add(VerbundKnoten.Speicher($"__attach_version1.0_#{i:X8}", raw));
        }
        return kinder;
    }

    /// <summary>Kopie eines Speicher-Knotens unter neuem Namen (der Strom-Inhalt wird lazy geteilt).</summary>
    private static VerbundKnoten Umbenannt(VerbundKnoten k, string name) =>
        new(name, k.IstSpeicher, k.Kinder, () => k.Daten);

    /// <summary>Ergänzt den <c>__properties_version1.0</c>-Strom eines Speichers um einen 16-Byte-Eintrag — z. B. für eingebettete Nachrichten/Anlagen als Objekt-Eigenschaft.</summary>
    private static void Ergaenze(List<VerbundKnoten> knoten, ushort id, ushort typ, uint groesse,
        uint reserve)
    {
        // This relies on Eigenschaften always returning the properties stream first.
        var strom = knoten[0].Daten;
        var erw = new byte[strom.Length + 16];
        strom.CopyTo(erw, 0);
        Eintrag(erw.AsSpan(strom.Length), ((uint)id << 16) | typ, groesse, reserve);
        knoten[0] = VerbundKnoten.Strom(knoten[0].Name, erw); // erster Knoten ist immer der Eigenschaften-Strom
    }

    /// <summary>Eigenschaften-Strom: Kopf plus 16-Byte-Einträge; große Werte als eigene substg1.0-Ströme.</summary>
    private static List<VerbundKnoten> Eigenschaften(IEnumerable<MapiProperty> props, byte[] kopf,
        Lauf lauf)
    {
        MemoryStream einträge = new();
        einträge.Write(kopf);
        var stroeme = new List<VerbundKnoten>();
        var gesehen = new HashSet<uint>();
        // The buffer is reused for every entry. Both branches overwrite all 16 bytes.
        Span<byte> idx = stackalloc byte[16];
        foreach (var rohP in props)
        {
            // Types at or below PtypNull carry no value. Objects are handled by the caller.
            if (rohP.PropertyType <= MapiTyp.PtypNull ||
                rohP.PropertyType == MapiTyp.PtypObject)
                continue; // ohne Wert bzw. Objekt — kein eigener Eintrag
            ushort id = rohP.PropertyId;
            // Ids from 0x8000 up are named and are renumbered through the shared name map.
            if (id >= 0x8000)
            {
                if (rohP.Name is null) continue; // benannte Eigenschaft ohne Identität — nicht abbildbar
                id = lauf.Namen.Nummer(rohP.Name);
            }
            var p = Angeglichen(rohP with { PropertyId = id }, lauf);
            // The check runs after renumbering and type adjustment, so of two properties that end
            // up alike, the first one is kept.
            if (!gesehen.Add(p.Tag)) continue; // doppelter Tag ist in .msg unzulässig
            if (!MapiTyp.ImStrom(p.PropertyType))
            {
                // Festwert bis 8 Byte direkt im Wertteil des 16-Byte-Eintrags
                BinaryPrimitives.WriteUInt32LittleEndian(idx, p.Tag);
                BinaryPrimitives.WriteUInt32LittleEndian(idx[4..], 6); // flags = schreibbar
                BinaryPrimitives.WriteInt64LittleEndian(idx[8..], Fest(p.PropertyType, p.Value));
                einträge.Write(idx);
                continue;
            }
            string strom = $"__substg1.0_{p.Tag:X8}";
            uint groesse;
            if ((p.PropertyType & MapiTyp.PtypMultivalueFlag) != 0)
            {
                groesse = Mehrwertig(p, strom, stroeme, lauf);
            }
            else
            {
                // A stream with the string "Hi" as PtypString holds 4 bytes, and its entry states
                // 6.
                var reprodaten = Variabel(p.PropertyType, p.Value, lauf);
                stroeme.Add(VerbundKnoten.Strom(strom, reprodaten));
                groesse = (uint)reprodaten.Length;
                // Die Größe zählt bei Strings das Abschlusszeichen mit (1 Byte ANSI, 2 Byte UTF-16).
                groesse += p.PropertyType switch
                {
                    MapiTyp.PtypString8 => 1u,
                    MapiTyp.PtypString => 2u,
                    _ => 0u,
                };
            }
            Eintrag(idx, p.Tag, groesse, 0);
            einträge.Write(idx);
        }
        return [VerbundKnoten.Strom("__properties_version1.0", einträge.ToArray()), .. stroeme];
    }

    /// <summary>16-Byte-Eigenschaftseintrag: Tag, Flags=6, Größe, Reserve.</summary>
    private static void Eintrag(Span<byte> e, uint tag, uint groesse, uint reserve)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(e, tag);
        BinaryPrimitives.WriteUInt32LittleEndian(e[4..], 6);
        BinaryPrimitives.WriteUInt32LittleEndian(e[8..], groesse);
        BinaryPrimitives.WriteUInt32LittleEndian(e[12..], reserve);
    }

    /// <summary>Passt den Typ an den Codepage-Modus des Ziels an: bei ANSI-Ziel werden
    /// Unicode-Typen zu ANSI-Typen, bei Unicode-Ziel ANSI-Werte zu Text nach der
    /// Nachrichten-Codepage. Übrige Typen bleiben unverändert.</summary>
    private static MapiProperty Angeglichen(MapiProperty p, Lauf lauf)
    {
        // In ANSI mode only the type changes. Variabel encodes the value later with the message
        // code page.
        if (!lauf.Unicode)
            return p.PropertyType switch
            {
                MapiTyp.PtypString => p with { PropertyType = MapiTyp.PtypString8 },
                MapiTyp.PtypMultivalueFlag | MapiTyp.PtypString =>
                    p with { PropertyType = MapiTyp.PtypMultivalueFlag | MapiTyp.PtypString8 },
                _ => p,
            };
        // In Unicode mode, byte[] values are decoded with the message code page before being
        // written as UTF-16.
        return p.PropertyType switch
        {
            MapiTyp.PtypString8 => p with
            {
                PropertyType = MapiTyp.PtypString, Value = AlsText(p.Value, lauf.Ansi),
            },
            MapiTyp.PtypMultivalueFlag | MapiTyp.PtypString8 => p with
            {
                PropertyType = MapiTyp.PtypMultivalueFlag | MapiTyp.PtypString,
                Value = Werte(p.Value).Select(v => AlsText(v, lauf.Ansi)).ToArray(),
            },
            _ => p,
        };
    }

    /// <summary>Festwert (≤ 8 Byte) als Int64 für den 16-Byte-Eintrag; 2- und 4-Byte-Werte ohne Vorzeichenerweiterung.</summary>
    private static long Fest(ushort typ, object v) => typ switch
    {
        MapiTyp.PtypInteger16 => (ushort)Convert.ToInt16(v, CultureInfo.InvariantCulture),
        MapiTyp.PtypInteger32 or MapiTyp.PtypErrorCode => (uint)Convert.ToInt32(v, CultureInfo.InvariantCulture),
        MapiTyp.PtypFloating32 => (uint)BitConverter.SingleToInt32Bits(Convert.ToSingle(v, CultureInfo.InvariantCulture)),
        MapiTyp.PtypFloating64 => BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, CultureInfo.InvariantCulture)),
        MapiTyp.PtypCurrency or MapiTyp.PtypInteger64 => Convert.ToInt64(v, CultureInfo.InvariantCulture),
        MapiTyp.PtypFloatingTime => BitConverter.DoubleToInt64Bits(v is DateTime d ? d.ToOADate() : Convert.ToDouble(v, CultureInfo.InvariantCulture)),
        MapiTyp.PtypBoolean => (v is bool b ? b : Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0) ? 1 : 0,
        MapiTyp.PtypTime => FileTime(v),
        _ => throw new NotSupportedException($"MAPI-Typ 0x{typ:X4} wird nicht unterstützt."),
    };

    /// <summary>Nutzdaten eines variablen Werts; Strings ohne Abschlusszeichen.</summary>
    private static byte[] Variabel(ushort typ, object v, Lauf lauf) => typ switch
    {
        MapiTyp.PtypString => Encoding.Unicode.GetBytes(AlsText(v, lauf.Ansi)),
        MapiTyp.PtypString8 => v is byte[] a ? a : lauf.Ansi.GetBytes(AlsText(v, lauf.Ansi)),
        MapiTyp.PtypBinary => v as byte[] ?? throw new ArgumentException("PtypBinary braucht byte[]."),
        MapiTyp.PtypGuid => v is Guid g ? g.ToByteArray() : v as byte[] ?? throw new ArgumentException("PtypGuid braucht Guid oder byte[16]."),
        _ => throw new NotSupportedException($"MAPI-Typ 0x{typ:X4} wird nicht unterstützt."),
    };

    /// <summary>Wert als Text: ein byte[] wird mit der Nachrichten-Codepage dekodiert.</summary>
    private static string AlsText(object v, Encoding ansi) =>
        v is byte[] a ? ansi.GetString(a) : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Strings and byte[] are enumerable but count as one value, so a single string becomes a
    /// one-element list.
    /// </summary>
    private static IEnumerable<object> Werte(object v) =>
        v is System.Collections.IEnumerable e && e is not string && e is not byte[] ? e.Cast<object>() : new[] { v };

    /// <summary>FILETIME (UTC); DateTime.MinValue ergibt 0.</summary>
    private static long FileTime(object v) => v switch
    {
        DateTime d when d == DateTime.MinValue => 0,
        DateTime d => d.ToFileTimeUtc(),
        DateTimeOffset o => o.UtcDateTime.ToFileTimeUtc(),
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture),
    };

    /// <summary>Setzt (oder ersetzt) die Speicher-Capabilities an den Kopf der Wurzel-Eigenschaften, mit dem Unicode-Bit passend zum Text-Modus.</summary>
    private static List<MapiProperty> MitStoreSupportMask(List<MapiProperty> props, bool unicode)
    {
        var eintrag = props.FirstOrDefault(p =>
            p.PropertyId == StoreSupportMask && p.PropertyType == MapiTyp.PtypInteger32);
        // An existing mask is kept bit for bit, and only the Unicode bit is set or cleared. For
        // example, 0x00040001 in ANSI mode becomes 0x00000001.
        uint maske = eintrag is not null
            ? (uint)Convert.ToInt32(eintrag.Value, CultureInfo.InvariantCulture)
            : 0u;
        maske = unicode ? maske | StoreUnicodeOk : maske & ~StoreUnicodeOk;
        // Entries with this id are removed whatever their type, so at most one is left.
        props.RemoveAll(p => p.PropertyId == StoreSupportMask);
        // In Unicode mode the mask is never 0, so it is always written. In ANSI mode it is skipped
        // only when there was no entry before.
        if (maske != 0 || eintrag is not null)
            props.Insert(0, new MapiProperty(StoreSupportMask, MapiTyp.PtypInteger32, (int)maske));
        return props;
    }

    /// <summary>Formatmodus des .msg-Ziels: Eigenschaften, die es nach diesem Modus nicht gibt, werden angeglichen (Unicode↔ANSI).</summary>
    private static bool HatUnicode(IMapiMessage m)
    {
        bool unicode = false, ansi = false;
        void Pruefe(IMapiMessage x)
        {
            // All levels are scanned, including embedded messages. The multivalue flag is masked
            // off so that string lists count too.
            foreach (var p in x.Properties.Concat(x.Recipients.SelectMany(r => r))
                                         .Concat(x.Attachments.SelectMany(f => f.Properties)))
            {
                ushort typ = (ushort)(p.PropertyType & ~MapiTyp.PtypMultivalueFlag);
                unicode |= typ == MapiTyp.PtypString;
                ansi |= typ == MapiTyp.PtypString8;
            }
            foreach (var att in x.Attachments)
                if (att.EmbeddedMessage is { } e) Pruefe(e);
        }
        Pruefe(m);
        // A message with no strings at all is written as Unicode.
        return unicode || !ansi; // reine ANSI-Nachrichten bleiben ANSI; »gemischt« gilt als Unicode
    }

    /// <summary>Codepage der (Eltern-)Nachricht aus PidTagMessageCodepage bzw. PidTagInternetCodepage; sonst Windows-1252.</summary>
    private static Encoding Codepage(IMapiMessage m)
    {
        foreach (var id in new[] { MessageCodepage, InternetCodepage })
        {
            object? wert = m.Properties.FirstOrDefault(p => p.PropertyId == id &&
                                                            p.PropertyType == MapiTyp.PtypInteger32)?.Value;
            if (wert is null) continue;
            int cpid = Convert.ToInt32(wert, CultureInfo.InvariantCulture);
            try
            {
                // 65001 is mapped directly to UTF-8 without a BOM. Code pages that cannot be
                // resolved fall through to the next property.
                return cpid switch
                {
                    65001 => new UTF8Encoding(false),
                    _ => CodePagesEncodingProvider.Instance.GetEncoding(cpid)
                         ?? Encoding.GetEncoding(cpid),
                };
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                continue;
            }
        }
        // Latin1 is used only if the provider returns no 1252 encoding.
        return CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
    }

    /// <summary>Schreib-Lauf: Namens-Zuordnung, Text-Modus und Nachrichten-Codepage nebst ihrer 8-Bit-Kodierung.</summary>
    private sealed record Lauf(MsgNamen Namen, bool Unicode, Encoding Ansi);
}
