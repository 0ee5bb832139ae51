/*
 * Collects the child-node entries of an item while its blocks are written; ComputeSize hands the
 * whole list to the source's ComputeHashOfBuffers.
 */
using System;
using System.Collections.Generic;

namespace PstStorage;

/// <summary>
/// Sammelt die Unterknoten eines Eintrags, während seine Blöcke geschrieben werden.
/// </summary>
internal sealed class PropertyRecorder
{
    private BlockHashTree _quelle;
    private readonly List<IndexEntry> _eintraege;
    private uint _naechsteKennung;

    public PropertyRecorder(BlockHashTree quelle)
    {
        _quelle = quelle;
        _eintraege = new List<IndexEntry>();
        _naechsteKennung = 1024;
    }

    public BlockHashTree Source => _quelle;

    public uint AddBlob(ReadOnlySpan<byte> daten, uint typ = 31)
    {
        return AddEntry(_quelle.ComputeHash(daten), 0, typ);
    }

    public uint AddEntry(ulong offset, ulong laenge, uint typ)
    {
        // Ids count up from 1024, shifted left 5 bits, with typ in the low bits: the first call
        // with typ 31 gives (1024 << 5) | 31 = 32799.
        uint kennung = (_naechsteKennung++ << 5) | typ;
        _eintraege.Add(new IndexEntry(kennung, offset, laenge, 0));
        return kennung;
    }

    /// <summary>
    /// Keeps the caller's id and leaves the counter unchanged.
    /// </summary>
    public void AddRaw(uint kennung, ulong offset, ulong laenge)
    {
        _eintraege.Add(new IndexEntry(kennung, offset, laenge, 0));
    }

    public ulong ComputeSize()
    {
        return _quelle.ComputeHashOfBuffers(_eintraege);
    }
}
