namespace Wellavik.PDFTools.Archives;

/// <summary>Die Zustandsmaschine und alle adaptiven Wahrscheinlichkeiten eines LZMA-Stroms.</summary>
/// <remarks>
/// <para>
/// Die Zustaende zaehlen die letzten Entscheidungen bis auf zwoelf zurueck. Sie waehlen, ob das
/// naechste Element ein Zeichen oder eine Uebernahme ist und welches Modell es kodiert; eine
/// Unstimmigkeit darin laesst den <see cref="LzmaRangeDecoder"/> falsch abbiegen, ohne dass der
/// Strom sofort als fehlerhaft auffaellt.
/// </para>
/// </remarks>
internal sealed class LzmaModell
{
    /// <summary>Zahl der LZMA-Zustaende; sie ist mit dem Programmcode des Dekoders festgelegt.</summary>
    public const int Zustaende = 12;

    /// <summary>Die groesste Zahl der die Position kennzeichnenden Stellen.</summary>
    public const int PositionsBitsMax = 4;

    /// <summary>Der erste Abstandssteckplatz, dessen mittlere Stellen direkt kodiert werden.</summary>
    public const int EndePosModell = 14;

    /// <summary>Der erste Abstandssteckplatz mit zusaetzlichen Stellen.</summary>
    public const int StartPosModell = 4;

    /// <summary>Die Zahl der Abstaende, die ohne direkte Stellen kodiert werden.</summary>
    public const int VolleAbstaende = 128;

    /// <summary>Die Stellen der letzten, immer mit eigenem Modell kodierten Abstandsstellen.</summary>
    public const int AusrichtungsBits = 4;

    /// <summary>
    /// Die kleinste Treffererlaenge, die LZMA kennt.
    /// </summary>
    public const int TrefferMindestlaenge = 2;

    /// <summary>Die groesste Treffererlaenge.</summary>
    public const int TrefferHoechstlaenge = 273;

    /// <summary>Die Zahl der Laengenklassen, nach denen die Abstandsbaeume getrennt sind.</summary>
    public const int LaengeZuPosZustaende = 4;

    /// <summary>Die Zahl der Positionsstellen im Zeichenkontext.</summary>
    public int Lp { get; private set; } = 0;

    /// <summary>Die zur Zeichenstelle gehoerende Positionsmaske.</summary>
    public int ZeichenPositionsMaske { get; private set; } = (1 << 0) - 1;

    /// <summary>
    /// Uebernimmt die Eigenschaften und richtet alle abhaengigen Ausmaesse ein.
    /// </summary>
    public void SetzeEigenschaften(byte eigenschaften)
    {
        // The byte packs lc + 9·lp + 45·pb with lc < 9, lp < 5 and pb < 5, so 225 and above cannot
        // be split into valid parts.
        if (eigenschaften >= 9 * 5 * 5)
        {
            throw new InvalidDataException($"Unzulaessiges LZMA-Eigenschaftsbyte: {eigenschaften}.");
        }

        byte rest = eigenschaften;
        // Worked example: 93 gives lc = 93 % 9 = 3 and rest 10, then lp = 10 % 5 = 0 and pb = 10 /
        // 5 = 2.
        int lc = rest % 9;
        rest /= 9;
        int lp = rest % 5;
        int pb = rest / 5;
        Lc = lc;
        Lp = lp;
        Pb = pb;
        // pb is at most 4, so the mask is at most 15 and fits the 16 positions reserved per state
        // in IstTreffer and IstWiederholung0Lang.
        PositionsMaske = (1 << pb) - 1;
        ZeichenPositionsMaske = (1 << lp) - 1;

        // Each literal context holds 0x300 probabilities, and there are 2^(lc+lp) contexts; lc =
        // 3, lp = 0 gives 0x1800. A new array is all zeros, so SetzeZurueck must run after this
        // before any bit is coded.
        int zeichenzahl = 0x300 << (lc + lp);
        if (Zeichen.Length != zeichenzahl)
        {
            Zeichen = new ushort[zeichenzahl];
        }
    }

    /// <summary>
    /// Faengt den Strom von vorn an.
    /// </summary>
    public void SetzeZurueck()
    {
        // Every probability returns to 1024. Encoder and decoder must reset at the same block
        // boundaries, or they adapt apart and the stream decodes into wrong output without an
        // error.
        LzmaRangeDecoder.SetzeZurueck(IstTreffer);
        LzmaRangeDecoder.SetzeZurueck(IstWiederholung);
        LzmaRangeDecoder.SetzeZurueck(IstWiederholungG0);
        LzmaRangeDecoder.SetzeZurueck(IstWiederholungG1);
        LzmaRangeDecoder.SetzeZurueck(IstWiederholungG2);
        LzmaRangeDecoder.SetzeZurueck(IstWiederholung0Lang);
        LzmaRangeDecoder.SetzeZurueck(PosSteckplatz);
        LzmaRangeDecoder.SetzeZurueck(SpezialPos);
        LzmaRangeDecoder.SetzeZurueck(Ausrichtung);
        LzmaRangeDecoder.SetzeZurueck(Zeichen);
        Laenge.SetzeZurueck();
        WiederholLaenge.SetzeZurueck();
    }

    /// <summary>
    /// Bildet aus einer Treffererlaenge den Index des zu oeffnenden Positionsbaums.
    /// </summary>
    public static int LaengeZuPosZustand(int laenge)
    {
        // Length 2 maps to 0, 3 to 1, 4 to 2, and every length from 5 up shares class 3.
        int lz = laenge - TrefferMindestlaenge;
        return lz < LaengeZuPosZustaende ? lz : LaengeZuPosZustaende - 1;
    }

    /// <summary>
    /// Der Folgezustand nach einem Zeichen.
    /// </summary>
    public static int NachZeichen(int zustand) => zustand < 4 ? 0 : zustand - (zustand < 10 ? 3 : 6);

    /// <summary>Die Auswahl, ob ein Element Zeichen oder Treffer ist, je Zustand und Positionszustand.</summary>
    public readonly ushort[] IstTreffer = new ushort[Zustaende << PositionsBitsMax];

    /// <summary>Die Auswahl je Zustand, ob der Treffer eine Uebernahme ist.</summary>
    public readonly ushort[] IstWiederholung = new ushort[Zustaende];

    /// <summary>Die Auswahl, ob eine Uebernahme die unmittelbar letzte (0) ist.</summary>
    public readonly ushort[] IstWiederholungG0 = new ushort[Zustaende];

    /// <summary>Die Auswahl, ob eine Uebernahme die vorletzte (1) ist.</summary>
    public readonly ushort[] IstWiederholungG1 = new ushort[Zustaende];

    /// <summary>Die Auswahl, ob eine Uebernahme die vorvorletzte (2) ist.</summary>
    public readonly ushort[] IstWiederholungG2 = new ushort[Zustaende];

    /// <summary>Die Auswahl, ob die unmittelbar letzte Uebernahme nur ein Zeichen weit reicht.</summary>
    public readonly ushort[] IstWiederholung0Lang = new ushort[Zustaende << PositionsBitsMax];

    /// <summary>Die Baeume der Abstandsklassen, je Laengenklasse der Treffererlaenge.</summary>
    public readonly ushort[] PosSteckplatz = new ushort[LaengeZuPosZustaende << 6];

    /// <summary>Die restlichen Stellen der nah gelegenen Abstaende.</summary>
    public readonly ushort[] SpezialPos = new ushort[VolleAbstaende - EndePosModell + 1];

    /// <summary>Die letzten <see cref="AusrichtungsBits"/> Stellen der entfernten Abstaende.</summary>
    public readonly ushort[] Ausrichtung = new ushort[1 << AusrichtungsBits];

    /// <summary>Das Modell der Treffererlaenge.</summary>
    public readonly LzmaLaengenModell Laenge = new();

    /// <summary>Das Modell der Uebernahmelaenge.</summary>
    public readonly LzmaLaengenModell WiederholLaenge = new();

    /// <summary>Die Zeichenmodelle, je Zeichenkontext 0x300 Wahrscheinlichkeiten.</summary>
    public ushort[] Zeichen = new ushort[0x300];

    /// <summary>Die Zahl der Stellen des vorigen Zeichens im Zeichenkontext.</summary>
    public int Lc { get; private set; } = 3;

    /// <summary>Die Zahl der die Position kennzeichnenden Stellen.</summary>
    public int Pb { get; private set; } = 2;

    /// <summary>Die Maske der Positionsstellen.</summary>
    public int PositionsMaske { get; private set; } = (1 << 2) - 1;
}
