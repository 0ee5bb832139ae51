// =============================================================================
// MsgWriter.cs
// Schreibvorgang einer .msg-Datei
// =============================================================================

using AlnoTo.Office;
using PstStorage;
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace AlnoTo.Office.Mail
{
  /// <summary>
  /// Schreibt <see cref="IMapiMessage"/> in eine <c>.msg</c>-Datei.
  /// </summary>
  public static partial class MsgWriter
  {
    // PR_STORE_SUPPORT_MASK
    private const ushort PROP_STORE_SUPPORT_MASK = 0x340D;
    // STORE_UNICODE_OK im PR_STORE_SUPPORT_MASK
    private const uint STORE_UNICODE_OK = 0x00040000;

    /// <summary>
    /// Serializes an IMapiMessage into a compound-file (.msg) tree and hands it to
    /// VerbundSchreiber. Write first scans the whole message, embedded messages included, to choose
    /// one string representation (Unicode or 8-bit) and one code page. GetRootChildren then builds
    /// each storage's children: a properties stream of 16-byte entries, one substream per
    /// variable-length value, and one storage per recipient and attachment. Embedded messages are
    /// handled by recursing into GetRootChildren. A single WriteOptions with one NamedPropertyTable
    /// is shared by the whole tree, and that table's node is added to the root only after every
    /// level has requested its named-property IDs.
    /// </summary>
    private const ushort PROP_INTERNET_CPID = 0x3FDE;
    /// <summary>
    /// GetBodyEncoding checks this tag before PROP_INTERNET_CPID, so it wins when both hold a
    /// usable code page.
    /// </summary>
    private const ushort PROP_INTERNET_CPID_ALT = 0x3FFD;
    private const ushort PROP_ATTACH_NUM = 0x0E21;
    private const ushort PROP_ATTACH_METHOD = 0x3705;
    private const ushort PROP_EMBEDDED_MSG = 0x3701;
    // Zeilennummer eines Empfängers
    private const ushort PROP_ROW_ID = 0x3000;

    /// <summary>
    /// Schreibt eine E-Mail als MAPI-Objekt (.msg).
    /// </summary>
    /// <param name="message">Die zu schreibende Nachricht.</param>
    /// <param name="target">Zielstrom; muss beschreibbar sein.</param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="message"/> oder <paramref name="target"/> ist <see langword="null"/>.
    /// </exception>
    public static void Write(IMapiMessage message, Stream target)
    {
      ArgumentNullException.ThrowIfNull(message);
      ArgumentNullException.ThrowIfNull(target);

      // IncludeStoreFlags is true when the tree has Unicode strings or no 8-bit strings; it then
      // selects Unicode output and sets STORE_UNICODE_OK. TextEncoding converts between 8-bit
      // bytes and text in both directions.
      var context = new WriteOptions(new NamedPropertyTable(), IncludeStoreFlags: WriteHeaders(message),
        TextEncoding: GetBodyEncoding(message));
      // Only this top-level call passes true, so the store support mask is added or adjusted on
      // the root message and never on embedded ones; 32 is the root's header size.
      var root = GetRootChildren(message, 32, context, true);
      // Namenszuordnung der dynamischen Properties
      root.Add(context.Format.ToNodeTree());
      // The children become a storage named "Root Entry", which VerbundSchreiber serializes into
      // the target stream.
      var document = VerbundKnoten.Speicher(RootStorageName, root);
      VerbundSchreiber.Schreibe(document, target);
    }

    /// <summary>
    /// Schreibt die E-Mail.
    /// </summary>
    /// <param name="message">Die Nachricht.</param>
    /// <returns>Die Byte-Repräsentation der MSG-Datei.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="message"/> ist <see langword="null"/>.
    /// </exception>
    public static byte[] Write(IMapiMessage message)
    {
      using var stream = new MemoryStream();
      Write(message, stream);
      // The bytes are copied out after the stream holds the complete file.
      return stream.ToArray();
    }

    /// <summary>
    /// headerSize is the zeroed prefix of the properties stream: 32 for the root, 24 for embedded
    /// messages and 8 for recipients and attachments. The returned list starts with the properties
    /// stream, then its value substreams, then recipient storages, then attachment storages, each
    /// in index order.
    /// </summary>
    private static List<VerbundKnoten> GetRootChildren(IMapiMessage message, int headerSize,
                                                       WriteOptions context, bool validateProperties)
    {
      var properties = message.Properties.ToList();
      if (validateProperties)
      {
        properties = EnsureMessageProperties(properties, context.IncludeStoreFlags);
      }

      var result = new List<VerbundKnoten>();
      var header = new byte[headerSize];
      // Felder für Recipients/Attachments im Header passen nur bei ausreichend großem Header
      if (headerSize >= 24)
      {
        // Offsets 8 and 12 get the recipient and attachment counts, and 16 and 20 repeat them;
        // bytes 0..7 stay zero, as do bytes 24..31 in the 32-byte root header.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), message.Recipients.Count);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12), message.Attachments.Count);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), message.Recipients.Count);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(20), message.Attachments.Count);
      }
      // Adding these first keeps the properties stream at index 0, which SetHeaderField relies on.
      result.AddRange(GetPropertyNodes(properties, header, context));

      // Recipients
      for (int i = 0; i < message.Recipients.Count; i++)
      {
        var recipientProperties = message.Recipients[i].ToList();
        // A recipient without a row ID gets its index, so the third recipient gets 2; the storage
        // name uses eight hex digits, so i = 10 gives "__recip_version1.0_#0000000A".
        if (!recipientProperties.Any(p => p.PropertyId == PROP_ROW_ID))
        {
          recipientProperties.Add(new MapiProperty(PROP_ROW_ID, MapiTyp.PT_LONG, i));
        }

        result.Add(VerbundKnoten.Speicher(
          $"__recip_version1.0_#{i:X8}",
          GetPropertyNodes(recipientProperties, new byte[8], context)));
      }

      // Attachments
      for (int i = 0; i < message.Attachments.Count; i++)
      {
        var attachment = message.Attachments[i];
        // Object payloads under tag 0x3701 are never written as ordinary properties; they appear
        // only as the substorage built below.
        var attachmentProperties = attachment.Properties.Where(
          p => !(p.PropertyId == PROP_EMBEDDED_MSG && p.PropertyType == MapiTyp.PT_OBJECT))
          .ToList();
        // As with recipients, a missing attachment number defaults to the attachment's index.
        if (!attachmentProperties.Any(p => p.PropertyId == PROP_ATTACH_NUM))
        {
          attachmentProperties.Add(new MapiProperty(PROP_ATTACH_NUM, MapiTyp.PT_LONG, i));
        }

        var children = GetPropertyNodes(attachmentProperties, new byte[8], context);
        var embedded = attachment.EmbeddedMessage;
        // The nested message shares context, so its strings follow the root's Unicode decision and
        // its named properties use the same table.
        if (embedded is not null)
        {
          // eingebetteter Anhang als vollständige eingebettete Nachricht
          children.Add(VerbundKnoten.Speicher(SubstorageName,
            GetRootChildren(embedded, 24, context, false)));
          // Appends the 0x3701000D entry to the attachment's properties stream with 0xFFFFFFFF in
          // the size field and 1 in the last field.
          SetHeaderField(children, 0x3701, 0x000D, 0xFFFFFFFFu, 1);
        }
        else
        {
          // Anhangsdaten, die selbst eine Verbunddatei sind, werden als Substorage übernommen.
          var rawData = attachment.Properties
            .FirstOrDefault(p => p.PropertyId == PROP_EMBEDDED_MSG && p.PropertyType == MapiTyp.PT_OBJECT)
            ?.Value as byte[];
          // Raw bytes that form a compound file are parsed and rooted under the substorage name,
          // and the entry gets 4 in the last field; other raw bytes are not written at all.
          if (rawData is not null && VerbundDatei.IstVerbunddatei(rawData))
          {
            var nested = VerbundDatei.Oeffne(rawData).Root;
            children.Add(RenameRoot(nested, SubstorageName));
            SetHeaderField(children, 0x3701, 0x000D, 0xFFFFFFFFu, 4);
          }
        }

        // Storage names use the attachment index in eight hex digits.
        result.Add(VerbundKnoten.Speicher($"__attach_version1.0_#{i:X8}", children));
      }

      return result;
    }

    // Wurzel mit neuem Namen zurückgeben (Daten unverändert)
    private static VerbundKnoten RenameRoot(VerbundKnoten node, string newName)
    {
      // Keeps the storage flag and children; the data is read from the original node only when the
      // new node's Daten is requested.
      return new VerbundKnoten(newName, node.IstSpeicher, node.Kinder, () => node.Daten);
    }

    // Eintrag an den Header eines Substorages anhängen (vorhandene Daten beibehalten)
    private static void SetHeaderField(List<VerbundKnoten> children, ushort propertyId, ushort type,
                                       uint value, uint flags)
    {
      // children[0] must be the properties stream. Its old bytes are kept and one 16-byte entry is
      // added at the end, e.g. 8 + 16 bytes become 40; the stream node is replaced by a new one
      // with the same name.
      var oldHeader = children[0].Daten;
      var newHeader = new byte[oldHeader.Length + 16];
      oldHeader.CopyTo(newHeader, 0);
      WriteProperty(newHeader.AsSpan(oldHeader.Length), ((uint)propertyId << 16) | type, value, flags);
      children[0] = VerbundKnoten.Strom(children[0].Name, newHeader);
    }

    /// <summary>
    /// Equals the tag built by SetHeaderField, (0x3701 &lt;&lt; 16) | 0x000D.
    /// </summary>
    private const string SubstorageName = "__substg1.0_3701000D";
    private const string FixedStreamName = "__properties_version1.0";
    private const string RootStorageName = "Root Entry";

    /// <summary>
    /// Each written property adds one 16-byte entry after header: the tag, the constant 6, then
    /// either the 8-byte fixed value or a size followed by zero. Variable-length values get their
    /// own streams, returned after the properties stream in property order.
    /// </summary>
    private static List<VerbundKnoten> GetPropertyNodes(IEnumerable<MapiProperty> properties, byte[] header,
                                                        WriteOptions context)
    {
      using var fixedStream = new MemoryStream();
      fixedStream.Write(header);
      var streamData = new List<VerbundKnoten>();
      var usedTags = new HashSet<uint>();
      var buffer = new byte[16];

      foreach (var property in properties)
      {
        // These types carry no value this writer can store, so they get neither an entry nor a
        // stream.
        if (property.PropertyType is MapiTyp.PT_UNSPECIFIED or MapiTyp.PT_NULL
            or MapiTyp.PT_OBJECT)
        {
          continue;
        }

        // dynamische Properties benötigen eine Namenszuordnung.
        ushort propertyId = property.PropertyId;
        // IDs of 0x8000 and above are remapped through the shared table; such a property without a
        // name is dropped, and its incoming ID is never written.
        if (propertyId >= 0x8000)
        {
          if (property.Name is null)
          {
            continue;
          }

          propertyId = context.Format.GetPropertyId(property.Name);
        }

        // Deduplication happens after conversion, so the first property with a given converted tag
        // wins and later ones are ignored.
        var effective = ApplyWriteConversion(property with { PropertyId = propertyId }, context);
        if (!usedTags.Add(effective.Tag))
        {
          continue;
        }

        if (!MapiTyp.ImStrom(effective.PropertyType))
        {
          // Fixed-size values fill bytes 8..15 as a little-endian Int64.
          BinaryPrimitives.WriteUInt32LittleEndian(buffer, effective.Tag);
          BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(4), 0x00000006);
          BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(8), ConvertFixedValue(effective.PropertyType,
            effective.Value));
          fixedStream.Write((ReadOnlySpan<byte>)buffer);
          continue;
        }

        // The substream name carries the tag as eight uppercase hex digits.
        string streamName = $"__substg1.0_{effective.Tag:X8}";
        uint size;
        if ((effective.PropertyType & MapiTyp.MultiValueFlag) != 0)
        {
          // The multi-value writer receives streamData and returns the size recorded in the entry.
          size = WriteMultiValueStream(effective, streamName, streamData, context);
        }
        else
        {
          byte[] data = GetSingleValueBytes(effective.PropertyType, effective.Value, context);
          streamData.Add(VerbundKnoten.Strom(streamName, data));
          // The stream itself has no terminator, but the recorded size counts one: Unicode "Hi" is
          // stored as 4 bytes with size 6, 8-bit "Hi" as 2 bytes with size 3.
          size = (uint)data.Length;
          // Bei Strings zählt das abschließende Nullzeichen mit
          // (1 Byte bei 8-Bit, 2 Byte bei Unicode).
          size += effective.PropertyType switch
          {
            MapiTyp.PT_STRING8 => 1u,
            MapiTyp.PT_UNICODE => 2u,
            _ => 0u,
          };
        }

        WriteProperty(buffer, effective.Tag, size, 0x00000000);
        fixedStream.Write((ReadOnlySpan<byte>)buffer);
      }

      return
      [
        VerbundKnoten.Strom(FixedStreamName, fixedStream.ToArray()),
        .. streamData,
      ];
    }

    /// <summary>
    /// Writes the 16-byte layout shared by variable-length entries and the entry added by
    /// SetHeaderField: tag, constant 6, size, then flags, all little-endian.
    /// </summary>
    private static void WriteProperty(Span<byte> destination, uint tag, uint size, uint flags)
    {
      BinaryPrimitives.WriteUInt32LittleEndian(destination, tag);
      BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], 0x00000006);
      BinaryPrimitives.WriteUInt32LittleEndian(destination[8..], size);
      BinaryPrimitives.WriteUInt32LittleEndian(destination[12..], flags);
    }

    // Strings in die gewählte Darstellung (Unicode oder 8-Bit) umsetzen
    private static MapiProperty ApplyWriteConversion(MapiProperty property, WriteOptions context)
    {
      // In 8-bit mode Unicode types are only relabelled and the value is left alone;
      // GetSingleValueBytes later encodes a string value with TextEncoding.
      if (!context.IncludeStoreFlags)
      {
        return property switch
        {
          { PropertyType: MapiTyp.PT_UNICODE } => property with { PropertyType = MapiTyp.PT_STRING8 },
          { PropertyType: MapiTyp.PT_MV_UNICODE }
            => property with { PropertyType = MapiTyp.PT_MV_STRING8 },
          _ => property,
        };
      }

      // In Unicode mode 8-bit byte values are decoded with TextEncoding, and any other value is
      // turned into text with invariant formatting.
      return property switch
      {
        { PropertyType: MapiTyp.PT_STRING8 } => property with { PropertyType = MapiTyp.PT_UNICODE,
          Value = GetString(property.Value, context.TextEncoding) },
        { PropertyType: MapiTyp.PT_MV_STRING8 } => property with { PropertyType = MapiTyp.PT_MV_UNICODE,
          Value = GetValues(property.Value).Select(v => GetString(v, context.TextEncoding)).ToArray() },
        _ => property,
      };
    }

    /// <summary>
    /// Byte arrays are decoded; anything else goes through invariant Convert.ToString, and null
    /// yields an empty string.
    /// </summary>
    private static string GetString(object? value, Encoding encoding)
    {
      if (value is not byte[] bytes)
      {
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
      }

      return encoding.GetString(bytes);
    }

    /// <summary>
    /// Results fill the full 8-byte slot. PT_SHORT and PT_LONG are widened without sign extension,
    /// so -1 becomes 0xFFFF or 0xFFFFFFFF. Floats occupy the low four bytes, and PT_APPTIME stores
    /// a DateTime as an OLE automation date. Booleans become 1 or 0, with any nonzero number
    /// counting as true. Unlisted types throw NotSupportedException.
    /// </summary>
    private static long ConvertFixedValue(ushort propertyType, object? value)
    {
      return propertyType switch
      {
        MapiTyp.PT_SHORT => (ushort)Convert.ToInt16(value, CultureInfo.InvariantCulture),
        MapiTyp.PT_LONG or MapiTyp.PT_ERROR => (uint)Convert.ToInt32(value,
          CultureInfo.InvariantCulture),
        MapiTyp.PT_FLOAT => (uint)BitConverter.SingleToInt32Bits(Convert.ToSingle(value,
          CultureInfo.InvariantCulture)),
        MapiTyp.PT_DOUBLE => BitConverter.DoubleToInt64Bits(Convert.ToDouble(value,
          CultureInfo.InvariantCulture)),
        MapiTyp.PT_CURRENCY or MapiTyp.PT_I8 => Convert.ToInt64(value, CultureInfo.InvariantCulture),
        MapiTyp.PT_APPTIME => BitConverter.DoubleToInt64Bits(value is DateTime dt
          ? dt.ToOADate() : Convert.ToDouble(value, CultureInfo.InvariantCulture)),
        MapiTyp.PT_BOOLEAN
        => value is bool b ? b ? 1 : 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture) == 0
          ? 0L : 1L,
        MapiTyp.PT_SYSTIME => GetFileTime(value),
        _ => throw new NotSupportedException(
          $"Der MAPI-Typ 0x{propertyType:X4} hat keine feste Größe."),
      };
    }

    // 0x40 ist PtypTime: FILETIME als Int64.
    private static long GetFileTime(object? value)
    {
      // DateTime.MinValue is written as 0. Other dates become a UTC FILETIME, and non-date values
      // are passed through as a raw Int64.
      switch (value)
      {
        case DateTime dt:
          return dt == DateTime.MinValue ? 0L : dt.ToFileTimeUtc();
        case DateTimeOffset dto:
          return dto.UtcDateTime.ToFileTimeUtc();
        default:
          return Convert.ToInt64(value, CultureInfo.InvariantCulture);
      }
    }

    /// <summary>
    /// Unicode text is written as UTF-16 little-endian, 8-bit byte arrays are kept as given, and a
    /// Guid uses Guid.ToByteArray order; any other type throws.
    /// </summary>
    private static byte[] GetSingleValueBytes(ushort propertyType, object? value,
                                              WriteOptions context)
    {
      return propertyType switch
      {
        MapiTyp.PT_UNICODE => Encoding.Unicode.GetBytes(GetString(value, context.TextEncoding)),
        MapiTyp.PT_STRING8 => value as byte[] ?? context.TextEncoding.GetBytes(
          GetString(value, context.TextEncoding)),
        MapiTyp.PT_BINARY => value as byte[]
          ?? throw new ArgumentException("PT_BINARY erwartet ein byte[]."),
        MapiTyp.PT_CLSID => value is Guid guid ? guid.ToByteArray()
          : value as byte[] ?? throw new ArgumentException(
            "PT_CLSID erwartet ein Guid oder byte[] der Länge 16."),
        _ => throw new NotSupportedException(
          $"Der MAPI-Typ 0x{propertyType:X4} wird nicht geschrieben."),
      };
    }

    /// <summary>
    /// Strings and byte arrays count as single values even though they are enumerable, and null
    /// yields one null element.
    /// </summary>
    private static IEnumerable<object?> GetValues(object? value)
    {
      if (value is IEnumerable enumerable and not string and not byte[])
      {
        return enumerable.Cast<object?>();
      }

      return [value];
    }

    /// <summary>
    /// Only a PT_LONG mask is read, but mask entries of every type are removed. Example: without a
    /// mask, Unicode output inserts 0x00040000 at the front, while 8-bit output leaves the result 0
    /// and inserts nothing. An existing mask is always written back, even when it becomes 0.
    /// </summary>
    private static List<MapiProperty> EnsureMessageProperties(List<MapiProperty> properties,
                                                              bool suppliesHeaders)
    {
      var storeSupportMask = properties
        .FirstOrDefault(p => p.PropertyId == PROP_STORE_SUPPORT_MASK && p.PropertyType == MapiTyp.PT_LONG);
      uint value = (uint)(storeSupportMask?.Value is null
        ? 0 : Convert.ToInt32(storeSupportMask.Value, CultureInfo.InvariantCulture));
      value = suppliesHeaders ? value | STORE_UNICODE_OK : value & ~STORE_UNICODE_OK;
      properties.RemoveAll(p => p.PropertyId == PROP_STORE_SUPPORT_MASK);
      if (value != 0 || storeSupportMask is not null)
      {
        properties.Insert(0, new MapiProperty(PROP_STORE_SUPPORT_MASK, MapiTyp.PT_LONG, (int)value));
      }

      return properties;
    }

    // Unicode wird geschrieben, wenn Unicode-Strings vorkommen oder keine 8-Bit-Strings.
    private static bool WriteHeaders(IMapiMessage message)
    {
      bool hasUnicodeString = false;
      bool hasAsciiString = false;
      CollectTransportOverrides(message, ref hasUnicodeString, ref hasAsciiString);
      // Only 8-bit strings give false; mixed strings or no strings at all give true.
      return hasUnicodeString || !hasAsciiString;
    }

    // ohne eigene CPID gilt der Outlook-Default Windows-1252
    private static Encoding GetBodyEncoding(IMapiMessage message)
    {
      // Each tag is used only with type PT_LONG. The first code page that resolves wins, 65001
      // maps to UTF-8 without a BOM, and a code page that fails to resolve moves on to the next
      // tag.
      ushort[] cpidTags = [PROP_INTERNET_CPID_ALT, PROP_INTERNET_CPID];
      foreach (ushort cpidTag in cpidTags)
      {
        var property = message.Properties.FirstOrDefault(
          p => p.PropertyId == cpidTag && p.PropertyType == MapiTyp.PT_LONG);
        if (property?.Value is null)
        {
          continue;
        }

        int cpid = Convert.ToInt32(property.Value, CultureInfo.InvariantCulture);
        try
        {
          return cpid == 65001
            ? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
            : CodePagesEncodingProvider.Instance.GetEncoding(cpid) ?? Encoding.GetEncoding(cpid);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
          continue;
        }
      }

      // Used when neither tag yields a usable code page.
      return CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
    }

    // Verwendete String-Typen über die gesamte Nachricht samt eingebetteten Nachrichten.
    private static void CollectTransportOverrides(IMapiMessage message, ref bool hasUnicodeString,
                                                  ref bool hasAsciiString)
    {
      // Clearing the multi-value flag makes PT_MV_UNICODE and PT_MV_STRING8 count like their
      // single-value types; the flags are only ever set, never cleared.
      foreach (var property in message.Properties
        .Concat(message.Recipients.SelectMany(r => r))
        .Concat(message.Attachments.SelectMany(a => a.Properties)))
      {
        ushort baseType = (ushort)(property.PropertyType & ~MapiTyp.MultiValueFlag);
        hasUnicodeString |= baseType == MapiTyp.PT_UNICODE;
        hasAsciiString |= baseType == MapiTyp.PT_STRING8;
      }

      foreach (var attachment in message.Attachments)
      {
        var embedded = attachment.EmbeddedMessage;
        if (embedded is not null)
        {
          // Recursion makes a single 8-bit-only or Unicode string anywhere in the tree decide the
          // mode for every level.
          CollectTransportOverrides(embedded, ref hasUnicodeString, ref hasAsciiString);
        }
      }
    }

    // Einstellungen eines Schreibvorgangs: Namenszuordnung, Unicode-Strings und Textkodierung
    private sealed record WriteOptions(NamedPropertyTable Format, bool IncludeStoreFlags, Encoding TextEncoding);
  }
}
