using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>
/// Die eingefärbte Tinte als eigene schwarze Kopie je Farbe, damit Kandidaten
/// mit zwei Farben getrennt gelesen werden können.
/// </summary>
/// <remarks>
/// Die Trennung legt je Farbe eine Kopie der Tinte ohne und mit Hälsen an, in
/// der die Pixel der jeweils anderen Farbe gelöscht sind. Hälse, die in einer
/// solchen Kopie gefunden werden, werden aus ihr entfernt und gesammelt.
/// </remarks>
internal sealed class FarbSicht
{
    private readonly Wellavik.PDFTools.Ocr.OcrImage _farbe;
    private readonly Wellavik.PDFTools.Ocr.OcrImage _ohneHals;
    private readonly Wellavik.PDFTools.Ocr.OcrImage _mitHals;
    private readonly int _threshold;
    private readonly Dictionary<MusicSymbolCandidate, byte> _klasse = new();
    /// <summary>
    /// For each colour, full-page copies of the ink without and with stems. Every candidate of that
    /// colour shares them, and they are changed in place.
    /// </summary>
    private readonly Dictionary<byte, (byte[] Ohne, byte[] Mit)> _ebenen = new();
    private readonly List<VerticalStroke> _haelse = new();

    /// <summary>Ebenen aus der Zeilenlösung, Pixel je Farbflächen-Klasse.</summary>
    public FarbSicht(OcrImage farbe, OcrImage ohneHals, OcrImage mitHals, int threshold)
    {
        _farbe = farbe;
        _ohneHals = ohneHals;
        _mitHals = mitHals;
        _threshold = threshold;
    }

    /// <summary>
    /// Farbe des Kandidaten: die beim Trennen zugeordnete Klasse, sonst die
    /// vorherrschende Farbe seiner Tinte.
    /// </summary>
    public byte KlasseVon(MusicSymbolCandidate c) =>
        _klasse.TryGetValue(c, out var k) ? k : Farbklassen.Vorherrschend(_ohneHals, _farbe, c.Box, _threshold, out _);

    /// <summary>Die schwarze Kopie des Kandidaten, ohne seine Halsstücke.</summary>
    public OcrImage OhneHals(MusicSymbolCandidate c) =>
        _klasse.TryGetValue(c, out var k) && _ebenen.TryGetValue(k, out var e)
            ? new OcrImage(_ohneHals.Width, _ohneHals.Height, e.Ohne)
            : _ohneHals;

    /// <summary>Die schwarze Kopie des Kandidaten mit seinen Halsstücken.</summary>
    public OcrImage MitHals(MusicSymbolCandidate c) =>
        _klasse.TryGetValue(c, out var k) && _ebenen.TryGetValue(k, out var e)
            ? new OcrImage(_mitHals.Width, _mitHals.Height, e.Mit)
            : _mitHals;

    /// <summary>Halsstücke der getrennten Farbflächen.</summary>
    public IReadOnlyList<VerticalStroke> Haelse => _haelse;

    /// <summary>
    /// Kandidaten mit nur einer Farbe unverändert übernehmen, zweifarbige nach
    /// Farbflächen getrennt lesen und alle in x-Folge zurückgeben.
    /// </summary>
    public List<MusicSymbolCandidate> Trenne(IReadOnlyList<MusicSymbolCandidate> kandidaten, DetectedStaff staff)
    {
        var schwarz = new List<MusicSymbolCandidate>();
        var getrennt = new List<(OcrBox Box, byte[] Zuordnung, byte Erste, byte Zweite)>();
        foreach (var c in kandidaten)
        {
            var erste = Farbklassen.Vorherrschend(_ohneHals, _farbe, c.Box, _threshold, out var zweite);
            if (zweite == 0)
            {
                schwarz.Add(c);
                continue;
            }
            getrennt.Add((c.Box, Zuordnen(c.Box, erste, zweite), erste, zweite));
        }
        // With no two-colour candidate the input order is kept, and no copies are made.
        if (getrennt.Count == 0)
            return schwarz;

        var space = staff.StaffSpace;
        // Every box is assigned before any stems are searched. Each colour copy therefore already
        // lacks the other colour's pixels inside those boxes.
        foreach (var k in getrennt.SelectMany(g => new[] { g.Erste, g.Zweite }).Distinct())
        {
            var (ohne, mit) = Ebene(k);
            var nurK = new OcrImage(_ohneHals.Width, _ohneHals.Height, ohne);
            var untere = StaffContentReader.FindStrokes(nurK, staff, _threshold);
            // A stem is kept if it overlaps in x any two-colour box, not only the boxes of this
            // colour.
            var hals = untere.Where(s => getrennt.Any(g => s.Right >= g.Box.X && s.Left <= g.Box.X + g.Box.Width - 1))
                .ToList();
            // The result is copied into the stored array rather than replacing it. This way Ebene
            // and the later Sammle see the plane without stems.
            if (hals.Count > 0)
            {
                // Die Hälse werden aus der Kopie der Farbe entfernt.
                Array.Copy(StaffContentReader.RemoveStrokes(nurK, hals, _threshold).Ink, ohne, ohne.Length);
                // Die gesammelten Hälse reichen oben und unten um einen halben
                // Zeilenabstand weiter.
                var verlaengerung = (int)Math.Round(space * 0.5);
                // With space 10 each stem grows by 5 px at both ends.
                _haelse.AddRange(hals.Select(s => s with
                {
                    Top = s.Top - verlaengerung, Bottom = s.Bottom + verlaengerung,
                }));
            }
        }

        foreach (var (box, zuordnung, erste, zweite) in getrennt)
        {
            var satz = new List<MusicSymbolCandidate>();
            foreach (var k in new byte[] { erste, zweite })
                satz.AddRange(Sammle(box, zuordnung, k, staff));
            schwarz.AddRange(satz);
        }
        // List.Sort is not stable, so candidates with equal X may come out in either order.
        schwarz.Sort((a, b) => a.Box.X.CompareTo(b.Box.X));
        return schwarz;
    }

    /// <summary>Jeden Pixel der Tinte der zuerst von einer Farbe erreichten Farbe zuordnen.</summary>
    private byte[] Zuordnen(OcrBox box, byte erste, byte zweite)
    {
        var b = box.Width;
        var h = box.Height;
        var z = new byte[b * h];
        // A breadth-first fill starts from every pixel already in one of the two colours. Each
        // other ink pixel, a third colour included, takes the colour that reaches it in the fewest
        // 4-neighbour steps. Ink with no seed connected inside the box stays 0.
        var faelle = new Queue<(int X, int Y)>();
        for (var y = 0; y < h; y++)
            for (var x = 0; x < b; x++)
                if (_ohneHals.At(box.X + x, box.Y + y) >= _threshold)
                {
                    var k = _farbe.At(box.X + x, box.Y + y);
                    if (k == erste || k == zweite)
                    {
                        z[y * b + x] = k;
                        faelle.Enqueue((x, y));
                    }
                }
        while (faelle.Count > 0)
        {
            var (x, y) = faelle.Dequeue();
            var k = z[y * b + x];
            foreach (var (nx, ny) in new[] { (x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1) })
            {
                if (nx < 0 || ny < 0 || nx >= b || ny >= h || z[ny * b + nx] != 0
                    || _ohneHals.At(box.X + nx, box.Y + ny) < _threshold)
                    continue;
                z[ny * b + nx] = k;
                faelle.Enqueue((nx, ny));
            }
        }
        // Only pixels assigned to the other colour are erased, so unassigned pixels stay in both
        // copies. The erasing changes the shared page copies, so later candidates of that colour
        // read the reduced plane.
        foreach (var k in new[] { erste, zweite })
        {
            var (ohne, mit) = Ebene(k);
            for (var y = 0; y < h; y++)
                for (var x = 0; x < b; x++)
                {
                    var andere = z[y * b + x];
                    if (andere != 0 && andere != k)
                    {
                        var fl = (box.Y + y) * _ohneHals.Width + box.X + x;
                        ohne[fl] = 0;
                        mit[fl] = 0;
                    }
                }
        }
        return z;
    }

    /// <summary>Die Tinte der Farbfläche einer Farbe in Kandidaten zerlegen.</summary>
    /// <remarks>
    /// Auf den Notenlinien bleiben fremd gefärbte Pixel nur, wenn die Farbe sie
    /// oben und unten einschließt.
    /// </remarks>
    private List<MusicSymbolCandidate> Sammle(OcrBox box, byte[] klasse, byte k, DetectedStaff staff)
    {
        var b = box.Width;
        var h = box.Height;
        var (ohne, _) = Ebene(k);
        var maske = new byte[b * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < b; x++)
            {
                var fl = (box.Y + y) * _ohneHals.Width + box.X + x;
                // A pixel joins the mask only if it is assigned to k and is still ink in k's copy
                // after stem removal.
                if (klasse[y * b + x] == k && ohne[fl] >= _threshold)
                    maske[y * b + x] = 255;
            }

        // Auf einer Notenlinie zählt ein nicht in dieser Farbe gefärbtes Pixel nur
        // dann zur Fläche, wenn die Farbe innerhalb von 0,3 Zeilenabständen
        // darüber und darunter vorkommt; sonst wird es entfernt.
        var naehe = (int)Math.Ceiling(staff.StaffSpace * 0.3);
        // With a line thickness of 2, a row counts as on a line within 2 px of it. With space 10,
        // the colour is looked for up to 3 px above and below.
        var br = staff.LineThickness / 2.0 + 1;
        for (var y = 0; y < h; y++)
        {
            var gy = box.Y + y;
            if (!staff.LineY.Any(l => Math.Abs(gy - l) <= br))
                continue;
            for (var x = 0; x < b; x++)
                if (maske[y * b + x] != 0 && _farbe.At(box.X + x, gy) != k)
                {
                    var oben = false;
                    var unten = false;
                    for (var d = 1; d <= naehe && !(oben && unten); d++)
                    {
                        oben |= _farbe.At(box.X + x, gy - d) == k;
                        unten |= _farbe.At(box.X + x, gy + d) == k;
                    }
                    if (!(oben && unten))
                    {
                        maske[y * b + x] = 0;
                        // The pixel is also erased from k's copy, so the ink ratio below and
                        // OhneHals leave it out.
                        ohne[(box.Y + y) * _ohneHals.Width + box.X + x] = 0;
                    }
                }
        }

        var satz = new List<MusicSymbolCandidate>();
        var idMin = staff.StaffSpace * 0.2;
        var tinte = new OcrImage(_ohneHals.Width, _ohneHals.Height, ohne);
        foreach (var g in OcrConnectedComponents.Find(new OcrImage(b, h, maske), 128, 64000000L))
        {
            // Components under 0.2 spaces in both directions are dropped. With space 10 that is
            // anything under 2 px wide and under 2 px high.
            if (g.Width < idMin && g.Height < idMin)
                continue;
            // Component boxes are relative to the mask, so they are shifted by the box origin.
            var fb = new OcrBox(box.X + g.X, box.Y + g.Y, g.Width, g.Height);
            var c = new MusicSymbolCandidate(fb, fb.Width / staff.StaffSpace, fb.Height / staff.StaffSpace,
                MusicSymbolFinder.InkRatio(tinte, fb, _threshold));
            // Recording the colour makes KlasseVon, OhneHals and MitHals use this colour's copy
            // for the new candidate.
            _klasse[c] = k;
            satz.Add(c);
        }
        return satz;
    }

    private (byte[] Ohne, byte[] Mit) Ebene(byte k)
    {
        // The copies are cloned once per colour, on first use.
        if (!_ebenen.TryGetValue(k, out var e))
        {
            e = ((byte[])_ohneHals.Ink.Clone(), (byte[])_mitHals.Ink.Clone());
            _ebenen[k] = e;
        }
        return e;
    }
}
