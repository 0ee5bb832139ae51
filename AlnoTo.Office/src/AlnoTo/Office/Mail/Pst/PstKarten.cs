namespace AlnoTo.Office.Mail.Pst;

/// <summary>Die Belegungskarten (AMap, MS-PST 2.2.2.7.2): ein Bit je Blockeinheit eines Bereichs,
/// das höchste Bit eines Bytes zuerst; dazu die PMap, FMap und FPMap, die neue Bereiche mitbringen.</summary>
internal static class PstKarten
{
    private const byte ArtAMap = 0x84, ArtPMap = 0x83, ArtFMap = 0x82, ArtFPMap = 0x85;

    /// <summary>Eine neue Karte für den <paramref name="k"/>. Bereich; ihre eigenen Seiten sind belegt.</summary>
    public static byte[] NeueAMap(this PstGeometrie g, int k)
    {
        var karte = new byte[g.KarteBytes];
        Markiere(g, karte, 0, g.Kartenseiten(k) * g.Seite, true);
        return karte;
    }

    /// <summary>Die belegten Bytes eines Bereichs.</summary>
    public static long Belegt(this PstGeometrie g, byte[] karte)
    {
        long bits = 0;
        foreach (var b in karte)
            bits += System.Numerics.BitOperations.PopCount(b);
        return bits * g.BlockEinheit;
    }

    /// <summary>Setzt oder löscht die Bits von <paramref name="groesse"/> Bytes ab <paramref name="versatz"/> im Bereich.</summary>
    public static void Markiere(this PstGeometrie g, byte[] karte, long versatz, int groesse, bool an)
    {
        var von = versatz / g.BlockEinheit;
        var bis = (versatz + groesse + g.BlockEinheit - 1) / g.BlockEinheit;
        if (von < 0 || bis > karte.Length * 8L)
            throw new ArgumentOutOfRangeException(nameof(versatz), "Der Bereich liegt nicht in der Karte.");
        for (var bit = von; bit < bis; bit++)
        {
            var maske = (byte)(0x80 >> (int)(bit % 8));
            if (an) karte[bit / 8] |= maske;
            else karte[bit / 8] &= (byte)~maske;
        }
    }

    /// <summary>Schreibt die AMap des <paramref name="k"/>. Bereichs; bei einem neuen Bereich auch die
    /// übrigen Kartenseiten (PMap, FMap, FPMap), deren Inhalt nur noch ausgefüllt wird.</summary>
    public static void Schreibe(this PstGeometrie g, Stream datei, int k, byte[] karte, bool neu)
    {
        var ort = g.Anfang(k);
        var seite = new byte[g.Seite];
        karte.CopyTo(seite, 0);
        // Kartenseiten tragen keine Signatur; ihre BID ist ihre Lage.
        g.Anhang(seite, ArtAMap, 0, (ulong)ort);
        datei.Position = ort;
        datei.Write(seite);
        if (!neu) return;
        var weitere = new List<byte>();
        if (k % 8 == 0) weitere.Add(ArtPMap);
        if (k >= 128 && (k - 128) % 496 == 0) weitere.Add(ArtFMap);
        if (k >= 1024 && (k - 1024) % (496 * 8) == 0) weitere.Add(ArtFPMap);
        for (var i = 0; i < weitere.Count; i++)
        {
            var s = new byte[g.Seite];
            // Eine PMap meldet alle Seiten als belegt; FMap und FPMap nennen keinen freien Platz.
            s.AsSpan(0, g.SeiteAnhang).Fill(weitere[i] == ArtPMap ? (byte)0xFF : (byte)0);
            var o = ort + (i + 1) * g.Seite;
            g.Anhang(s, weitere[i], 0, (ulong)o);
            datei.Position = o;
            datei.Write(s);
        }
    }
}
