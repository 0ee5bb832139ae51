/*
 * Edits a PST or OST mail store in place: marking messages read or flagged, setting properties,
 * moving, deleting and adding messages, creating, renaming and deleting folders, and compacting.
 * Each public edit runs inside Run, which reopens storage after any exception. Table edits either
 * patch the stored table directly through TryDirectUpdate or load it into tableCache through
 * ChangeRows, where it is marked dirty and later written by Flush. Commit flushes and commits
 * storage unless an Arbeitsgang scope is open, in which case the work waits until the outermost
 * scope is disposed.
 */
using System.Buffers.Binary;
using Localization;
using PstStorage;
using Storage;

namespace AlnoTo.Office.Mail.Pst;

public sealed class PstBearbeiter : IDisposable
{
    /// <summary>
    /// Has the search-table bit pattern (low five bits 16) but is kept out of searchTables.
    /// </summary>
    private const uint SearchTemplateNid = 1552;
    private readonly Stream stream;
    private readonly bool ownsStream;
    private BlockFile storage;
    /// <summary>
    /// Node ids whose low five bits are 16, gathered once at open; Loesche and
    /// DeleteFolderRecursive remove a deleted message's row from each of them.
    /// </summary>
    private readonly List<uint> searchTables;
    private PstDatei? file;
    /// <summary>
    /// Loaded lazily from Datei and cleared by Reset; SetzeEigenschaften and Hinzufuegen compare
    /// its list length before and after encoding to detect newly added names.
    /// </summary>
    private NamedPropertyTable? namedProperties;
    /// <summary>
    /// Count of open Arbeitsgang scopes; while above zero, Commit neither flushes nor commits, and
    /// TryDirectUpdate declines direct writes on PST files.
    /// </summary>
    private int batchDepth;
    private readonly bool isOst;
    private const ushort ChildCountId = 26168;
    private const uint RootFolderNid = 290;
    private const uint NameToIdMapNid = 97;
    /// <summary>
    /// Tables loaded by ChangeRows, keyed by table node id; emptied by Flush and Reset.
    /// </summary>
    private readonly Dictionary<uint, FolderCache> tableCache = new();

    private PstBearbeiter(Stream stream, bool ownsStream)
    {
        this.stream = stream;
        this.ownsStream = ownsStream;
        storage = BlockFile.Open(stream);
        isOst = storage.BlockSize().B();
        // The low five bits of a node id carry its kind in this class: 2 for folders, 4 for
        // messages, 16 for search tables.
        searchTables = storage.GetRecords().Select(record => record.Id()).Where(id => (id & 31) == 16 && id != SearchTemplateNid).ToList();
    }

    public PstDatei Datei
    {
        get
        {
            // Flushes first so the wrapper is built over table contents that include cached edits;
            // file is cleared again by Commit, Reset and CompactStep.
            Flush();
            return file ??= PstDatei.Wrap(storage.BlockSize());
        }
    }

    public long Laenge => stream.Length;
    public bool IsOst => isOst;

    public static PstBearbeiter Open(string pfad)
    {
        FileStream o;
        try
        {
            // FileShare.None keeps other processes off the file while it is being edited; the
            // buffer is 64 KiB.
            o = new FileStream(pfad, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 64 * 1024);
        }
        catch (IOException p) when (p is not FileNotFoundException && p is not DirectoryNotFoundException)
        {
            throw new IOException(StringTable.GetString511() + Path.GetFileName(pfad) + StringTable.GetString512(), p);
        }
        try
        {
            return new PstBearbeiter(o, true);
        }
        catch
        {
            o.Dispose();
            throw;
        }
    }

    public static PstBearbeiter OpenStream(Stream strom, bool offenLassen = false)
    {
        ArgumentNullException.ThrowIfNull(strom, StringTable.GetString513());
        // With offenLassen false the editor owns the stream and disposes it in Dispose.
        return new PstBearbeiter(strom, !offenLassen);
    }

    /// <summary>
    /// Scopes nest: each call raises batchDepth, and storage is committed only when the last scope
    /// is disposed and the depth is back to zero.
    /// </summary>
    public IDisposable Arbeitsgang()
    {
        batchDepth++;
        return new BatchScope(this);
    }

    public void SetzeGelesen(uint nachricht, bool gelesen)
    {
        Run(() =>
        {
            var entry = RequireMessage(nachricht);
            var properties = ReadProperties(entry);
            // Bit 0x1 of property 0x0E07 marks the message as read; every unread check in this
            // class tests that bit being clear.
            var flags = GetInt(properties, 0x0E07);
            var updated = gelesen ? flags | 0x1 : flags & ~0x1;
            // Nothing is written or committed when the bit already has the wanted state, so the
            // unread count is never adjusted twice.
            if (updated == flags)
            {
                return;
            }
            SetProperty(properties, 0x0E07, 3, updated);
            storage.SaveRecord(MessageWriter.WriteProperties(storage, entry, properties));
            // entry.Flags() holds the parent folder id; clearing the low five bits and setting 14
            // gives that folder's message table.
            SetRowValue(entry.Flags() & ~31u | 14, nachricht, 0x0E070003, updated);
            // Marking read lowers the folder's unread count by one, marking unread raises it; the
            // content count is untouched.
            AdjustCounts(entry.Flags(), 0, gelesen ? -1 : 1);
            Commit();
        });
    }

    public void SetzeKennzeichen(uint nachricht, bool an)
    {
        Run(() =>
        {
            var entry = RequireMessage(nachricht);
            var properties = ReadProperties(entry);
            // Parsed as (value == 2) == an: the call returns early when the flag is already set
            // and an is true, or already absent and an is false.
            if (GetInt(properties, 0x1090) == 2 == an)
            {
                return;
            }
            properties.RemoveAll(property => property.PropertyId == 0x1090);
            if (an)
            {
                properties.Add(new MapiProperty(0x1090, 3, 2));
            }
            storage.SaveRecord(MessageWriter.WriteProperties(storage, entry, properties));
            // A null value removes the cell from the row when the table is edited through the
            // cache.
            SetRowValue(entry.Flags() & ~31u | 14, nachricht, 0x10900003, an ? 2 : null);
            Commit();
        });
    }

    public void SetzeEigenschaften(uint nachricht, IReadOnlyList<MapiProperty> setzen, IReadOnlyList<MapiProperty>? entfernen = null)
    {
        ArgumentNullException.ThrowIfNull(setzen, StringTable.GetString514());
        Run(() =>
        {
            var entry = RequireMessage(nachricht);
            var names = namedProperties ??= Datei.Checksums();
            var countBefore = names.NamedPropertyList().Count;
            var properties = ReadProperties(entry);
            // Collects the ids to strip from the message: unnamed properties use their own id,
            // named ones use 0x8000 plus their index in the name list; names not in the list yet
            // map to null and are dropped, since no message can already carry them.
            var removedIds = (entfernen ?? Array.Empty<MapiProperty>()).Concat(setzen).Select(property =>
            {
                if (property.Name is null)
                {
                    return (ushort?)property.PropertyId;
                }
                for (var index = 0; index < names.NamedPropertyList().Count; index++)
                {
                    if (names.NamedPropertyList()[index] == property.Name)
                    {
                        return (ushort)(0x8000 + index);
                    }
                }
                return null;
            }).OfType<ushort>().ToHashSet();
            properties.RemoveAll(property => removedIds.Contains(property.PropertyId));
            // Named properties are stored under the id from GetPropertyId, which can append a new
            // name to the list, and the name itself is cleared.
            properties.AddRange(setzen.Select(property => property with
            {
                PropertyId = property.Name is { } name ? names.GetPropertyId(name) : property.PropertyId,
                Name = null
            }));
            storage.SaveRecord(MessageWriter.WriteProperties(storage, entry, properties));
            // New names were appended during this call; only those, from index countBefore on, are
            // added to the name-to-id map. With countBefore 5 and one new name, it is written as
            // (5, name).
            if (names.NamedPropertyList().Count > countBefore)
            {
                var map = storage.FindRecord(NameToIdMapNid) ?? throw new InvalidDataException(StringTable.GetString794());
                var mapProperties = ReadProperties(map);
                PropertyStreamWriter.WriteNamedProperties(mapProperties, names.NamedPropertyList().Skip(countBefore).Select((name, index) => (countBefore + index, name)));
                storage.SaveRecord(MessageWriter.WriteProperties(storage, map, mapProperties));
            }
            Commit();
        });
    }

    public void Verschiebe(uint nachricht, uint zielordner) => Run(() =>
    {
        var entry = RequireMessage(nachricht);
        RequireFolder(zielordner);
        // A message already in the target folder is left alone.
        if (entry.Flags() == zielordner)
        {
            return;
        }
        var properties = ReadProperties(entry);
        var unread = (GetInt(properties, 0x0E07) & 1) == 0;
        // On OST files the old row is read before removal so its cells can be carried into the
        // target table.
        var row = IsOst ? GetRow(entry.Flags(), nachricht) : null;
        RemoveRow(entry.Flags(), nachricht);
        AdjustCounts(entry.Flags(), -1, unread ? -1 : 0);
        // IndexEntry is a value type here, so moved is a copy; entry.Flags() below still returns
        // the source folder.
        var moved = entry;
        moved.Flags(zielordner);
        storage.SaveRecord(moved);
        AddRow(zielordner, nachricht, properties, row);
        AdjustCounts(zielordner, 1, unread ? 1 : 0);
        if (IsOst)
        {
            // A row cell tag packs the property id in its high 16 bits and the type in its low 16
            // bits, so it is split back into MapiProperty form.
            var source = row?.Select(pair => new MapiProperty((ushort)(pair.Key >> 16), (ushort)pair.Key, pair.Value)) ?? properties;
            var bytes = MapiPropertyHelper.ExtractValueBytes(source);
            if (bytes is not null)
            {
                // The value bytes are written under the source folder, then written with the
                // message id under the target folder.
                MapiPropertyHelper.WriteEntry(storage, entry.Flags(), bytes);
                MapiPropertyHelper.WriteEntryWithFlags(storage, zielordner, bytes, nachricht);
            }
        }
        Commit();
    });

    public void Loesche(uint nachricht) => Run(() =>
    {
        var entry = RequireMessage(nachricht);
        var properties = ReadProperties(entry);
        var unread = (GetInt(properties, 0x0E07) & 1) == 0;
        // On OST files the message's value bytes are written under its folder before the message
        // record is removed.
        if (IsOst)
        {
            var bytes = MapiPropertyHelper.ExtractValueBytes(properties);
            if (bytes is not null)
            {
                MapiPropertyHelper.WriteEntry(storage, entry.Flags(), bytes);
            }
        }
        RemoveRow(entry.Flags(), nachricht);
        AdjustCounts(entry.Flags(), -1, unread ? -1 : 0);
        foreach (var searchTable in searchTables)
        {
            // Each search table is patched directly where possible; otherwise the row is removed
            // through the cache, marking it dirty only when a row was actually found.
            if (!TryDirectUpdate(searchTable, record => MessageWriter2.RemoveProperty(storage, record, nachricht)))
            {
                ChangeRows(searchTable, rows => rows.RemoveAll(row => row.Item1 == nachricht) > 0);
            }
        }
        // Blocks are freed while the entry is still at hand, then the node itself is deleted.
        storage.FreeRecordBlocks(entry);
        storage.DeleteRecord(nachricht);
        Commit();
    });

    public uint Hinzufuegen(uint ordner, IMapiMessage mail)
    {
        return Run(() =>
        {
            ArgumentNullException.ThrowIfNull(mail, StringTable.GetString593());
            RequireFolder(ordner);
            var names = namedProperties ??= Datei.Checksums();
            var countBefore = names.NamedPropertyList().Count;
            // On OST files the folder payload key replaces any 0x67F4 property on the message,
            // stored as the first eight bytes of the key read as a 64-bit integer.
            var folderKey = IsOst ? MapiPropertyHelper.EnsurePayload(storage, ordner) : null;
            if (folderKey != null)
            {
                var mailProperties = new List<MapiProperty>();
                mailProperties.AddRange(mail.Properties.Where(property => property.PropertyId != 0x67F4));
                mailProperties.Add(new MapiProperty(0x67F4, 20, BitConverter.ToInt64(folderKey)));
                mail = new MapiMessage(new ReadOnlyListWrapper<MapiProperty>(mailProperties), mail.Recipients, mail.Attachments);
            }
            var (blockId, subnodeId, rowProperties) = new MapiMessageEncoder(storage, names).Encode(mail);
            // The argument 4 matches the message kind tested by RequireMessage.
            var messageId = storage.NextVersion(4);
            // The last field records the parent folder, which is what entry.Flags() returns in the
            // other methods.
            storage.SaveRecord(new IndexEntry(messageId, blockId, subnodeId, ordner));
            if (names.NamedPropertyList().Count > countBefore)
            {
                var map = storage.FindRecord(NameToIdMapNid) ?? throw new InvalidDataException(StringTable.GetString794());
                var mapProperties = ReadProperties(map);
                PropertyStreamWriter.WriteNamedProperties(mapProperties, names.NamedPropertyList().Skip(countBefore).Select((name, index) => (countBefore + index, name)));
                storage.SaveRecord(MessageWriter.WriteProperties(storage, map, mapProperties));
            }
            AddRow(ordner, messageId, rowProperties, null);
            // A new message counts as unread when bit 0x1 of its 0x0E07 value is clear, including
            // when the property is missing.
            AdjustCounts(ordner, 1, (GetInt(rowProperties, 0x0E07) & 1) == 0 ? 1 : 0);
            if (folderKey != null)
            {
                MapiPropertyHelper.WriteEntryWithFlags(storage, ordner, folderKey, messageId);
            }
            Commit();
            return messageId;
        });
    }

    public uint NeuerOrdner(uint eltern, string name, string klasse = "IPF.Note")
    {
        return Run(() =>
        {
            RequireFolder(eltern);
            // The argument 2 matches the folder kind tested by RequireFolder.
            var folderId = storage.NextVersion(2);
            // Content and unread counts start at zero and the has-subfolders flag 0x360A at false;
            // AdjustCounts and NeuerOrdner/LoescheOrdner keep them current later.
            var properties = new List<MapiProperty>
            {
                new(0x3001, 31, name),
                new(0x3602, 3, 0),
                new(0x3603, 3, 0),
                new(0x360A, 11, false),
            };
            // An empty klasse leaves out property 0x3613.
            if (klasse.Length > 0)
            {
                properties.Add(new(0x3613, 31, klasse));
            }
            var folderKey = IsOst ? MapiPropertyHelper.EnsurePayload(storage, 33) : null;
            if (folderKey != null)
            {
                var now = DateTime.UtcNow;
                properties.Add(new(0x67F4, 20, new BinaryBlob(folderKey)));
                properties.AddRange(MapiPropertyHelper.CreateDefaultProperties(storage));
                properties.AddRange(new ArrayView<MapiProperty>([
                    new(0x3FE4, 11, false),
                    new(0x3FE5, 11, false),
                    new(0x3007, 64, now),
                    new(0x3008, 64, now),
                    new(0x6638, 3, 0),
                    new(0x6639, 3, 0x5FB),
                    new(0x6614, 258, Array.Empty<byte>()),
                    new(0x661B, 258, Array.Empty<byte>()),
                    new(0x661C, 258, Array.Empty<byte>()),
                ]));
            }
            var recorder = new PropertyRecorder(storage);
            storage.SaveRecord(new IndexEntry(folderId, storage.ComputeHashOfBuffers(TableWriter.BuildPropertyBlock(properties, recorder)), recorder.ComputeSize(), eltern));
            var baseId = folderId & ~31u;
            var parentBase = eltern & ~31u;
            // The three tables share the new folder's base id. OST folders copy the parent's
            // column tags; PST folders take them from the template tables 0x60D, 0x60E and 0x60F,
            // with PstSchreiber.SchemaTags added to the message table.
            CreateTable(baseId | 13, IsOst ? ReadColumnTags(parentBase | 13) : ReadColumnTags(0x60D));
            CreateTable(baseId | 14, IsOst ? ReadColumnTags(parentBase | 14) : ReadColumnTags(0x60E).Union(PstSchreiber.SchemaTags).ToList());
            CreateTable(baseId | 15, IsOst ? ReadColumnTags(parentBase | 15) : ReadColumnTags(0x60F));
            if (folderKey != null)
            {
                storage.SaveRecord(new IndexEntry(baseId | 20, storage.ComputeHashOfBuffers(MapiPropertyHelper.BuildTableIndex(storage.Layout())), 0, 0));
                storage.SaveRecord(new IndexEntry(baseId | 21, storage.ComputeHashOfBuffers(MapiPropertyHelper.BuildTableIndex(storage.Layout())), 0, 0));
                MapiPropertyHelper.ReplaceEntryWithFlags(storage, 0x821, folderKey, folderId);
                MapiPropertyHelper.SetEntryFlag(storage, folderId);
                ChangeRows(0x841, zeilen =>
                {
                    zeilen.Add((folderId, new Dictionary<uint, object?>
                    {
                        [0x66110003] = 9,
                        [0x66130040] = DateTime.UtcNow,
                        [0x67F40014] = new BinaryBlob(folderKey),
                    }));
                    return true;
                });
            }
            // The parent's hierarchy row for the new folder keeps only properties whose tags are
            // columns of that table.
            ChangeRows(eltern & ~31u | 13, (zeilen, tags) =>
            {
                zeilen.Add((folderId, properties.Where(property => tags.Contains(property.Tag)).ToDictionary(property => property.Tag, property => property.Value)));
                return true;
            });
            // The parent now has at least one subfolder.
            SetFolderProperty(eltern, 0x360A, 11, true);
            UpdateChildCount(eltern);
            Commit();
            return folderId;
        });
    }

    public void Umbenenne(uint ordner, string name) => Run(() =>
    {
        RequireFolder(ordner);
        SetFolderProperty(ordner, 0x3001, 31, name);
        Commit();
    });

    public void LoescheOrdner(uint ordner) => Run(() =>
    {
        var entry = RequireFolder(ordner);
        var store = Datei.Speicher;
        // The root folder and the folders named by store properties 0x35E0, 0x35E3 and 0x35E7
        // cannot be deleted.
        if (ordner == RootFolderNid || new ushort[] { 0x35E0, 0x35E3, 0x35E7 }.Any(id => PstWert.Eintrag(store, id) == ordner))
        {
            throw new ArgumentException(StringTable.GetString795() + ordner.ToString(StringTable.GetString506()) + StringTable.GetString796(), StringTable.GetString485());
        }
        // DeleteFolderRecursive reads tables straight from storage, so cached edits must be
        // written first.
        Flush();
        DeleteFolderRecursive(ordner);
        ChangeRows(entry.Flags() & ~31u | 13, zeilen => zeilen.RemoveAll(row => row.Item1 == ordner) > 0);
        // The second flush makes the removed hierarchy row visible to the row count read next.
        Flush();
        var hasChildren = storage.FindRecord(entry.Flags() & ~31u | 13) is { } hierarchy
            && MapiPropertyParser.ReadRows(new BlockTree(storage.BlockSize(), hierarchy), false, null).Count > 0;
        SetFolderProperty(entry.Flags(), 0x360A, 11, hasChildren);
        UpdateChildCount(entry.Flags());
        Commit();
    });

    /// <summary>
    /// OST only: counts the rows in the folder's hierarchy table and stores the number under
    /// ChildCountId on the folder and its parent's row.
    /// </summary>
    private void UpdateChildCount(uint folderId)
    {
        if (!IsOst)
        {
            return;
        }
        Flush();
        var count = storage.FindRecord(folderId & ~31u | 13) is { } hierarchy
            ? MapiPropertyParser.ReadRows(new BlockTree(storage.BlockSize(), hierarchy), false, null).Count
            : 0;
        SetFolderProperty(folderId, ChildCountId, 3, count);
    }

    /// <summary>
    /// Runs compaction steps until one reports no more work or cancellation is requested, and
    /// returns how many bytes the stream shrank.
    /// </summary>
    public long Komprimiere(IProgress<double>? fortschritt = null, CancellationToken abbruch = default)
    {
        var lengthBefore = stream.Length;
        var allocatedBefore = storage.GetAllocatedCount();
        while (!abbruch.IsCancellationRequested && KomprimiereSchritt())
        {
            // Progress is the share of allocated units freed so far, capped at 1; with 200 before
            // and 150 now it reports 0.25. Math.Max avoids division by zero on an empty file.
            fortschritt?.Report(Math.Min(1, (allocatedBefore - storage.GetAllocatedCount()) / (double)Math.Max(1, allocatedBefore)));
        }
        return lengthBefore - stream.Length;
    }

    public bool KomprimiereSchritt()
    {
        return Run<bool>(CompactStep);
    }

    public void Dispose()
    {
        // Storage is disposed without a Commit, so only committed work is kept by this call.
        storage.Dispose();
        if (ownsStream)
        {
            stream.Dispose();
        }
    }

    private IndexEntry RequireFolder(uint folderId)
    {
        return (folderId & 31) == 2 && storage.FindRecord(folderId) is { } entry
            ? entry
            : throw new ArgumentException(StringTable.GetString515() + folderId.ToString(StringTable.GetString506()) + StringTable.GetString516(), StringTable.GetString517());
    }

    /// <summary>
    /// Returns an empty list when the table does not exist, so the new table gets no columns.
    /// </summary>
    private List<uint> ReadColumnTags(uint tableId)
    {
        return storage.FindRecord(tableId) is { } table
            ? MessageWriter.ListWantedTags(new BlockTree(storage.BlockSize(), table))
            : new List<uint>();
    }

    private void CreateTable(uint tableId, List<uint> tags)
    {
        var recorder = new PropertyRecorder(storage);
        // The empty table is saved first so FindRecord below can read its entry back.
        storage.SaveRecord(new IndexEntry(tableId, storage.ComputeHashOfBuffers(TableWriter.BuildRowTable(tags, Array.Empty<(uint, IReadOnlyDictionary<uint, object?>)>(), recorder, null)), 0, 0));
        // OST message tables get one raw block per mapped tag present among the columns, and the
        // entry length is then set from the recorder, which now includes those blocks.
        if (IsOst && (tableId & 31) == 14)
        {
            foreach (var (_, blockTag) in PstIdentity.PropertyMap.Where(pair => tags.Contains(pair.Key)))
            {
                recorder.AddRaw(blockTag, storage.ComputeHashOfBuffers(PstIdentity.GetRecordBlocks(storage.Layout())), 0);
            }
        }
        var entry = storage.FindRecord(tableId)!.Value;
        entry.Length(recorder.ComputeSize());
        storage.SaveRecord(entry);
    }

    private void SetFolderProperty(uint folderId, ushort propertyId, ushort type, object? value)
    {
        var entry = storage.FindRecord(folderId) ?? throw new InvalidDataException(StringTable.GetString518() + folderId.ToString(StringTable.GetString506()) + StringTable.GetString519());
        var properties = ReadProperties(entry);
        SetProperty(properties, propertyId, type, value);
        storage.SaveRecord(MessageWriter.WriteProperties(storage, entry, properties));
        // The row cell tag is the id shifted left 16 bits, ORed with the type: 0x3001 with type 31
        // gives 0x3001001F.
        var tag = (uint)propertyId << 16 | type;
        ChangeRows(entry.Flags() & ~31u | 13, (zeilen, tags) =>
        {
            var row = zeilen.FirstOrDefault(z => z.Item1 == folderId);
            // The parent row is left unchanged when the folder has no row or the table has no
            // column for the tag; returning false keeps the table clean.
            if (row.Item2 == null || !tags.Contains(tag))
            {
                return false;
            }
            row.Item2[tag] = value;
            return true;
        });
    }

    /// <summary>
    /// Removes a folder with all its descendants: hierarchy rows recurse into subfolders, rows of
    /// the other two tables delete message records together with their search table rows, and each
    /// table node is freed and deleted.
    /// </summary>
    private void DeleteFolderRecursive(uint folderId)
    {
        var baseId = folderId & ~31u;
        foreach (var tableId in new uint[] { baseId | 13, baseId | 14, baseId | 15 })
        {
            if (storage.FindRecord(tableId) is { } table)
            {
                foreach (var row in MapiPropertyParser.ReadRows(new BlockTree(storage.BlockSize(), table), false, null))
                {
                    if ((tableId & 31) == 13)
                    {
                        DeleteFolderRecursive(row.Kennung);
                        continue;
                    }
                    if (storage.FindRecord(row.Kennung) is { } record)
                    {
                        foreach (var searchTable in searchTables)
                        {
                            ChangeRows(searchTable, zeilen => zeilen.RemoveAll(z => z.Item1 == row.Kennung) > 0);
                        }
                        storage.FreeRecordBlocks(record);
                        storage.DeleteRecord(row.Kennung);
                    }
                }
                // The table is being deleted, so any cached copy must go, or Flush would try to
                // write it back.
                tableCache.Remove(tableId);
                storage.FreeRecordBlocks(table);
                storage.DeleteRecord(tableId);
            }
        }
        // On OST files the folder's extra tables 20 and 21 are removed, and its value bytes, entry
        // flag and row in table 0x841 are cleared.
        if (IsOst)
        {
            foreach (var tableId in new uint[] { baseId | 20, baseId | 21 })
            {
                if (storage.FindRecord(tableId) is { } table)
                {
                    storage.FreeRecordBlocks(table);
                    storage.DeleteRecord(tableId);
                }
            }
            if (storage.FindRecord(folderId) is { } folder)
            {
                var bytes = MapiPropertyHelper.ExtractValueBytes(ReadProperties(folder));
                if (bytes != null)
                {
                    MapiPropertyHelper.ReplaceEntry(storage, 0x821, bytes);
                }
            }
            MapiPropertyHelper.ClearEntryFlag(storage, folderId);
            ChangeRows(0x841, zeilen => zeilen.RemoveAll(z => z.Item1 == folderId) > 0);
        }
        if (storage.FindRecord(folderId) is { } folderEntry)
        {
            storage.FreeRecordBlocks(folderEntry);
            storage.DeleteRecord(folderId);
        }
    }

    /// <summary>
    /// Any exception discards cached state and reopens storage before being rethrown; batchDepth is
    /// left as it is.
    /// </summary>
    private T Run<T>(Func<T> action)
    {
        try
        {
            return action();
        }
        catch
        {
            Reset();
            throw;
        }
    }

    private void Run(Action action)
    {
        Run(() =>
        {
            action();
            return 0;
        });
    }

    private void Reset()
    {
        tableCache.Clear();
        namedProperties = null;
        file = null;
        storage.Dispose();
        // Storage is reopened over the same stream so later calls do not keep working on the state
        // left by the failed operation.
        storage = BlockFile.Open(stream);
        try
        {
            // A failed commit here is ignored so the original exception is the one the caller
            // sees.
            storage.Commit();
        }
        catch (IOException)
        {
        }
    }

    private IndexEntry RequireMessage(uint messageId)
    {
        return (messageId & 31) == 4 && storage.FindRecord(messageId) is { } entry
            ? entry
            : throw new ArgumentException(StringTable.GetString515() + messageId.ToString(StringTable.GetString506()) + StringTable.GetString520(), StringTable.GetString517());
    }

    private List<MapiProperty> ReadProperties(IndexEntry entry) => MapiPropertyParser.ReadProperties(new BlockTree(storage.BlockSize(), entry), true);

    /// <summary>
    /// Reads the first property with that id: a blob yields its first four bytes as a little-endian
    /// integer, an int is returned as is, and a missing or other value gives 0.
    /// </summary>
    private static int GetInt(List<MapiProperty> properties, ushort propertyId)
    {
        return properties.FirstOrDefault(property => property.PropertyId == propertyId)?.Value switch
        {
            BinaryBlob blob => BinaryPrimitives.ReadInt32LittleEndian(blob.a()),
            int value => value,
            _ => 0,
        };
    }

    private static void SetProperty(List<MapiProperty> properties, ushort propertyId, ushort type, object? value)
    {
        // Removing every copy first leaves exactly one property with that id.
        properties.RemoveAll(property => property.PropertyId == propertyId);
        properties.Add(new(propertyId, type, value));
    }

    private void AdjustCounts(uint folderId, int contentDelta, int unreadDelta)
    {
        // Zero deltas skip the read and write entirely.
        if (contentDelta == 0 && unreadDelta == 0)
        {
            return;
        }
        var entry = storage.FindRecord(folderId) ?? throw new InvalidDataException(StringTable.GetString518() + folderId.ToString(StringTable.GetString506()) + StringTable.GetString519());
        var properties = ReadProperties(entry);
        // Counts never go below zero: a content count of 0 with delta -1 stays 0.
        var contentCount = Math.Max(0, GetInt(properties, 0x3602) + contentDelta);
        var unreadCount = Math.Max(0, GetInt(properties, 0x3603) + unreadDelta);
        SetProperty(properties, 0x3602, 3, contentCount);
        SetProperty(properties, 0x3603, 3, unreadCount);
        storage.SaveRecord(MessageWriter.WriteProperties(storage, entry, properties));
        // Both counts are mirrored into the folder's row in its parent's hierarchy table.
        SetRowValue(entry.Flags() & ~31u | 13, folderId, 0x36020003, contentCount);
        SetRowValue(entry.Flags() & ~31u | 13, folderId, 0x36030003, unreadCount);
    }

    /// <summary>
    /// Tries to patch a stored table without loading it. It declines when a PST batch is open, when
    /// the table is already cached, since a later Flush would overwrite the direct write, when the
    /// table is missing, or when update returns null; the caller then falls back to ChangeRows.
    /// </summary>
    private bool TryDirectUpdate(uint tableId, Func<IndexEntry, IndexEntry?> update)
    {
        if (batchDepth > 0 && !IsOst || tableCache.ContainsKey(tableId) || storage.FindRecord(tableId) is not { } entry || update(entry) is not { } updated)
        {
            return false;
        }
        // An unchanged entry means the update needed no new write.
        if (updated != entry)
        {
            storage.SaveRecord(updated);
        }
        return true;
    }

    private void SetRowValue(uint tableId, uint rowId, uint tag, object? value)
    {
        if (TryDirectUpdate(tableId, entry => MessageWriter2.SetProperty(storage, entry, rowId, tag, value)))
        {
            return;
        }
        ChangeRows(tableId, zeilen =>
        {
            // A row that is not present leaves the table unchanged and not dirty.
            if (zeilen.FirstOrDefault(z => z.Item1 == rowId).Item2 is not { } cells)
            {
                return false;
            }
            if (value == null)
            {
                cells.Remove(tag);
            }
            else
            {
                cells[tag] = value;
            }
            return true;
        });
    }

    private void RemoveRow(uint folderId, uint rowId)
    {
        var tableId = folderId & ~31u | 14;
        if (!TryDirectUpdate(tableId, entry => MessageWriter2.RemoveProperty(storage, entry, rowId)))
        {
            ChangeRows(tableId, zeilen => zeilen.RemoveAll(z => z.Item1 == rowId) > 0);
        }
    }

    private Dictionary<uint, object?>? GetRow(uint folderId, uint rowId)
    {
        var tableId = folderId & ~31u | 14;
        if (tableCache.TryGetValue(tableId, out var cache))
        {
            // The cached cells are copied so later edits to the cache do not change the returned
            // row.
            return cache.Rows.FirstOrDefault(z => z.Item1 == rowId).Item2 is not { } cells ? null : new Dictionary<uint, object?>(cells);
        }
        if (storage.FindRecord(tableId) is not { } table
            || MapiPropertyParser.ReadRows(new BlockTree(storage.BlockSize(), table), true, rowId).FirstOrDefault() is not { } found)
        {
            return null;
        }
        // Cells 0x67F20003 and 0x67F30003 are left out so they are not carried into another table.
        return found.Zellen.Where(cell => cell.Tag is not (0x67F20003 or 0x67F30003)).ToDictionary(cell => cell.Tag, cell => cell.Value);
    }

    private void AddRow(uint folderId, uint rowId, List<MapiProperty> properties, Dictionary<uint, object?>? zeile = null)
    {
        var tableId = folderId & ~31u | 14;
        var values = new Dictionary<uint, object?>();
        foreach (var property in properties)
        {
            values[property.Tag] = property.Value;
        }
        // Cells from zeile override values from properties, except 0x67F20003 and 0x67F30003.
        foreach (var (tag, value) in zeile ?? new Dictionary<uint, object?>())
        {
            if (tag is not (0x67F20003 or 0x67F30003))
            {
                values[tag] = value;
            }
        }
        if (IsOst)
        {
            // On OST files 0x66120003 defaults to 0, and 0x30130102 is filled from
            // PstIdentity.ComputeFolderKey when missing and the key is not null.
            values.TryAdd(0x66120003, 0);
        }
        if (IsOst && !values.ContainsKey(0x30130102))
        {
            var key = PstIdentity.ComputeFolderKey(properties);
            if (key != null)
            {
                values[0x30130102] = key;
            }
        }
        if (TryDirectUpdate(tableId, entry => MessageWriter2.WriteProperties(storage, entry, rowId, values)))
        {
            return;
        }
        ChangeRows(tableId, (zeilen, tags) =>
        {
            var cells = new Dictionary<uint, object?>();
            foreach (var (cellTag, cellValue) in values)
            {
                // Only cells whose tags are columns of the table are kept in the cached row.
                if (tags.Contains(cellTag))
                {
                    cells[cellTag] = cellValue;
                }
            }
            zeilen.Add((rowId, cells));
            return true;
        });
    }

    private void ChangeRows(uint tableId, Func<List<(uint, Dictionary<uint, object?>)>, bool> aendern) => ChangeRows(tableId, (zeilen, _) => aendern(zeilen));

    /// <summary>
    /// On first use the whole table is read into tableCache with its column tags as a list and as a
    /// set. aendern returns whether it changed anything, and the dirty flag is ORed so it stays set
    /// once raised; a missing table is a no-op and aendern is never called.
    /// </summary>
    private void ChangeRows(uint tableId, Func<List<(uint, Dictionary<uint, object?>)>, HashSet<uint>, bool> aendern)
    {
        if (!tableCache.TryGetValue(tableId, out var cache))
        {
            if (storage.FindRecord(tableId) is not { } table)
            {
                return;
            }
            var tree = new BlockTree(storage.BlockSize(), table);
            var tags = MessageWriter.ListWantedTags(tree);
            cache = new FolderCache(tags, [.. tags], MapiPropertyParser.ReadRows(tree, true, null).Select(row => (row.Kennung, row.Zellen.ToDictionary(cell => cell.Tag, cell => cell.Value))).ToList());
            tableCache[tableId] = cache;
        }
        cache.SetDirty(cache.GetDirty() | aendern(cache.Rows, cache.GetChildIdSet()));
    }

    /// <summary>
    /// Writes every dirty cached table back through MessageWriter.WriteRows, then empties the cache
    /// so the next edit reloads from storage; tables whose node has disappeared are dropped
    /// unwritten.
    /// </summary>
    private void Flush()
    {
        foreach (var (tableId, cache) in tableCache)
        {
            if (!cache.GetDirty())
            {
                continue;
            }
            if (storage.FindRecord(tableId) is { } entry)
            {
                var rows = new List<(uint, IReadOnlyDictionary<uint, object?>)>();
                rows.AddRange(cache.Rows.Select(row => (row.Item1, (IReadOnlyDictionary<uint, object?>)row.Item2)));
                storage.SaveRecord(MessageWriter.WriteRows(storage, entry, cache.GetChildIds(), new ReadOnlyListWrapper<(uint, IReadOnlyDictionary<uint, object?>)>(rows), null));
            }
        }
        tableCache.Clear();
    }

    private void Commit()
    {
        // The file wrapper is cleared even inside a batch, so the next Datei read is rebuilt.
        file = null;
        if (batchDepth != 0)
        {
            return;
        }
        Flush();
        storage.Commit();
    }

    /// <summary>
    /// Refuses to run inside a batch, flushes cached tables, and returns the result of
    /// storage.DataSize() as the signal for whether another step is needed.
    /// </summary>
    private bool CompactStep()
    {
        if (batchDepth > 0)
        {
            throw new InvalidOperationException(StringTable.GetString521());
        }
        Flush();
        var more = storage.DataSize();
        file = null;
        return more;
    }

    /// <summary>
    /// Holds one loaded table: GetChildIds and GetChildIdSet return the column tags read from it,
    /// Rows holds each row id with its cells, and the dirty flag tells Flush whether to write it.
    /// </summary>
    private sealed class FolderCache(List<uint> childIds, HashSet<uint> childIdSet, List<(uint, Dictionary<uint, object?>)> zeilen)
    {
        private bool dirty;

        public List<uint> GetChildIds() => childIds;

        public HashSet<uint> GetChildIdSet() => childIdSet;

        public List<(uint, Dictionary<uint, object?>)> Rows => zeilen;

        public bool GetDirty() => dirty;

        public void SetDirty(bool value) => dirty = value;
    }

    private sealed class BatchScope(PstBearbeiter owner) : IDisposable
    {
        private bool disposed;

        public void Dispose()
        {
            // A second Dispose does nothing, so batchDepth cannot be decremented twice.
            if (disposed)
            {
                return;
            }
            disposed = true;
            owner.batchDepth--;
            // Commit runs through Run, so a failure while committing still reopens storage before
            // the exception reaches the caller.
            owner.Run(owner.Commit);
        }
    }
}
