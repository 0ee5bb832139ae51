/*
 * Replays a page scene's command list into a flat, ordered display list, collecting a count of
 * each warning raised along the way. Spiele creates a player and routes every command through
 * Ausfuehren. Ausfuehren matches on the command name and the exact argument shape, then either
 * updates the immutable graphics state, grows the pending path, or appends a numbered element to
 * the current target list. Save and restore, clip nesting, group lists and a marker index are
 * tracked while commands run. Abschliessen then closes everything still open and joins the
 * top-level elements with the collected groups. Pattern cells and soft masks are played by child
 * players whose sequence numbers and warnings are fed back into the parent.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>
/// Spielt eine <see cref="Seitenszene"/> ab und erzeugt daraus eine <see cref="Anzeigeliste"/>.
/// </summary>
public sealed class SzenenAbspieler
{
    /// <summary>
    /// Font library used to resolve catalog font names in TextZeichnen; child players for pattern
    /// cells and masks get the same instance.
    /// </summary>
    private readonly FontLibrary schriften;

    /// <summary>
    /// Warning text mapped to how often it was raised; ordinal sorting gives a stable order in the
    /// resulting list.
    /// </summary>
    private readonly SortedDictionary<string, int> meldungen = new(StringComparer.Ordinal);

    /// <summary>
    /// Top-level elements outside any group; the marker index and the final assembly in
    /// Abschliessen refer to this list only.
    /// </summary>
    private readonly List<AnzeigeElement> elemente = [];

    /// <summary>
    /// List that Hinzufuegen currently appends to: elemente, or the fresh list of the innermost
    /// open group.
    /// </summary>
    private List<AnzeigeElement> ziel;

    /// <summary>
    /// Saved graphics states; each save pushes the whole state, and each restore pops it after
    /// closing clips opened since then.
    /// </summary>
    private readonly Stack<Grafikzustand> zustaende = new();

    /// <summary>
    /// One entry per open group: the target to return to when it closes, whether it goes at the
    /// marker, and its level.
    /// </summary>
    private readonly Stack<(List<AnzeigeElement> Liste, bool AnMarke, long Ebene)> gruppen = new();

    /// <summary>
    /// Closed groups that Abschliessen inserts at the marker, ordered by level and then by closing
    /// order.
    /// </summary>
    private readonly List<(long Ebene, int Folge, List<AnzeigeElement> Elemente)> markenGruppen = [];

    /// <summary>
    /// Closed groups that Abschliessen appends after all top-level elements, ordered the same way
    /// as markenGruppen.
    /// </summary>
    private readonly List<(long Ebene, int Folge, List<AnzeigeElement> Elemente)> endGruppen = [];

    /// <summary>
    /// Path under construction; a paint or a path clip snapshots it and then clears it.
    /// </summary>
    private readonly List<PfadSchritt> pfad = [];

    private Grafikzustand zustand = Grafikzustand.Anfang;

    /// <summary>
    /// Index into elemente where marked groups are inserted; -1 means unset and is treated as 0,
    /// and a later marker overwrites an earlier one.
    /// </summary>
    private int marke = -1;

    /// <summary>
    /// Counts groups in closing order, not opening order, so an inner group gets a lower number
    /// than the group around it.
    /// </summary>
    private int gruppenZaehler;

    /// <summary>
    /// Next element sequence number; it is shared with child players so numbers keep rising across
    /// nested cells.
    /// </summary>
    private int folge;

    /// <summary>
    /// Spielt <paramref name="szene"/> ab.
    /// </summary>
    /// <param name="szene">Abzuspielende Szene.</param>
    /// <returns>Fertige, unveränderliche Anzeigeliste.</returns>
    /// <exception cref="ArgumentNullException">Wenn <c>szene</c> null ist.</exception>
    public static Anzeigeliste Spiele(Seitenszene szene)
    {
        // Rejects a null scene before any player state is built.
        ArgumentNullException.ThrowIfNull(szene);

        SzenenAbspieler spieler = new(szene.Schriften);

        foreach (SzenenBefehl befehl in szene.Befehle)
        {
            // Commands run strictly in list order because each one reads and updates the state
            // left by the ones before it.
            spieler.Ausfuehren(befehl);
        }

        // Abschliessen must run before meldungen is read, because closing open groups and states
        // can still add warnings.
        return new(szene.Groesse.WidthPoints, szene.Groesse.HeightPoints, spieler.Abschliessen(), spieler.meldungen);
    }

    private SzenenAbspieler(FontLibrary schriften)
    {
        this.schriften = schriften;
        // Drawing starts at top level; group commands later swap this target and restore it.
        ziel = elemente;
    }

    /// <summary>
    /// Shortcut to the style of the current state; every new element captures it at the moment it
    /// is added.
    /// </summary>
    private AnzeigeStil Stil => zustand.Stil;

    private void Ausfuehren(SzenenBefehl szenenBefehl)
    {
        string? befehl = szenenBefehl.Befehl;
        IReadOnlyList<object>? argumente = szenenBefehl.Argumente;
        switch (befehl)
        {
            // These command names are accepted and ignored: they add no element and raise no
            // warning.
            case string when befehl == LayoutStringTable.ar() || befehl == LayoutStringTable.aU() || befehl == LayoutStringTable.aw() || befehl == LayoutStringTable.ax()
                || befehl == LayoutStringTable.aY() || befehl == LayoutStringTable.BA() || befehl == LayoutStringTable.BD() || befehl == LayoutStringTable.BJ()
                || befehl == LayoutStringTable.Bj() || befehl == LayoutStringTable.BN() || befehl == LayoutStringTable.Bn() || befehl == LayoutStringTable.Bq()
                || befehl == LayoutStringTable.BR():
                break;

            // Moves the baseline by the style's Rise before drawing. For example, y 100 with Rise
            // 3 draws at y 103.
            case string when befehl == LayoutStringTable.aP() && argumente is [string inhalt, double x, double y, TextStyle stil]:
                {
                    TextZeichnen(inhalt, x, y + stil.Rise, stil);
                    break;
                }
            case string when befehl == LayoutStringTable.aS() && argumente is [string inhalt, double x, double y, StandardFont standardschrift, double groesse, var farbe]:
                {
                    // Builds a left-aligned style around a standard font; a colour argument that
                    // is not a list of doubles becomes null.
                    TextZeichnen(inhalt, x, y, new TextStyle(standardschrift, groesse, farbe as IReadOnlyList<double>, TextAlignment.Left, 0, 0, null, null));
                    break;
                }
            case string when befehl == LayoutStringTable.aS() && argumente is [string inhalt, double x, double y, PhysicalFont schrift, double groesse, var farbe]:
                {
                    TextZeichnen(inhalt, x, y, new TextStyle(default, groesse, farbe as IReadOnlyList<double>, TextAlignment.Left, 0, 0, schrift, null));
                    break;
                }
            case string when befehl == LayoutStringTable.aS() && argumente is [string inhalt, double x, double y, string schriftname, double groesse, var farbe]:
                {
                    TextZeichnen(inhalt, x, y, new TextStyle(default, groesse, farbe as IReadOnlyList<double>, TextAlignment.Left, 0, 0, null, schriftname));
                    break;
                }
            case string when befehl == LayoutStringTable.aS() && argumente is [string inhalt, double x, double y, ResolvedFont katalogschrift, double groesse, var farbe]:
                {
                    // A resolved catalog font splits the text into runs first, so mixed fonts are
                    // laid out one after another.
                    LaeufeZeichnen(x, y, new TextStyle(default, groesse, farbe as IReadOnlyList<double>, TextAlignment.Left, 0, 0, null, null), katalogschrift.Resolve(inhalt).Runs);
                    break;
                }
            case string when befehl == LayoutStringTable.au() && argumente is [ReadOnlyMemory<byte> bilddaten, ImagePlacement platzierung]:
                {
                    Hinzufuegen(i => new AnzeigeBild(i, Stil, bilddaten, platzierung));
                    break;
                }
            case string when befehl == LayoutStringTable.au() && argumente is [ReadOnlyMemory<byte> bilddaten, double x, double y, double breite, double hoehe]:
                {
                    // This shape of the command stretches the image to fill the frame; the longer
                    // shape below sets fit and anchor explicitly.
                    Hinzufuegen(i => new AnzeigeBild(i, Stil, bilddaten, ImagePlacement.Frame(x, y, breite, hoehe).WithFit(ImageFit.Stretch)));
                    break;
                }
            case string when befehl == LayoutStringTable.aX() && argumente is [ReadOnlyMemory<byte> bilddaten, double left, double bottom, double breite, double hoehe, ImageFit fit, ImageAnchor anker]:
                {
                    Hinzufuegen(i => new AnzeigeBild(i, Stil, bilddaten, ImagePlacement.Frame(left, bottom, breite, hoehe).WithFit(fit).WithAnchor(anker)));
                    break;
                }
            case string when befehl == LayoutStringTable.ay() && argumente is [ReadOnlyMemory<byte> svgDaten, double left, double bottom, double breite, double hoehe, ..]:
                {
                    Hinzufuegen(i => new AnzeigeSvg(i, Stil, svgDaten, left, bottom, breite, hoehe, false));
                    break;
                }
            case string when befehl == LayoutStringTable.Ba() && argumente is [ReadOnlyMemory<byte> svgDaten, double left, double bottom, double breite, double hoehe, ..]:
                {
                    Hinzufuegen(i => new AnzeigeSvg(i, Stil, svgDaten, left, bottom, breite, hoehe, true));
                    break;
                }
            case string when befehl == LayoutStringTable.Bd() && argumente is []:
                // Pushes the full current state, open-clip count included, so a later restore gets
                // it back unchanged.
                zustaende.Push(zustand);

                // The new state starts with no open clips, so the matching restore closes only the
                // clips made after this save.
                zustand = zustand with { OffeneGruppen = 0 };

                break;

            case string when befehl == LayoutStringTable.aZ() && argumente is []:
                // With nothing saved, restore falls back to the initial state after closing its
                // open clips.
                Wiederherstellen();

                break;

            case string when befehl == LayoutStringTable.BE() && argumente is [IReadOnlyList<double> komponenten]:
                {
                    // A plain fill colour replaces any fill gradient or fill pattern, because the
                    // latter would otherwise take over the fill.
                    zustand = zustand with { Stil = Stil with { Fuellung = AnzeigeFarbe.Aus(komponenten), FuellVerlauf = null, FuellMuster = null } };

                    break;
                }
            case string when befehl == LayoutStringTable.BE() && argumente is [Farbraum farbraum, double[] komponenten]:
                {
                    zustand = zustand with { Stil = Stil with { Fuellung = FarbeAufloesen(farbraum, komponenten), FuellVerlauf = null, FuellMuster = null } };

                    break;
                }
            case string when befehl == LayoutStringTable.BB() && argumente is [Verlauf verlauf]:
                {
                    // If the gradient cannot be resolved, a warning has already been raised and
                    // the fill state stays as it was.
                    AnzeigeVerlauf? anzeigeVerlauf = VerlaufAufloesen(verlauf);
                    if (anzeigeVerlauf is null)
                    {
                        return;
                    }

                    zustand = zustand with { Stil = Stil with { FuellVerlauf = anzeigeVerlauf, FuellMuster = null } };

                    break;
                }
            case string when befehl == LayoutStringTable.Bb() && argumente is [TilingPattern tilingMuster]:
                {
                    PatternCell? patternCell = tilingMuster.Cell;
                    if (patternCell is not null)
                    {
                        // The cell is played in its own space with the identity matrix and clipped
                        // to its width and height, whatever the current transform is.
                        List<AnzeigeElement> list = ZelleAbspielen(AnzeigeMatrix.Einheit, tilingMuster.Width, tilingMuster.Height, patternCell);

                        zustand = zustand with { Stil = Stil with { FuellMuster = new AnzeigeMuster(tilingMuster.Width, tilingMuster.Height, tilingMuster.XStep, tilingMuster.YStep, list), FuellVerlauf = null } };

                        break;
                    }

                    // A tiling pattern without a cell leaves the fill unchanged and only raises a
                    // warning.
                    Melden(LayoutStringTable.Bs());

                    break;
                }
            case string when befehl == LayoutStringTable.ap() && argumente is [SoftMask weicheMaske]:
                {
                    // Unlike pattern cells, the mask content is played with the current transform,
                    // so it lines up with what it masks.
                    List<AnzeigeElement> list = ZelleAbspielen(Stil.Matrix, weicheMaske.Width, weicheMaske.Height, weicheMaske.Cell);

                    zustand = zustand with { Stil = Stil with { Maske = new AnzeigeMaske(weicheMaske.Type == SoftMaskType.Luminosity, list) } };

                    break;
                }
            case string when befehl == LayoutStringTable.Bh() && argumente is []:
                {
                    zustand = zustand with { Stil = Stil with { Maske = null } };

                    break;
                }
            case string when befehl == LayoutStringTable.BK() && argumente is [Verlauf verlauf]:
                {
                    AnzeigeVerlauf? flaeche = VerlaufAufloesen(verlauf);
                    if (flaeche is null)
                    {
                        return;
                    }

                    Hinzufuegen(i => new AnzeigeVerlaufsFlaeche(i, Stil, flaeche));

                    break;
                }
            case string when befehl == LayoutStringTable.BC() && argumente is [IReadOnlyList<double> komponenten]:
                {
                    zustand = zustand with { Stil = Stil with { Kontur = AnzeigeFarbe.Aus(komponenten) } };

                    break;
                }
            case string when befehl == LayoutStringTable.BC() && argumente is [Farbraum farbraum, double[] komponenten]:
                {
                    zustand = zustand with { Stil = Stil with { Kontur = FarbeAufloesen(farbraum, komponenten) } };

                    break;
                }
            case string when befehl == LayoutStringTable.Be() && argumente is [double staerke]:
                {
                    zustand = zustand with { Stil = Stil with { Linienbreite = staerke } };

                    break;
                }
            case string when befehl == LayoutStringTable.Bc() && argumente is [IReadOnlyList<double> strichmuster, double phasenverschiebung]:
                {
                    // An empty dash array turns dashing off (null); otherwise the values are
                    // copied so later changes to the caller's list have no effect.
                    IReadOnlyList<double>? strichelung = strichmuster.Count == 0 ? null : [.. strichmuster];

                    zustand = zustand with { Stil = Stil with { Strichelung = strichelung, StrichPhase = phasenverschiebung } };

                    break;
                }
            case string when befehl == LayoutStringTable.Bl() && argumente is [LineCap linienende]:
                {
                    zustand = zustand with { Stil = Stil with { Linienende = linienende } };

                    break;
                }
            case string when befehl == LayoutStringTable.aQ() && argumente is [LineJoin linienecke]:
                {
                    zustand = zustand with { Stil = Stil with { Linienstoss = linienecke } };

                    break;
                }
            case string when befehl == LayoutStringTable.BM() && argumente is [double deckkraft]:
                {
                    // A non-finite opacity counts as fully opaque, and the result is clamped to
                    // [0, 1]: NaN gives 1, 1.5 gives 1, -0.2 gives 0.
                    zustand = zustand with { Stil = Stil with { Deckkraft = Math.Clamp(double.IsFinite(deckkraft) ? deckkraft : 1, 0, 1) } };

                    break;
                }
            case string when befehl == LayoutStringTable.BF() && argumente is [var mischmodus]:
                {
                    // An argument that is not a string, or a name that is not on the known list,
                    // ends up as null.
                    zustand = zustand with { Stil = Stil with { Mischmodus = MischmodusPruefen(mischmodus as string) } };

                    break;
                }
            case string when befehl == LayoutStringTable.Bf() && argumente is [double a, double b, double c, double d, double e, double f]:
                {
                    Transformieren(new AnzeigeMatrix(a, b, c, d, e, f));

                    break;
                }
            case string when befehl == LayoutStringTable.aV() && argumente is [double x, double y]:
                {
                    // A translation is the matrix (1, 0, 0, 1, x, y), combined with the current
                    // transform like any other matrix.
                    Transformieren(new AnzeigeMatrix(1, 0, 0, 1, x, y));

                    break;
                }
            case string when befehl == LayoutStringTable.BO() && argumente is [double faktorX, double faktorY]:
                {
                    Transformieren(new AnzeigeMatrix(faktorX, 0, 0, faktorY, 0, 0));

                    break;
                }
            case string when befehl == LayoutStringTable.Bo() && argumente is [double winkel]:
                {
                    Transformieren(AnzeigeMatrix.Drehung(winkel, 0, 0));

                    break;
                }
            case string when befehl == LayoutStringTable.BG() && argumente is [double winkel, double x, double y]:
                {
                    Transformieren(AnzeigeMatrix.Drehung(winkel, x, y));

                    break;
                }
            case string when befehl == LayoutStringTable.Bg() && argumente is [bool waagrecht, bool senkrecht, double achseX, double achseY]:
                {
                    // With the usual a, b, c, d, e, f layout, a horizontal flip maps x to 2·achseX
                    // − x, so with achseX 10 the point x 3 lands on 17; the vertical flip works
                    // the same way.
                    Transformieren(new AnzeigeMatrix(waagrecht ? -1 : 1, 0, 0, senkrecht ? -1 : 1, waagrecht ? 2 * achseX : 0, senkrecht ? 2 * achseY : 0));

                    break;
                }
            case string when befehl == LayoutStringTable.BP() && argumente is [double x, double y]:
                {
                    // Path steps only collect here; nothing is drawn until a paint or clip command
                    // consumes the path.
                    pfad.Add(new PfadSchritt(PfadSchrittArt.MoveTo, 0, 0, 0, 0, x, y));

                    break;
                }
            case string when befehl == LayoutStringTable.Bp() && argumente is [double x, double y]:
                {
                    pfad.Add(new PfadSchritt(PfadSchrittArt.LineTo, 0, 0, 0, 0, x, y));

                    break;
                }
            case string when befehl == LayoutStringTable.az() && argumente is [double x1, double y1, double x2, double y2, double x3, double y3]:
                {
                    pfad.Add(new PfadSchritt(PfadSchrittArt.CurveTo, x1, y1, x2, y2, x3, y3));

                    break;
                }
            case string when befehl == LayoutStringTable.av() && argumente is []:
                pfad.Add(new PfadSchritt(PfadSchrittArt.ClosePath, 0, 0, 0, 0, 0, 0));

                break;

            case string when befehl == LayoutStringTable.aT() && argumente is []:
                // The three flags are fill, stroke and even-odd; only the fill-only and
                // fill-and-stroke variants ever pass even-odd.
                PfadZeichnen(true, false, false);

                break;

            case string when befehl == LayoutStringTable.Bk() && argumente is []:
                PfadZeichnen(true, false, true);

                break;

            case string when befehl == LayoutStringTable.Bm() && argumente is []:
                PfadZeichnen(false, true, false);

                break;

            case string when befehl == LayoutStringTable.BQ() && argumente is []:
                PfadZeichnen(true, true, false);

                break;

            case string when befehl == LayoutStringTable.Br() && argumente is []:
                PfadZeichnen(true, true, true);

                break;

            case string when befehl == LayoutStringTable.at() && argumente is []:
                // Clips to the pending path with the nonzero rule; the even-odd variant follows
                // below.
                Beschneiden(AnzeigeFormArt.Pfad, [], false);

                break;

            case string when befehl == LayoutStringTable.BL() && argumente is []:
                Beschneiden(AnzeigeFormArt.Pfad, [], true);

                break;

            case string when befehl == LayoutStringTable.BI() && argumente is [double x, double y, double breite, double hoehe]:
                {
                    // A rectangle clip uses its size values and leaves the pending path untouched.
                    Beschneiden(AnzeigeFormArt.Rechteck, [x, y, breite, hoehe], false);

                    break;
                }
            case string when befehl == LayoutStringTable.Bi() && argumente is [double x, double y, double breite, double hoehe, bool fuellen, bool konturieren]:
                {
                    FormZeichnen(AnzeigeFormArt.Rechteck, [x, y, breite, hoehe], fuellen, konturieren, Stil);

                    break;
                }
            case string when befehl == LayoutStringTable.aq() && argumente is [double x, double y, double breite, double hoehe, bool fuellen, bool konturieren]:
                {
                    FormZeichnen(AnzeigeFormArt.Ellipse, [x, y, breite, hoehe], fuellen, konturieren, Stil);

                    break;
                }
            case string when befehl == LayoutStringTable.@as() && argumente is [double x, double y, double breite, double hoehe]:
                {
                    FormZeichnen(AnzeigeFormArt.Linie, [x, y, breite, hoehe], false, true, Stil);

                    break;
                }
            case string when befehl == LayoutStringTable.BH() && argumente is [double x, double y, double breite, double hoehe, IReadOnlyList<double> farbe]:
                {
                    // The colour applies only to this rectangle: it goes into a copy of the style,
                    // and the current fill is kept.
                    FormZeichnen(AnzeigeFormArt.Rechteck, [x, y, breite, hoehe], true, false, Stil with { Fuellung = AnzeigeFarbe.Aus(farbe) });

                    break;
                }
            case string when befehl == LayoutStringTable.BS() && argumente is []:
                // Records the current count of top-level elements, even if a group is open at the
                // time.
                marke = elemente.Count;

                break;

            case string when befehl == LayoutStringTable.aR() && argumente is [bool anMarke, long ebene]:
                {
                    // Saves the current target and opens an empty list, so everything drawn until
                    // the group closes goes into that list.
                    gruppen.Push((ziel, anMarke, ebene));
                    ziel = [];

                    // Runs a save, so the state changes made inside the group are undone when it
                    // closes.
                    Ausfuehren(new SzenenBefehl(LayoutStringTable.Bd(), []));

                    break;
                }

            // This case only matches while a group is open; without one, the command reaches the
            // default branch and is reported as unknown.
            case string when befehl == LayoutStringTable.aW() && argumente is [] && gruppen.Count > 0:
                {
                    // The restore runs first, so the group-end elements for clips made inside the
                    // group still land in the group's own list.
                    Ausfuehren(new SzenenBefehl(LayoutStringTable.aZ(), []));

                    (List<AnzeigeElement> liste, bool anMarke, long ebene) = gruppen.Pop();

                    (anMarke ? markenGruppen : endGruppen).Add((ebene, gruppenZaehler++, ziel));

                    // Drawing goes back to the list that was active before the group opened.
                    ziel = liste;

                    break;
                }

            default:
                // Any unknown command name, or a known name with an argument shape that matches no
                // case, ends up here and is counted by name.
                Melden(LayoutStringTable.BT() + szenenBefehl.Befehl + LayoutStringTable.Bt());

                break;
        }
    }

    private List<AnzeigeElement> Abschliessen()
    {
        // Open groups are closed innermost first, each through the normal group-close command, so
        // each one is stored in its group collection.
        while (gruppen.Count > 0)
        {
            Ausfuehren(new SzenenBefehl(LayoutStringTable.aW(), []));
        }

        while (zustaende.Count > 0)
        {
            // Each restore emits group ends for the clips of the state being left.
            Wiederherstellen();
        }

        // Closes the clips still open in the base state, so every clip element has a matching
        // group end.
        GruppenSchliessen(zustand.OffeneGruppen);

        // For example, with 5 top-level elements and marker 2, the order is the first 2 elements,
        // then the marked groups, then the remaining 3, then the end groups.
        int num = marke < 0 ? 0 : marke;

        List<AnzeigeElement> list = [];

        list.AddRange(elemente.Take(num));

        list.AddRange(NachEbene(markenGruppen));

        list.AddRange(elemente.Skip(num));

        list.AddRange(NachEbene(endGruppen));

        return list;
    }

    internal static IEnumerable<AnzeigeElement> NachEbene(List<(long Ebene, int Folge, List<AnzeigeElement> Elemente)> ebene)
    {
        // Sorts by level and then by closing order. Groups (level 2, order 0), (1, 1) and (1, 2)
        // come out as order 1, 2 and then 0, and each group's elements stay in their own order.
        return ebene
            .OrderBy(e => e.Ebene)
            .ThenBy(e => e.Folge)
            .SelectMany(e => e.Elemente);
    }

    private void Hinzufuegen(Func<int, AnzeigeElement> fabrik)
    {
        // Each element gets the next sequence number when it is created, in the order the commands
        // happen.
        ziel.Add(fabrik(folge++));
    }

    private void Wiederherstellen()
    {
        // Group ends must be emitted before the state is swapped, so they are added under the
        // style of the state that opened the clips.
        GruppenSchliessen(zustand.OffeneGruppen);

        zustand = zustaende.Count > 0 ? zustaende.Pop() : Grafikzustand.Anfang;
    }

    private void GruppenSchliessen(int anzahl)
    {
        for (int i = 0; i < anzahl; i++)
        {
            Hinzufuegen(GruppenEnde);
        }
    }

    private void Transformieren(AnzeigeMatrix ctm)
    {
        // The new matrix is combined with the current one through Dann, with the new matrix as the
        // receiver.
        zustand = zustand with { Stil = Stil with { Matrix = ctm.Dann(Stil.Matrix) } };
    }

    private void PfadZeichnen(bool fuellung, bool kontur, bool geradeUngerade)
    {
        // An empty path draws nothing, but it is still cleared below.
        if (pfad.Count > 0)
        {
            // Snapshot, because pfad is reused and cleared right after.
            PfadSchritt[] schritte = [.. pfad];

            // The even-odd rule only matters when filling, so it is masked by the fill flag.
            Hinzufuegen(i => new AnzeigeForm(i, Stil, AnzeigeFormArt.Pfad, Array.Empty<double>(), schritte, fuellung, kontur, geradeUngerade & fuellung));
        }

        pfad.Clear();
    }

    private void FormZeichnen(AnzeigeFormArt art, double[] abmessungen, bool fuellung, bool kontur, AnzeigeStil stil)
    {
        // The style is passed in rather than read from the state, so a caller can draw with a
        // one-off changed copy.
        Hinzufuegen(i => new AnzeigeForm(i, stil, art, abmessungen, Array.Empty<PfadSchritt>(), fuellung, kontur, false));
    }

    private void Beschneiden(AnzeigeFormArt art, double[] abmessungen, bool geradeUngerade)
    {
        // Only path clips consume the pending path; shape clips get no steps and keep the path.
        PfadSchritt[] schritte = art == AnzeigeFormArt.Pfad ? [.. pfad] : [];

        if (art == AnzeigeFormArt.Pfad)
        {
            pfad.Clear();
        }

        Hinzufuegen(i => new AnzeigeBeschneidung(i, Stil, art, abmessungen, schritte, geradeUngerade));

        // Each clip opens one group; Wiederherstellen or Abschliessen later emits the matching
        // group end.
        zustand = zustand with { OffeneGruppen = zustand.OffeneGruppen + 1 };
    }

    private void TextZeichnen(string inhalt, double x, double y, TextStyle stil)
    {
        // Empty text adds nothing, including no font lookup and no warning.
        if (inhalt.Length == 0)
        {
            return;
        }

        if (stil.FontName is { } schriftname)
        {
            ResolvedFont resolvedFont;

            try
            {
                // A font name takes priority over the embedded and standard fonts set on the
                // style.
                resolvedFont = StyleFontResolver.ResolveCatalogFont(schriftname, schriften);
            }
            catch (Exception e) when (e is InvalidOperationException or KeyNotFoundException or ArgumentException)
            {
                Melden(LayoutStringTable.BU());

                // If the lookup fails, a warning is raised and the text is drawn with the standard
                // font; the width is measured with the name cleared so the same fallback font is
                // used for measuring.
                TextLaufZeichnen(inhalt, x, y, stil, null, stil.Font, TextSatz.Breite(stil with
                {
                    FontName = null
                }, inhalt, null));

                return;
            }

            LaeufeZeichnen(x, y, stil, resolvedFont.Resolve(inhalt).Runs);

            return;
        }

        if (stil.EmbeddedFont is { } schrift)
        {
            // An embedded font is drawn as a single run without splitting the text.
            LaeufeZeichnen(x, y, stil, [new FontRun(schrift, inhalt)]);

            return;
        }

        TextLaufZeichnen(inhalt, x, y, stil, null, stil.Font, TextSatz.Breite(stil, inhalt, null));
    }

    private void LaeufeZeichnen(double x, double y, TextStyle stil, IReadOnlyList<FontRun> serie)
    {
        foreach (FontRun item in serie)
        {
            // Each run is measured with its own font at the style's size.
            double breite = item.Font.Measure(item.Text, stil.FontSize);

            // Only OpenType fonts that have a program are passed on as the physical font; other
            // runs carry just their standard font.
            PhysicalFont? item2 = (item.Font is { Kind: PhysicalFontKind.OpenType, Program: not null } ? item.Font : null);

            TextLaufZeichnen(item.Text, x, y, stil, item2, item.Font.StandardFont, breite);

            // Runs are placed end to end: with x 100 and widths 12.5 and 8, the runs start at 100
            // and 112.5.
            x += breite;
        }
    }

    private void TextLaufZeichnen(string inhalt, double x, double y, TextStyle stil, PhysicalFont? schrift, StandardFont font, double breite)
    {
        if (inhalt.Length == 0)
        {
            return;
        }

        // The element takes the graphics state's style (Stil) for transform, clip and opacity, and
        // the text style for size, colour and render mode.
        Hinzufuegen(i => new AnzeigeText(i, Stil, inhalt, x, y, stil.FontSize, AnzeigeFarbe.Aus(stil.Color), stil.RenderMode, schrift, font, breite));
    }

    private AnzeigeFarbe FarbeAufloesen(Farbraum f, double[] g)
    {
        if (f is GeraeteFarbraum)
        {
            // Device colour components are used as they are.
            return AnzeigeFarbe.Aus(g);
        }

        if (f is Sonderfarbe s)
        {
            if (g.Length > 0)
            {
                // The tint is clamped to [0, 1] first, so a tint of 1.4 acts as 1.
                double clampedT = Math.Clamp(g[0], 0.0, 1.0);

                IReadOnlyList<double> list2;
                if (s.Vollton.Count != 4)
                {
                    // Without four components the colour is mixed from white: solid (1, 0, 0) at
                    // tint 0.25 gives (1, 0.75, 0.75).
                    list2 = [.. s.Vollton.Select(komponente => 1.0 - clampedT * (1.0 - komponente))];
                }
                else
                {
                    // With four components the solid colour is scaled toward zero: (0, 1, 1, 0) at
                    // tint 0.5 gives (0, 0.5, 0.5, 0).
                    list2 = [.. s.Vollton.Select(komponente => komponente * clampedT)];
                }

                return AnzeigeFarbe.Aus(list2);
            }
        }
        else if (f is IccFarbraum icc)
        {
            if (icc.Ersatz is { } ersatz)
            {
                // An ICC space with an alternate space is resolved through that alternate,
                // recursively.
                return FarbeAufloesen(ersatz, g);
            }

            return AnzeigeFarbe.Aus(g);
        }

        // Other colour space types, and a special colour with no components, raise a warning
        // naming the type and fall back to black.
        Melden(LayoutStringTable.Bu() + f.GetType().Name + LayoutStringTable.BV());

        return AnzeigeFarbe.Schwarz;
    }

    private List<AnzeigeElement> ZelleAbspielen(AnzeigeMatrix ctm, double breite, double hoehe, PatternCell zelle)
    {
        // The child player starts at the parent's sequence number, so its elements continue the
        // parent's numbering.
        SzenenAbspieler szenenAbspieler = new(schriften)
        {
            folge = folge
        };

        // The transform must be set before the clip, so the clip rectangle is in cell space.
        szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.Bf(), [ctm.A, ctm.B, ctm.C, ctm.D, ctm.E, ctm.F]));

        // Limits the cell content to the area from 0 to the cell's width and height.
        szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.BI(), [0d, 0d, breite, hoehe]));

        foreach (PatternCommand command in zelle.Commands)
        {
            IReadOnlyList<double> values = command.Values;

            switch (command.Operation)
            {
                case PatternOperation.SetFillRgb:
                case PatternOperation.SetFillGray:
                case PatternOperation.SetFillCmyk:
                    {
                        // The values are copied into a list because the fill case with one
                        // argument matches on IReadOnlyList<double>.
                        IReadOnlyList<double> komponenten = [.. values];

                        szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.BE(), [komponenten]));

                        break;
                    }

                case PatternOperation.SetStrokeRgb:
                case PatternOperation.SetStrokeGray:
                    {
                        IReadOnlyList<double> komponenten = [.. values];

                        szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.BC(), [komponenten]));

                        break;
                    }

                case PatternOperation.SetLineWidth:
                    // These operations read values by fixed index, so each one relies on its
                    // operation supplying enough values.
                    szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.Be(), [values[0]]));

                    break;

                case PatternOperation.Rectangle:
                    // Writes four corners and a close straight to the child's path: (2, 3, 10, 5)
                    // gives (2, 3), (12, 3), (12, 8), (2, 8).
                    szenenAbspieler.pfad.AddRange(
                    [
                        new PfadSchritt(PfadSchrittArt.MoveTo, 0, 0, 0, 0, values[0], values[1]),
                        new PfadSchritt(PfadSchrittArt.LineTo, 0, 0, 0, 0, values[0] + values[2], values[1]),
                        new PfadSchritt(PfadSchrittArt.LineTo, 0, 0, 0, 0, values[0] + values[2], values[1] + values[3]),
                        new PfadSchritt(PfadSchrittArt.LineTo, 0, 0, 0, 0, values[0], values[1] + values[3]),
                        new PfadSchritt(PfadSchrittArt.ClosePath, 0, 0, 0, 0, 0, 0),
                    ]);

                    break;

                case PatternOperation.MoveTo:
                    szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.BP(), [values[0], values[1]]));

                    break;

                case PatternOperation.LineTo:
                    szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.Bp(), [values[0], values[1]]));

                    break;

                case PatternOperation.CurveTo:
                    szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.az(), [values[0], values[1], values[2], values[3], values[4], values[5]]));

                    break;

                case PatternOperation.ClosePath:
                    szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.av(), []));

                    break;

                case PatternOperation.Fill:
                    szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.aT(), []));

                    break;

                case PatternOperation.FillEvenOdd:
                    szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.Bk(), []));

                    break;

                case PatternOperation.Stroke:
                    szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.Bm(), []));

                    break;

                case PatternOperation.FillThenStroke:
                    szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.BQ(), []));

                    break;

                case PatternOperation.Save:
                    szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.Bd(), []));

                    break;

                case PatternOperation.Restore:
                    szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.aZ(), []));

                    break;

                case PatternOperation.Transform:
                    szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.Bf(), [values[0], values[1], values[2], values[3], values[4], values[5]]));

                    break;

                case PatternOperation.Clip:
                    szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.at(), []));

                    break;

                case PatternOperation.ClipEvenOdd:
                    szenenAbspieler.Ausfuehren(new SzenenBefehl(LayoutStringTable.BL(), []));

                    break;
            }
        }

        // Finishing closes the cell clip and any saves or clips the cell left open.
        List<AnzeigeElement> result = szenenAbspieler.Abschliessen();

        // Takes over the child's counter so the parent's next element number follows the cell's
        // elements.
        folge = szenenAbspieler.folge;

        foreach (var (key, value) in szenenAbspieler.meldungen)
        {
            // Child warnings are added to the parent's counts, so they show up in the page's
            // message list.
            meldungen[key] = (meldungen.TryGetValue(key, out var value2) ? (value2 + value) : value);
        }

        return result;
    }

    private AnzeigeVerlauf? VerlaufAufloesen(Verlauf verlauf)
    {
        switch (verlauf)
        {
            case AchsenVerlauf achsenVerlauf:
                // Stop colours are converted in advance, so the display gradient holds display
                // colours only.
                return new AnzeigeAchsenVerlauf(achsenVerlauf.X0, achsenVerlauf.Y0, achsenVerlauf.X1, achsenVerlauf.Y1, HalteAufloesen(((Verlauf)achsenVerlauf).Farbraum, achsenVerlauf.Stopps), achsenVerlauf.ErweiterungAnfang, achsenVerlauf.ErweiterungEnde);

            case KreisVerlauf kreisVerlauf:
                return new AnzeigeKreisVerlauf(kreisVerlauf.X0, kreisVerlauf.Y0, kreisVerlauf.R0, kreisVerlauf.X1, kreisVerlauf.Y1, kreisVerlauf.R1, HalteAufloesen(((Verlauf)kreisVerlauf).Farbraum, kreisVerlauf.Stopps), kreisVerlauf.ErweiterungAnfang, kreisVerlauf.ErweiterungEnde);

            case GitterVerlauf gitter:
                {
                    // Mesh patches are split into triangles, and each vertex colour is converted
                    // through the gradient's colour space into its R, G and B parts.
                    List<GitterDreieck> list = GitterZerlegung.Dreiecke(gitter, (IReadOnlyList<double> komponenten) =>
                    {
                        AnzeigeFarbe anzeigeFarbe2 = FarbeAufloesen(((Verlauf)gitter).Farbraum, komponenten.ToArray());

                        return (anzeigeFarbe2.R, anzeigeFarbe2.G, anzeigeFarbe2.B);
                    });

                    if (list.Count == 0)
                    {
                        // A mesh that gives no triangles is reported, and null makes the caller
                        // skip the command.
                        Melden(LayoutStringTable.Bv());

                        return null;
                    }

                    return new AnzeigeGitterVerlauf(list);
                }
        }

        // Other gradient types are reported by type name and produce nothing.
        Melden(LayoutStringTable.BW() + verlauf.GetType().Name + LayoutStringTable.Bt());

        return null;
    }

    private AnzeigeHalt[] HalteAufloesen(Farbraum farbraum, IReadOnlyList<ColorStop> stopps)
    {
        // Non-device spaces and four-component device spaces get 8 sub-stops per interval, so the
        // converted colours follow their conversion more closely; other device spaces get 1.
        int num = ((farbraum is not GeraeteFarbraum || farbraum.Komponenten == 4) ? 8 : 1);

        // Needs at least one stop, because the first stop is read without a check.
        List<AnzeigeHalt> list =
        [
            new(stopps[0].Position, FarbeAufloesen(farbraum, stopps[0].Components.ToArray())),
        ];

        for (int i = 1; i < stopps.Count; i++)
        {
            ColorStop stopp = stopps[i - 1];

            ColorStop naechsterStopp = stopps[i];

            // Adds num stops at j/num of each interval, the last one on the next stop itself:
            // stops at 0 and 1 with num 8 give 0, 0.125, …, 1, 9 stops in total.
            for (int j = 1; j <= num; j++)
            {
                double fortschritt = j / (double)num;

                // Interpolates in the source space before converting, and indexes the next stop
                // with the same component count.
                double[] komponenten = stopp.Components.Select((double wert, int index) => wert + (naechsterStopp.Components[index] - wert) * fortschritt).ToArray();

                list.Add(new(stopp.Position + (naechsterStopp.Position - stopp.Position) * fortschritt, FarbeAufloesen(farbraum, komponenten)));
            }
        }

        return [.. list];
    }

    private static string? MischmodusPruefen(string? mischmodus)
    {
        if (mischmodus is null)
        {
            return null;
        }

        string[] bekannt =
        [
            LayoutStringTable.Bw(), LayoutStringTable.bD(), LayoutStringTable.BX(), LayoutStringTable.Bx(), LayoutStringTable.BY(), LayoutStringTable.By(), LayoutStringTable.BZ(), LayoutStringTable.Bz(),
            LayoutStringTable.bA(), LayoutStringTable.ba(), LayoutStringTable.bB(), LayoutStringTable.bb(), LayoutStringTable.bC(), LayoutStringTable.bc(), LayoutStringTable.bd(),
        ];

        // The match is exact and case-sensitive; anything else counts as no blend mode.
        return bekannt.Contains(mischmodus) ? mischmodus : null;
    }

    private void Melden(string meldung)
    {
        int value;

        // Counts repeats instead of storing duplicates, so a warning that fires many times takes
        // one entry.
        meldungen[meldung] = (meldungen.TryGetValue(meldung, out value) ? (value + 1) : 1);
    }

    private AnzeigeElement GruppenEnde(int folge)
    {
        // Used as the factory method for Hinzufuegen, so each group end gets the next sequence
        // number and the current style.
        return new AnzeigeGruppenEnde(folge, Stil);
    }

    /// <summary>
    /// Unveränderlicher Grafikzustand: aktueller Stil und Anzahl der offenen Beschneidungsgruppen.
    /// </summary>
    private readonly record struct Grafikzustand(AnzeigeStil Stil, int OffeneGruppen)
    {
        /// <summary>
        /// The initial style with no open clips; a restore with nothing saved also falls back to
        /// this.
        /// </summary>
        internal static Grafikzustand Anfang => new(AnzeigeStil.Anfang, 0);
    }
}
