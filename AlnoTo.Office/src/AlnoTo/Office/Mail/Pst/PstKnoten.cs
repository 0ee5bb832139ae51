namespace AlnoTo.Office.Mail.Pst;

/// <summary>Ein Knoten der NDB-Ebene zum Lesen: seine Datenblöcke und seine Unterknoten (MS-PST 2.2.2.8).</summary>
internal sealed class PstKnoten
{
    private readonly NbtEintrag _eintrag;
    private Dictionary<uint, NbtEintrag>? _unter;
    private List<byte[]>? _bloecke;

    public PstKnoten(PstNdb ndb, NbtEintrag eintrag)
    {
        Ndb = ndb;
        _eintrag = eintrag;
    }

    public PstNdb Ndb { get; }

    public uint Nid => _eintrag.Nid;

    /// <summary>Die Unterknoten, nach ihrer NID.</summary>
    public Dictionary<uint, NbtEintrag> Unter => _unter ??= Ndb.Unterknoten(_eintrag.BidUnter);

    /// <summary>Die Datenblöcke des Knotens, in ihrer Reihenfolge.</summary>
    public List<byte[]> Bloecke => _bloecke ??= Ndb.Daten(_eintrag.BidDaten);

    /// <summary>Die Daten des Knotens am Stück.</summary>
    public byte[] AmStueck()
    {
        var ganz = new byte[Bloecke.Sum(b => b.Length)];
        var o = 0;
        foreach (var b in Bloecke)
        {
            b.CopyTo(ganz, o);
            o += b.Length;
        }
        return ganz;
    }

    /// <summary>Der Unterknoten mit der NID <paramref name="nid"/>, sonst <c>null</c>.</summary>
    public PstKnoten? Unterknoten(uint nid) => Unter.TryGetValue(nid, out var e) ? new PstKnoten(Ndb, e) : null;
}
