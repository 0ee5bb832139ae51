using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Office.Mail;
using Storage;

namespace PstStorage;

/// <summary>
/// Schreibt die Systemstrukturen, mit denen PST-Nachrichteneinträge neu angelegt werden.
/// </summary>
internal static class MessageWriter
{
    /// <summary>
    /// Row id and row version columns, which ListWantedTags leaves out.
    /// </summary>
    private const uint LtpRowId = 0x67F20003;
    private const uint LtpRowVer = 0x67F30003;

    /// <summary>
    /// Baut aus der berechneten Eigenschaftsliste den vollständigen Property-Kontext eines Nachrichteneintrags.
    /// </summary>
    /// <param name="pst">Die geöffnete PST-Datei.</param>
    /// <param name="nbt">Der Nachrichteneintrag, dessen Eigenschaften neu aufgebaut werden sollen.</param>
    /// <param name="properties">Die Eigenschaften des Eintrags.</param>
    /// <returns>Der Eintrag mit den Verweisen auf die neu geschriebenen Blöcke.</returns>
    public static IndexEntry WriteProperties(BlockFile pst, IndexEntry nbt, IReadOnlyList<MapiProperty> properties)
    {
        // Must run before EintragAbschliessen releases the subnode list that is read here.
        PropertyRecorder recorder = RecorderErstellen(pst, nbt);
        List<byte[]> workingBlocks = TableWriter.BuildPropertyBlock(properties, recorder);
        return EintragAbschliessen(pst, nbt, workingBlocks, recorder);
    }

    /// <summary>
    /// Baut den vollständigen Verfahrensblock einer Nachricht aus ihren Zeilen.
    /// </summary>
    /// <param name="pst">Die geöffnete PST-Datei.</param>
    /// <param name="nbt">Der Eintrag, dessen Verfahren neu aufgebaut werden soll.</param>
    /// <param name="spalten">Die Spaltenkennungen des Verfahrens.</param>
    /// <param name="zeilen">Die Zeilen mit ihrer Kennung und ihren Werten je Spalte.</param>
    /// <param name="mitZusatzseiten">Legt fest, ob zugeordnete Zusatzseiten geschrieben werden; ohne Angabe wird dies aus dem bestehenden Eintrag ermittelt.</param>
    /// <returns>Der Eintrag mit den Verweisen auf die neu geschriebenen Blöcke.</returns>
    public static IndexEntry WriteRows(BlockFile pst, IndexEntry nbt, IReadOnlyList<uint> spalten, IReadOnlyList<(uint, IReadOnlyDictionary<uint, object>)> zeilen, bool? mitZusatzseiten = null)
    {
        // Without mitZusatzseiten, pages are built only if the existing entry already has records
        // for these columns. There is one builder per column known to PropertyMap.
        Dictionary<uint, PageBuilder> seiten = (mitZusatzseiten ?? PstIdentity.SelectRecords(new BlockTree(pst.BlockSize, nbt), spalten).Count > 0)
            ? PstIdentity.PropertyMap.Where(pair => spalten.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => new PageBuilder(165, pst.Layout))
            : new Dictionary<uint, PageBuilder>();
        var recorder = new PropertyRecorder(pst);
        List<byte[]> workingBlocks = TableWriter.BuildRowTable(spalten, zeilen, recorder, seiten);
        foreach ((uint kennung, PageBuilder seite) in seiten)
        {
            // Each finished page set is recorded under its column's subnode id with length 0.
            recorder.AddRaw(PstIdentity.PropertyMap[kennung], pst.ComputeHashOfBuffers(seite.FinishPages(0)), 0);
        }
        // The old block and subnode list are released only after the new blocks are built from
        // them.
        pst.ReleaseBlock(nbt.Offset);
        pst.FreeBlocksWhere(nbt.Length, kennung => false);
        // Id and Length are replaced by the new data and subnode references, and all other fields
        // of nbt are kept.
        return nbt with { Id = pst.ComputeHashOfBuffers(workingBlocks), Length = recorder.ComputeSize() };
    }

    /// <summary>
    /// Liefert die Spaltenkennungen eines Verfahrens ohne die Zeilenkennung und die Zeilenversion.
    /// </summary>
    /// <param name="baum">Der Knoten des Verfahrens.</param>
    /// <returns>Die Spaltenkennungen in ihrer gespeicherten Reihenfolge.</returns>
    public static List<uint> ListWantedTags(BlockTree baum)
    {
        var kopfzeile = new BlockHeader(baum);
        ReadOnlySpan<byte> info = kopfzeile.GetSpan(kopfzeile.BlockId);
        var kennungen = new List<uint>();
        // Column count is byte 1. Column i's tag starts at 22 + 8 * i, so column 2 starts at byte
        // 38.
        for (int i = 0; i < info[1]; i++)
        {
            uint kennung = BinaryPrimitives.ReadUInt32LittleEndian(info.Slice(22 + 8 * i));
            if (kennung is not (LtpRowId or LtpRowVer))
                kennungen.Add(kennung);
        }
        return kennungen;
    }

    private static PropertyRecorder RecorderErstellen(BlockFile pst, IndexEntry nbt)
    {
        var recorder = new PropertyRecorder(pst);
        // Subnodes with all low 5 bits set are not carried over.
        foreach (IndexEntry unter in pst.BlockSize.ReadSubnodes(nbt.Length).Values.Where(eintrag => (eintrag.Id & 0x1F) != 0x1F))
        {
            recorder.AddRaw(unter.Id, unter.Offset, unter.Length);
        }
        return recorder;
    }

    private static IndexEntry EintragAbschliessen(BlockFile pst, IndexEntry nbt, List<byte[]> bloecke, PropertyRecorder recorder)
    {
        pst.ReleaseBlock(nbt.Offset);
        pst.FreeBlocksWhere(nbt.Length, kennung => (kennung & 0x1F) != 0x1F);
        return nbt with { Id = pst.ComputeHashOfBuffers(bloecke), Length = recorder.ComputeSize() };
    }
}
