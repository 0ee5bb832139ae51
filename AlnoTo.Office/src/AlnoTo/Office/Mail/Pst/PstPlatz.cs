namespace AlnoTo.Office.Mail.Pst;

/// <summary>Die Belegungskarten der <c>AM</c>-Seiten und die Grenzen, zwischen denen neue Daten liegen dürfen.</summary>
internal sealed class PstPlatz {
    private readonly PstGeometrie _g;

    /// <summary>Die Karten aller <c>AM</c>-Bereiche, von vorn.</summary>
    private readonly List<byte[]> _karten;

    /// <summary>Die grösste freie Lücke je Karte (-1, solange unbekannt) und die Karte, ab der gesucht wird.</summary>
    private readonly List<int> _groessteLuecke;
    private int _suchAb;
    private readonly HashSet<int> _geaendert = [];
    private readonly HashSet<int> _neu = [];

    /// <summary>Was der Lauf frei macht; das darf keiner nehmen, auch er selbst nicht.</summary>
    private readonly List<(long Ort, int Groesse)> _vorgemerkt = [];

    private PstPlatz(PstGeometrie g, List<byte[]> karten)
    {
        _g = g;
        _karten = karten;
        // One cached gap length per map; -1 makes the first Belege in that area scan the map.
        _groessteLuecke = Enumerable.Repeat(-1, karten.Count).ToList();
    }

    /// <summary>Wohin der nächste neue <c>AM</c>-Bereich käme.</summary>
    public long Ende => _g.Anfang(_karten.Count);

    /// <summary>Gesamt frei, ohne die vorgemerkten Entwürfe.</summary>
    public ulong Frei => (ulong)_karten.Sum(k => _g.Bereich - PstKarten.Belegt(_g, k));

    /// <summary>Die Obergrenze für neue Daten, oder <c>null</c> ohne Grenze.</summary>
    public long? Grenze { get; set; }

    /// <summary>Der letzte schon vorhandene <c>AM</c>-Bereich; der erste lässt sich nicht wegnehmen, denn dort beginnt die <c>AMap</c>-Folge.</summary>
    public int LetzterBereich => _karten.Count - 1;

    /// <summary>Liest die Karten aller <c>AM</c>-Bereiche vor <paramref name="ende"/> aus der PST.</summary>
    public static PstPlatz Lies(PstGeometrie g, Stream datei, long ende)
    {
        List<byte[]> karten = [];
        // Each map sits at the start of its area, so maps are read at ErsterBereich, ErsterBereich
        // + Bereich, and so on up to ende.
        for (long ort = g.ErsterBereich; ort < ende; ort += g.Bereich)
        {
            byte[] karte = new byte[g.KarteBytes];
            datei.Position = ort;
            datei.ReadExactly(karte);
            karten.Add(karte);
        }
        return new PstPlatz(g, karten);
    }

    /// <summary>Baut die Karten zum Reparieren aus den Belegungen, die die Bäume melden.</summary>
    public static PstPlatz AusBaeumen(PstGeometrie g, long ende, IEnumerable<(long Ort, int Groesse)> belegt)
    {
        List<byte[]> karten = [];
        for (int k = 0; g.Anfang(k) < ende; k++)
            karten.Add(PstKarten.NeueAMap(g, k));
        PstPlatz p = new(g, karten);
        foreach ((long ort, int groesse) in belegt)
            p.Markiere(ort, groesse, an: true);
        // Every map counts as changed, so SchreibeKarten rewrites all of them, including areas
        // with nothing reported.
        for (int k = 0; k < karten.Count; k++)
            p._geaendert.Add(k);
        return p;
    }

    /// <summary>Die erste passende Lücke, von vorn; nachgeholt wird, was nicht reicht.</summary>
    public long Belege(int groesse, int ausrichtung)
    {
        int schritt = _g.BlockEinheit;
        // The size is rounded up to whole block units; with a unit of 64, 100 bytes take 2 bits.
        int bits = (groesse + schritt - 1) / schritt;
        int schrittBits = ausrichtung / schritt;

        for (int k = _suchAb; k < _karten.Count; k++)
        {
            if (Grenze is { } grenze && _g.Anfang(k) + groesse > grenze)
                break;      // dahinter ginge es nur noch weiter hinaus
            // The cached longest gap ignores alignment, so it only rules maps out; Suche can still
            // fail on a map that passes this test.
            long lage = GroessteLuecke(k) >= bits ? Suche(_karten[k], bits, schrittBits, schritt) : -1;
            if (lage >= 0 && (Grenze is null || _g.Anfang(k) + lage + groesse <= Grenze.Value))
            {
                long ort = _g.Anfang(k) + lage;
                Markiere(ort, groesse, an: true);
                return ort;
            }
            // The start index only moves past completely full maps, and only from the front, so no
            // map with space is skipped later.
            if (k == _suchAb && PstKarten.Belegt(_g, _karten[k]) == _g.Bereich)
                _suchAb++;
        }
        // New areas only go at the end, which lies beyond a limit that has already failed here.
        if (Grenze is not null)
            throw new InvalidOperationException("Kein Platz vor der Grenze.");
        // Sonst kommt ein neuer AM-Bereich ans Ende
        int neu = _karten.Count;
        if (neu >= _g.MeisteBereiche)
            throw new InvalidOperationException("Die PST wird zu gross.");
        _karten.Add(PstKarten.NeueAMap(_g, neu));
        _groessteLuecke.Add(-1);
        _neu.Add(neu);
        _geaendert.Add(neu);
        long lage2 = Suche(_karten[neu], bits, schrittBits, schritt);
        long ort2 = _g.Anfang(neu) + lage2;
        Markiere(ort2, groesse, an: true);
        return ort2;
    }

    /// <summary>Passen die Blöcke so in die freien Räume vor <paramref name="grenze"/>, wenn man die grössten zuerst nimmt?</summary>
    public bool Passt(long grenze, IEnumerable<(int Groesse, int Ausrichtung)> groessen)
    {
        // The maps are copied byte by byte, so trial allocations leave this instance untouched.
        PstPlatz kopie = new(_g, _karten.Select(k => k.ToArray()).ToList()) { Grenze = grenze, _suchAb = _suchAb };
        try
        {
            // Largest first; a failed Belege on the copy throws, which means the set does not fit.
            foreach ((int groesse, int ausrichtung) in groessen.OrderByDescending(g => g.Groesse))
                kopie.Belege(groesse, ausrichtung);
            return true;
        }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Frei in allem, was vor dem <paramref name="k"/>. <c>AM</c>-Bereich liegt.</summary>
    public long FreiVor(int k) => _karten.Take(k).Sum(karte => _g.Bereich - PstKarten.Belegt(_g, karte));

    /// <summary>Wie viel Platz im <paramref name="k"/>. <c>AM</c>-Bereich schon auf etwas gelegt ist.</summary>
    public long BelegtIn(int k) => PstKarten.Belegt(_g, _karten[k]) - _g.Kartenseiten(k) * _g.Seite;

    /// <summary>Nimmt den letzten Bereich wieder weg; der erste bleibt.</summary>
    public void EntferneLetzten()
    {
        int k = _karten.Count - 1;
        if (k == 0)
            throw new InvalidOperationException("Der erste Bereich bleibt immer.");
        _karten.RemoveAt(k);
        _groessteLuecke.RemoveAt(k);
        _geaendert.Remove(k);
        _neu.Remove(k);
        // After removal the last valid index is k - 1, so a start index past it is pulled back.
        _suchAb = Math.Min(_suchAb, k - 1);
    }

    /// <summary>Entwürfe dürfen nicht genommen werden, auch von der eigenen neuen Wurzel nicht; erst mit der Abbildung wird der Platz übernommen.</summary>
    public void Gib(long ort, int groesse) => _vorgemerkt.Add((ort, groesse));

    /// <summary>Was der Lauf freigemacht hat, ist jetzt frei.</summary>
    public void Uebernimm()
    {
        foreach ((long ort, int groesse) in _vorgemerkt)
        {
            Markiere(ort, groesse, an: false);
            // The search restarts at the area of each freed range, since earlier full areas may
            // now have space.
            _suchAb = Math.Min(_suchAb, (int)((ort - _g.ErsterBereich) / _g.Bereich));
        }
        _vorgemerkt.Clear();
    }

    /// <summary>Schreibt die geänderten Karten, oder mit <paramref name="alle"/> alle, in die Datei.</summary>
    public void SchreibeKarten(Stream datei, bool alle = false)
    {
        // The file is grown first so that maps of areas appended at the end fall inside it.
        if (datei.Length < Ende)
            datei.SetLength(Ende);
        for (int k = 0; k < _karten.Count; k++)
        {
            if (!alle && !_geaendert.Contains(k))
                continue;
            PstKarten.Schreibe(_g, datei, k, _karten[k], _neu.Contains(k));
        }
        _geaendert.Clear();
        _neu.Clear();
    }

    /// <summary>Die erste freie Folge von <paramref name="bits"/> Bits, in Schritten von <paramref name="schritt"/> Bits; der Versatz in Bytes oder -1.</summary>
    private static long Suche(byte[] karte, int bits, int schritt, int einheit)
    {
        int insgesamt = karte.Length * 8;
        for (int lage = 0; lage + bits <= insgesamt; lage += schritt)
        {
            // Bits are read highest first within each byte; a set bit means the unit is taken.
            if ((karte[lage / 8] & (0x80 >> lage % 8)) != 0)
                continue;
            int voll = 0;
            while (voll < bits && (karte[(lage + voll) / 8] & (0x80 >> (lage + voll) % 8)) == 0)
                voll++;
            if (voll == bits)
                return (long)lage * einheit;
            // Skips the run that was too short, staying on multiples of schritt. With schritt 8
            // and bits 24, a free run of 19 from 0 gives voll 19, a jump to 16, and the loop goes
            // on at 24, since starts at 8 and 16 would also hit the set bit at 19.
            lage += voll / schritt * schritt;
        }
        return -1;
    }

    private void Markiere(long ort, int groesse, bool an)
    {
        // A range is marked in one map only, so it must lie within a single area.
        int k = (int)((ort - _g.ErsterBereich) / _g.Bereich);
        PstKarten.Markiere(_g, _karten[k], ort - _g.Anfang(k), groesse, an);
        // Any change drops the cached gap for that area.
        _groessteLuecke[k] = -1;
        _geaendert.Add(k);
    }

    private int GroessteLuecke(int k)
    {
        if (_groessteLuecke[k] >= 0)
            return _groessteLuecke[k];
        byte[] karte = _karten[k];
        int groesste = 0, folge = 0;
        for (int lage = 0; lage < karte.Length * 8; lage++)
        {
            folge = (karte[lage / 8] & (0x80 >> lage % 8)) != 0 ? 0 : folge + 1;
            groesste = Math.Max(groesste, folge);
        }
        return _groessteLuecke[k] = groesste;
    }
}
