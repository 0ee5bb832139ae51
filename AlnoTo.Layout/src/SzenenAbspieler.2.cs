/*
 * Replays a page scene's command list into one flat, ordered list of display elements, returned as
 * an Anzeigeliste together with the page size and a count of every note recorded along the way.
 * Spiele builds one player per scene, feeds each command through Befehl, and then calls Abschluss,
 * which closes any open layers, save levels and clip groups and puts the layer lists around the
 * main list. The current drawing state lives in _z, which holds a style and the number of clip
 * groups opened since the last Save; Save and Restore push and pop it on _stapel. New elements go
 * to _ziel, which is either the main list or a fresh list for an open layer. Each element gets the
 * next number from _folge, and nested players for patterns and soft masks carry that numbering on
 * and merge their notes back into this player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;
public sealed class SzenenAbspieler
{
      /// <summary>
      /// Used to resolve catalog font names in Wort, and handed on to each nested player created in
      /// Unterliste.
      /// </summary>
      private readonly FontLibrary _katalog;
      /// <summary>
      /// The list that Neu appends to. It starts as _haupt and is swapped for a fresh list from
      /// EbeneBeginn until the matching EbeneEnde.
      /// </summary>
      private List<AnzeigeElement> _ziel;
      /// <summary>
      /// Counts closed layers in closing order. Ebene uses it as a tie-breaker when two layers
      /// share the same Folge key.
      /// </summary>
      private int _ebenenFolge;
      /// <summary>
      /// The next sequence number Neu hands to an element. Nested players copy it in and hand it
      /// back, so numbers keep rising across nesting.
      /// </summary>
      private int _folge;
      /// <summary>
      /// Note text mapped to how often it occurred. Ordinal sorting keeps the key order independent
      /// of culture.
      /// </summary>
      private readonly SortedDictionary<string, int> _funde = new SortedDictionary<string, int>(StringComparer.Ordinal);
      /// <summary>
      /// The top-level element list. Layer contents are kept apart and only placed around it in
      /// Abschluss.
      /// </summary>
      private readonly List<AnzeigeElement> _haupt = new List<AnzeigeElement>();
      /// <summary>
      /// States saved by Save. Restore pops them, and Abschluss drains whatever is left.
      /// </summary>
      private readonly Stack<Zustand> _stapel = new Stack<Zustand>();
      /// <summary>
      /// One entry per open layer: the target list to return to, whether the layer goes behind the
      /// content, and its sort key.
      /// </summary>
      private readonly Stack<(List<AnzeigeElement> Ziel, bool Hinter, long Folge)> _ebenen = new Stack<(List<AnzeigeElement> Ziel, bool Hinter, long Folge)>();
      /// <summary>
      /// Closed layers flagged as behind. Abschluss inserts them at the underlay marker, ahead of
      /// the later main content.
      /// </summary>
      private readonly List<(long Folge, int Zeile, List<AnzeigeElement> Inhalt)> _dahinter = new List<(long Folge, int Zeile, List<AnzeigeElement> Inhalt)>();
      /// <summary>
      /// Closed layers not flagged as behind. Abschluss appends them after all main content.
      /// </summary>
      private readonly List<(long Folge, int Zeile, List<AnzeigeElement> Inhalt)> _davor = new List<(long Folge, int Zeile, List<AnzeigeElement> Inhalt)>();
      /// <summary>
      /// Path steps collected by MoveTo/LineTo/CurveTo/ClosePath. A fill, stroke or path clip takes
      /// them and clears the list.
      /// </summary>
      private readonly List<PfadSchritt> _pfad = new List<PfadSchritt>();
      private Zustand _z = Zustand.Anfang;
      /// <summary>
      /// Index into _haupt recorded by MarkUnderlayStart. The value -1 means no marker was set, and
      /// Abschluss then treats it as 0.
      /// </summary>
      private int _marke = -1;

      /// <summary>
      /// Private, so players are only made by Spiele or by Unterliste for nested content. Output
      /// goes to the main list until a layer begins.
      /// </summary>
      private SzenenAbspieler(FontLibrary katalog)
      {
            _katalog = katalog;
            _ziel = _haupt;
      }

      /// <summary>
      /// Command order matters: state commands only affect the elements drawn after them.
      /// </summary>
      public static Anzeigeliste Spiele(Seitenszene szene)
      {
            // Throws ArgumentNullException on a null scene.
            ArgumentNullException.ThrowIfNull(szene);
            SzenenAbspieler abspieler = new SzenenAbspieler(szene.Schriften);
            foreach (SzenenBefehl befehl in szene.Befehle)
            {
                  abspieler.Befehl(befehl);
            }
            // Arguments are evaluated left to right, so Abschluss runs, and may add its own
            // elements and notes, before _funde is passed on.
            return new Anzeigeliste(szene.Groesse.WidthPoints, szene.Groesse.HeightPoints, abspieler.Abschluss(), abspieler._funde);
      }

      /// <summary>
      /// Reads the style of the current state. Neu calls its factory at once, so each element gets
      /// the style in force when its command runs.
      /// </summary>
      private AnzeigeStil Stil => _z.Stil;

      /// <summary>
      /// Picks a case by command name and by the exact shape and types of its arguments, and the
      /// first matching case wins. A known name with arguments of the wrong shape falls out of the
      /// switch like an unknown name and only records a note.
      /// </summary>
      private void Befehl(SzenenBefehl befehl)
      {
            switch (befehl.Befehl)
            {
                  // The style's Rise is added to the baseline before placing, so a word with
                  // grundlinie 700 and Rise 3 is placed at 700 + 3 = 703.
                  case "ZeichneWort" when befehl.Argumente is [string text, double x, double grundlinie, TextStyle stil]:
                        Wort(text, x, grundlinie + stil.Rise, stil);
                        return;
                  // The four DrawText cases differ only in the type of the fourth argument. A
                  // colour argument that is not an IReadOnlyList<double> turns into a null colour.
                  case "DrawText" when befehl.Argumente is [string t, double x, double y, StandardFont standard, double grösse, var farbe]:
                        Wort(t, x, y, new TextStyle(standard, grösse, farbe as IReadOnlyList<double>, TextAlignment.Left, 0, 0, null, null));
                        return;
                  case "DrawText" when befehl.Argumente is [string t, double x, double y, PhysicalFont schrift, double grösse, var farbe]:
                        Wort(t, x, y, new TextStyle(default, grösse, farbe as IReadOnlyList<double>, TextAlignment.Left, 0, 0, schrift, null));
                        return;
                  case "DrawText" when befehl.Argumente is [string t, double x, double y, string katalog, double grösse, var farbe]:
                        Wort(t, x, y, new TextStyle(default, grösse, farbe as IReadOnlyList<double>, TextAlignment.Left, 0, 0, null, katalog));
                        return;
                  // The resolved font splits the text into runs with their own fonts, and Laeufe
                  // places each run right after the one before it.
                  case "DrawText" when befehl.Argumente is [string t, double x, double y, ResolvedFont schriftwahl, double grösse, var farbe]:
                  {
                        TextStyle stil = new TextStyle(default, grösse, farbe as IReadOnlyList<double>, TextAlignment.Left, 0, 0, null, null);
                        Laeufe(x, y, stil, schriftwahl.Resolve(t).Runs);
                        return;
                  }
                  case "DrawImage" when befehl.Argumente is [ReadOnlyMemory<byte> datei, ImagePlacement lage]:
                        Neu(_ => new AnzeigeBild(_, Stil, datei, lage));
                        return;
                  // The values are copied into locals before being captured by the lambda. This
                  // form stretches the image to the given frame.
                  case "DrawImage" when befehl.Argumente is [ReadOnlyMemory<byte> datei, double x, double y, double breite, double höhe]:
                  {
                        ReadOnlyMemory<byte> datei2 = datei;
                        double x2 = x;
                        double y2 = y;
                        double breite2 = breite;
                        double höhe2 = höhe;
                        Neu(_ => new AnzeigeBild(_, Stil, datei2, ImagePlacement.Frame(x2, y2, breite2, höhe2).WithFit(ImageFit.Stretch)));
                        return;
                  }
                  // Same as the frame form above, but the fit and anchor come from the command
                  // instead of a fixed stretch.
                  case "DrawImageInFrame" when befehl.Argumente is [ReadOnlyMemory<byte> datei2, double x, double y, double breite, double höhe, ImageFit art, ImageAnchor wo]:
                  {
                        ReadOnlyMemory<byte> datei4 = datei2;
                        double x4 = x;
                        double y4 = y;
                        double breite4 = breite;
                        double höhe4 = höhe;
                        ImageFit art2 = art;
                        ImageAnchor wo2 = wo;
                        Neu(_ => new AnzeigeBild(_, Stil, datei4, ImagePlacement.Frame(x4, y4, breite4, höhe4).WithFit(art2).WithAnchor(wo2)));
                        return;
                  }
                  // Any arguments after the first five are ignored. The last constructor argument
                  // is false here and true for DrawSvgInFrame.
                  case "DrawSvg" when befehl.Argumente is [ReadOnlyMemory<byte> xml, double x, double y, double breite, double höhe, ..]:
                  {
                        ReadOnlyMemory<byte> xml2 = xml;
                        double x2 = x;
                        double y2 = y;
                        double breite2 = breite;
                        double höhe2 = höhe;
                        Neu(_ => new AnzeigeSvg(_, Stil, xml2, x2, y2, breite2, höhe2, false));
                        return;
                  }
                  case "DrawSvgInFrame" when befehl.Argumente is [ReadOnlyMemory<byte> xml2, double x, double y, double breite, double höhe, ..]:
                  {
                        ReadOnlyMemory<byte> xml4 = xml2;
                        double x4 = x;
                        double y4 = y;
                        double breite4 = breite;
                        double höhe4 = höhe;
                        Neu(_ => new AnzeigeSvg(_, Stil, xml4, x4, y4, breite4, höhe4, true));
                        return;
                  }
                  // Gruppen is reset after the push so that the matching Restore closes only the
                  // clip groups opened after this Save.
                  case "Save" when befehl.Argumente is []:
                  {
                        _stapel.Push(_z);
                        _z = _z with
                        {
                              Gruppen = 0
                        };
                        return;
                  }
                  case "Restore" when befehl.Argumente is []:
                        Zurueck();
                        return;
                  // A solid fill colour replaces any gradient or pattern fill set earlier.
                  case "SetFillColor" when befehl.Argumente is [IReadOnlyList<double> anteile]:
                  {
                        _z = _z with { Stil = Stil with { Fuellung = AnzeigeFarbe.Aus(anteile), FuellVerlauf = null, FuellMuster = null } };
                        return;
                  }
                  case "SetFillColor" when befehl.Argumente is [Farbraum raum3, double[] anteile2]:
                  {
                        _z = _z with { Stil = Stil with { Fuellung = Farbe(raum3, anteile2), FuellVerlauf = null, FuellMuster = null } };
                        return;
                  }
                  // When the gradient can't be converted, Anzeige returns null and records a note,
                  // and the earlier fill stays in effect.
                  case "SetFillShading" when befehl.Argumente is [Verlauf verlauf]:
                  {
                        AnzeigeVerlauf? flaeche = Anzeige(verlauf);
                        if (flaeche is not null)
                        {
                              _z = _z with { Stil = Stil with { FuellVerlauf = flaeche, FuellMuster = null } };
                        }
                        return;
                  }
                  // The pattern cell is replayed by a nested player at the identity matrix,
                  // clipped to the cell's width and height. A pattern with no cell records a note
                  // and leaves the fill unchanged.
                  case "SetFillPattern" when befehl.Argumente is [TilingPattern muster]:
                  {
                        PatternCell? zelle = muster.Cell;
                        if (zelle is not null)
                        {
                              List<AnzeigeElement> zeichnung = Unterliste(AnzeigeMatrix.Einheit, muster.Width, muster.Height, zelle);
                              _z = _z with { Stil = Stil with { FuellMuster = new AnzeigeMuster(muster.Width, muster.Height, muster.XStep, muster.YStep, zeichnung), FuellVerlauf = null } };
                        }
                        else
                        {
                              Fund("Kachelmuster aus fremdem PDF-Inhalt in der Vorschau nicht gezeigt");
                        }
                        return;
                  }
                  // The mask content is replayed with the current matrix, so it lines up with what
                  // is drawn afterwards. The flag is true only for the Luminosity type.
                  case "SetSoftMask" when befehl.Argumente is [SoftMask maske]:
                  {
                        List<AnzeigeElement> inhalt = Unterliste(Stil.Matrix, maske.Width, maske.Height, maske.Cell);
                        _z = _z with { Stil = Stil with { Maske = new AnzeigeMaske(maske.Type == SoftMaskType.Luminosity, inhalt) } };
                        return;
                  }
                  case "ClearSoftMask" when befehl.Argumente is []:
                  {
                        _z = _z with { Stil = Stil with { Maske = null } };
                        return;
                  }
                  // Paints the gradient as an element of its own, using the current style, without
                  // changing the fill state.
                  case "FillWithShading" when befehl.Argumente is [Verlauf ganz]:
                  {
                        AnzeigeVerlauf? flaeche2 = Anzeige(ganz);
                        if (flaeche2 is not null)
                        {
                              Neu(_ => new AnzeigeVerlaufsFlaeche(_, Stil, flaeche2));
                        }
                        return;
                  }
                  // Unlike the fill colour, setting a stroke colour touches only Kontur.
                  case "SetStrokeColor" when befehl.Argumente is [IReadOnlyList<double> anteile2]:
                  {
                        _z = _z with { Stil = Stil with { Kontur = AnzeigeFarbe.Aus(anteile2) } };
                        return;
                  }
                  case "SetStrokeColor" when befehl.Argumente is [Farbraum raum5, double[] anteile3]:
                  {
                        _z = _z with { Stil = Stil with { Kontur = Farbe(raum5, anteile3) } };
                        return;
                  }
                  case "SetLineWidth" when befehl.Argumente is [double breite]:
                  {
                        _z = _z with { Stil = Stil with { Linienbreite = breite } };
                        return;
                  }
                  // An empty dash list becomes null, which is kept apart from a real pattern. A
                  // non-empty list is copied, so later changes to the argument have no effect.
                  case "SetDashPattern" when befehl.Argumente is [IReadOnlyList<double> muster, double phase]:
                  {
                        _z = _z with { Stil = Stil with { Strichelung = muster.Count == 0 ? null : [.. muster], StrichPhase = phase } };
                        return;
                  }
                  case "SetLineCap" when befehl.Argumente is [LineCap ende]:
                  {
                        _z = _z with { Stil = Stil with { Linienende = ende } };
                        return;
                  }
                  case "SetLineJoin" when befehl.Argumente is [LineJoin stoss]:
                  {
                        _z = _z with { Stil = Stil with { Linienstoss = stoss } };
                        return;
                  }
                  // A non-finite value becomes 1, then the result is clamped to the range 0 to 1.
                  // For example NaN gives 1, 1.5 gives 1 and -0.2 gives 0.
                  case "SetOpacity" when befehl.Argumente is [double deckkraft]:
                  {
                        _z = _z with { Stil = Stil with { Deckkraft = Math.Clamp(double.IsFinite(deckkraft) ? deckkraft : 1, 0, 1) } };
                        return;
                  }
                  // Arguments that are not strings, and names that Mischmodus doesn't list, set
                  // the blend mode to null.
                  case "SetBlendMode" when befehl.Argumente is [var modus]:
                  {
                        _z = _z with { Stil = Stil with { Mischmodus = Mischmodus(modus as string) } };
                        return;
                  }
                  // Each transform command is folded into the current matrix through Verkette and
                  // is undone by a Restore.
                  case "ConcatMatrix" when befehl.Argumente is [double a, double b, double c, double d, double e, double f]:
                  {
                        Verkette(new AnzeigeMatrix(a, b, c, d, e, f));
                        return;
                  }
                  case "Translate" when befehl.Argumente is [double x, double y]:
                  {
                        Verkette(new AnzeigeMatrix(1, 0, 0, 1, x, y));
                        return;
                  }
                  case "Scale" when befehl.Argumente is [double sx, double sy]:
                  {
                        Verkette(new AnzeigeMatrix(sx, 0, 0, sy, 0, 0));
                        return;
                  }
                  case "Rotate" when befehl.Argumente is [double grad]:
                  {
                        Verkette(AnzeigeMatrix.Drehung(grad, 0, 0));
                        return;
                  }
                  case "RotateAround" when befehl.Argumente is [double grad2, double x, double y]:
                  {
                        Verkette(AnzeigeMatrix.Drehung(grad2, x, y));
                        return;
                  }
                  // Negates an axis and shifts it by twice the centre, so the centre stays fixed.
                  // With horizontal set and x = 10, a point at x = 3 maps to -3 + 20 = 17.
                  case "MirrorAround" when befehl.Argumente is [bool horizontal, bool vertikal, double x, double y]:
                  {
                        Verkette(new AnzeigeMatrix(horizontal ? -1 : 1, 0, 0, vertikal ? -1 : 1, horizontal ? 2 * x : 0, vertikal ? 2 * y : 0));
                        return;
                  }
                  // Steps of kind MoveTo and LineTo only use the end point, so their control point
                  // fields are zero.
                  case "MoveTo" when befehl.Argumente is [double x, double y]:
                  {
                        _pfad.Add(new PfadSchritt(PfadSchrittArt.MoveTo, 0, 0, 0, 0, x, y));
                        return;
                  }
                  case "LineTo" when befehl.Argumente is [double x, double y]:
                  {
                        _pfad.Add(new PfadSchritt(PfadSchrittArt.LineTo, 0, 0, 0, 0, x, y));
                        return;
                  }
                  case "CurveTo" when befehl.Argumente is [double x1, double y1, double x2, double y2, double x, double y]:
                  {
                        _pfad.Add(new PfadSchritt(PfadSchrittArt.CurveTo, x1, y1, x2, y2, x, y));
                        return;
                  }
                  case "ClosePath" when befehl.Argumente is []:
                  {
                        _pfad.Add(new PfadSchritt(PfadSchrittArt.ClosePath, 0, 0, 0, 0, 0, 0));
                        return;
                  }
                  // Each fill or stroke command uses up the pending path, so the next one starts
                  // from an empty path.
                  case "FillPath" when befehl.Argumente is []:
                  {
                        Pfad(fuellen: true, konturieren: false, geradeUngerade: false);
                        return;
                  }
                  case "FillPathEvenOdd" when befehl.Argumente is []:
                  {
                        Pfad(fuellen: true, konturieren: false, geradeUngerade: true);
                        return;
                  }
                  case "StrokePath" when befehl.Argumente is []:
                  {
                        Pfad(fuellen: false, konturieren: true, geradeUngerade: false);
                        return;
                  }
                  case "FillThenStrokePath" when befehl.Argumente is []:
                  {
                        Pfad(fuellen: true, konturieren: true, geradeUngerade: false);
                        return;
                  }
                  case "FillThenStrokePathEvenOdd" when befehl.Argumente is []:
                  {
                        Pfad(fuellen: true, konturieren: true, geradeUngerade: true);
                        return;
                  }
                  // Path clips use up the pending path, while ClipRectangle leaves it untouched.
                  // Every clip opens a group that is closed at the next Restore.
                  case "ClipPath" when befehl.Argumente is []:
                  {
                        Beschneide(AnzeigeFormArt.Pfad, Array.Empty<double>(), geradeUngerade: false);
                        return;
                  }
                  case "ClipPathEvenOdd" when befehl.Argumente is []:
                  {
                        Beschneide(AnzeigeFormArt.Pfad, Array.Empty<double>(), geradeUngerade: true);
                        return;
                  }
                  case "ClipRectangle" when befehl.Argumente is [double x, double y, double breite, double höhe]:
                  {
                        Beschneide(AnzeigeFormArt.Rechteck, new double[] { x, y, breite, höhe }, geradeUngerade: false);
                        return;
                  }
                  // Shapes draw directly from their coordinates and do not use or clear the
                  // pending path.
                  case "DrawRectangle" when befehl.Argumente is [double x, double y, double breite, double höhe, bool fuellen, bool konturieren]:
                  {
                        Form(AnzeigeFormArt.Rechteck, new double[] { x, y, breite, höhe }, fuellen, konturieren, Stil);
                        return;
                  }
                  case "DrawEllipse" when befehl.Argumente is [double cx, double cy, double rx, double ry, bool fuellen2, bool konturieren2]:
                  {
                        Form(AnzeigeFormArt.Ellipse, new double[] { cx, cy, rx, ry }, fuellen2, konturieren2, Stil);
                        return;
                  }
                  case "DrawLine" when befehl.Argumente is [double x1, double y1, double x2, double y2]:
                  {
                        Form(AnzeigeFormArt.Linie, new double[] { x1, y1, x2, y2 }, fuellen: false, konturieren: true, Stil);
                        return;
                  }
                  // The highlight colour is applied only to this rectangle's style, so the fill
                  // colour in _z stays as it was.
                  case "Hervorhebung" when befehl.Argumente is [double x, double y, double breite, double höhe, IReadOnlyList<double> anteile3]:
                  {
                        Form(AnzeigeFormArt.Rechteck, new double[] { x, y, breite, höhe }, fuellen: true, konturieren: false, Stil with { Fuellung = AnzeigeFarbe.Aus(anteile3) });
                        return;
                  }
                  // Records the current length of the main list, even when called inside a layer.
                  // Layers flagged as behind are later inserted at this index.
                  case "MarkUnderlayStart" when befehl.Argumente is []:
                  {
                        _marke = _haupt.Count;
                        return;
                  }
                  // Saves the current target and switches to a fresh list. The extra Save keeps
                  // the layer's state changes from leaking out after EbeneEnde.
                  case "EbeneBeginn" when befehl.Argumente is [bool hinter, long folge]:
                  {
                        _ebenen.Push((_ziel, hinter, folge));
                        _ziel = new List<AnzeigeElement>();
                        Befehl(new SzenenBefehl("Save", Array.Empty<object>()));
                        return;
                  }
                  // The Restore runs before switching back, so the group-end elements it emits
                  // land in the layer's own list. The closing counter gives the layer its
                  // tie-break order.
                  case "EbeneEnde" when befehl.Argumente is []:
                  {
                        if (_ebenen.Count > 0)
                        {
                              Befehl(new SzenenBefehl("Restore", Array.Empty<object>()));
                              (List<AnzeigeElement> draussen, bool hinter, long folge) = _ebenen.Pop();
                              (hinter ? _dahinter : _davor).Add((folge, _ebenenFolge++, _ziel));
                              _ziel = draussen;
                              return;
                        }
                        // With no open layer, EbeneEnde falls through to the unknown-command note.
                        break;
                  }
                  // These commands produce no elements and record no note.
                  case "EndArtifact":
                  case "EndLayer":
                  case "NoteNamed":
                  case "EndMarkedContent":
                  case "BeginNamedObject":
                  case "AddLink":
                  case "EndNamedObject":
                  case "BeginArtifact":
                  case "UseSpreadSide":
                  case "Sprungziel":
                  case "BeginLayer":
                  case "RecordSourceObject":
                  case "BeginMarkedContent":
                        return;
            }
            // Reached by unknown names and by known names whose arguments didn't match.
            Fund($"Szenenbefehl '{befehl.Befehl}' wird noch nicht abgebildet");
      }

      /// <summary>
      /// Closes open layers first, then pending Saves, then the clip groups of the base state,
      /// because each step can still add group-end elements. The result is main content up to the
      /// marker, then behind layers, then the rest of the main list, then the other layers. With 5
      /// main elements and the marker at 2, the order is h0, h1, behind layers, h2 to h4, other
      /// layers.
      /// </summary>
      private List<AnzeigeElement> Abschluss()
      {
            while (_ebenen.Count > 0)
            {
                  Befehl(new SzenenBefehl("EbeneEnde", Array.Empty<object>()));
            }
            while (_stapel.Count > 0)
            {
                  Zurueck();
            }
            Schliesse(_z.Gruppen);
            int marke = _marke < 0 ? 0 : _marke;
            List<AnzeigeElement> ergebnis = new List<AnzeigeElement>();
            ergebnis.AddRange(_haupt.Take(marke));
            ergebnis.AddRange(Ebene(_dahinter));
            ergebnis.AddRange(_haupt.Skip(marke));
            ergebnis.AddRange(Ebene(_davor));
            return ergebnis;
      }

      /// <summary>
      /// Numbers and appends in one step. _folge rises by one for each element made, whichever list
      /// it goes to.
      /// </summary>
      private void Neu(Func<int, AnzeigeElement> element)
      {
            _ziel.Add(element(_folge++));
      }

      /// <summary>
      /// Sorts by the layer's Folge key and, for equal keys, by closing order, then flattens the
      /// contents. OrderBy is stable, so the contents of each layer stay in their own order.
      /// </summary>
      internal static IEnumerable<AnzeigeElement> Ebene(List<(long Folge, int Zeile, List<AnzeigeElement> Inhalt)> ebene)
      {
            return ebene.OrderBy(e => e.Folge).ThenBy(e => e.Zeile).SelectMany(e => e.Inhalt);
      }

      /// <summary>
      /// First emits group ends for the clips opened at this level, then pops. With nothing saved,
      /// the state falls back to Zustand.Anfang, so an extra Restore is tolerated.
      /// </summary>
      private void Zurueck()
      {
            Schliesse(_z.Gruppen);
            _z = _stapel.Count > 0 ? _stapel.Pop() : Zustand.Anfang;
      }

      /// <summary>
      /// Group-end elements take the current style, because they are emitted before the state is
      /// popped.
      /// </summary>
      private void Schliesse(int gruppen)
      {
            for (int i = 0; i < gruppen; i++)
            {
                  Neu(_ => new AnzeigeGruppenEnde(_, Stil));
            }
      }

      /// <summary>
      /// Combines the new matrix with the current one through AnzeigeMatrix.Dann and changes
      /// nothing else in the state.
      /// </summary>
      private void Verkette(AnzeigeMatrix m)
      {
            _z = _z with { Stil = Stil with { Matrix = m.Dann(Stil.Matrix) } };
      }

      /// <summary>
      /// An empty path draws nothing, but the list is still cleared. The steps are copied into an
      /// array before clearing, and even-odd only applies when the path is filled.
      /// </summary>
      private void Pfad(bool fuellen, bool konturieren, bool geradeUngerade)
      {
            if (_pfad.Count > 0)
            {
                  PfadSchritt[] schritte = _pfad.ToArray();
                  Neu(_ => new AnzeigeForm(_, Stil, AnzeigeFormArt.Pfad, Array.Empty<double>(), schritte, fuellen, konturieren, geradeUngerade & fuellen));
            }
            _pfad.Clear();
      }

      /// <summary>
      /// Uses the style it is given rather than Stil, so callers such as Hervorhebung can pass a
      /// changed style without changing the state.
      /// </summary>
      private void Form(AnzeigeFormArt art, double[] werte, bool fuellen, bool konturieren, AnzeigeStil stil)
      {
            Neu(_ => new AnzeigeForm(_, stil, art, werte, Array.Empty<PfadSchritt>(), fuellen, konturieren, false));
      }

      /// <summary>
      /// Adds a clip element and raises Gruppen by one, so the next Restore, or Abschluss, emits
      /// one matching group end.
      /// </summary>
      private void Beschneide(AnzeigeFormArt art, double[] werte, bool geradeUngerade)
      {
            PfadSchritt[] schritte = ((art == AnzeigeFormArt.Pfad) ? _pfad.ToArray() : Array.Empty<PfadSchritt>());
            if (art == AnzeigeFormArt.Pfad)
            {
                  _pfad.Clear();
            }
            Neu(_ => new AnzeigeBeschneidung(_, Stil, art, werte, schritte, geradeUngerade));
            _z = _z with { Gruppen = _z.Gruppen + 1 };
      }

      /// <summary>
      /// Empty text is skipped. A catalog font name is checked first, then an embedded font, and
      /// otherwise the text is drawn in the standard font. If the catalog lookup fails, a note is
      /// recorded and the width is measured with the name removed, so the fallback size matches the
      /// font actually used.
      /// </summary>
      private void Wort(string text, double x, double grundlinie, TextStyle stil)
      {
            if (text.Length == 0)
            {
                  return;
            }
            string? name = stil.FontName;
            if (name is not null)
            {
                  ResolvedFont wahl;
                  try
                  {
                        wahl = StyleFontResolver.ResolveCatalogFont(name, _katalog);
                  }
                  catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException)
                  {
                        Fund("Katalogschrift nicht auflösbar, Ersatzschrift");
                        Lauf(text, x, grundlinie, stil, null, stil.Font, TextSatz.Breite(stil with { FontName = null }, text, null));
                        return;
                  }
                  Laeufe(x, grundlinie, stil, wahl.Resolve(text).Runs);
                  return;
            }
            PhysicalFont? schrift = stil.EmbeddedFont;
            if (schrift is not null)
            {
                  Laeufe(x, grundlinie, stil, [new FontRun(schrift, text)]);
                  return;
            }
            Lauf(text, x, grundlinie, stil, null, stil.Font, TextSatz.Breite(stil, text, null));
      }

      /// <summary>
      /// Places runs one after another: each run starts where the previous one's measured width
      /// ended. Runs of widths 12 and 8 starting at x = 100 are placed at 100 and 112.
      /// </summary>
      private void Laeufe(double x, double grundlinie, TextStyle stil, IReadOnlyList<FontRun> laeufe)
      {
            foreach (FontRun lauf in laeufe)
            {
                  double breite = lauf.Font.Measure(lauf.Text, stil.FontSize);
                  // The font object is only passed on for embedded fonts that have a program.
                  // Otherwise the element relies on the run's standard font.
                  PhysicalFont? program = lauf.Font is { Kind: PhysicalFontKind.Embedded, Program: not null } ? lauf.Font : null;
                  Lauf(lauf.Text, x, grundlinie, stil, program, lauf.Font.StandardFont, breite);
                  x += breite;
            }
      }

      /// <summary>
      /// Size, colour and render mode come from the TextStyle argument, while the element's matrix
      /// and other state come from the current Stil.
      /// </summary>
      private void Lauf(string text, double x, double grundlinie, TextStyle stil, PhysicalFont? schrift, StandardFont standard, double breite)
      {
            if (text.Length == 0)
            {
                  return;
            }
            Neu(_ => new AnzeigeText(_, Stil, text, x, grundlinie, stil.FontSize, AnzeigeFarbe.Aus(stil.Color), stil.RenderMode, schrift, standard, breite));
      }

      /// <summary>
      /// Device colour spaces pass their components through unchanged. ICC spaces use their
      /// fallback space, or the raw components when there is none. Any other space, or a tint with
      /// no components, records a note and draws black.
      /// </summary>
      private AnzeigeFarbe Farbe(Farbraum raum, double[] anteile)
      {
            switch (raum)
            {
                  case GeraeteFarbraum:
                        return AnzeigeFarbe.Aus(anteile);
                  case Sonderfarbe { Vollton: var vollton } when anteile.Length > 0:
                  {
                        // Only the first component, clamped to 0 to 1, is used as the tint. A
                        // four-component solid colour is scaled towards zero; any other is blended
                        // towards 1. For example, solid (1, 0, 0) at tint 0.5 gives (1, 0.5, 0.5),
                        // and (0, 1, 1, 0) gives (0, 0.5, 0.5, 0).
                        double deckung = Math.Clamp(anteile[0], 0, 1);
                        IReadOnlyList<double> aus = ((vollton.Count != 4)
                              ? [.. vollton.Select(v => 1 - deckung * (1 - v))]
                              : [.. vollton.Select(v => v * deckung)]);
                        return AnzeigeFarbe.Aus(aus);
                  }
                  case IccFarbraum { Ersatz: var ersatz }:
                  {
                        if (ersatz is not null)
                        {
                              return Farbe(ersatz, anteile);
                        }
                        return AnzeigeFarbe.Aus(anteile);
                  }
                  default:
                        Fund("Farbraum '" + raum.GetType().Name + "' als Schwarz gezeigt");
                        return AnzeigeFarbe.Schwarz;
            }
      }

      /// <summary>
      /// Runs the cell through a fresh player so that its state, stack and clip groups stay apart
      /// from this one. The matrix and clip rectangle are applied before any cell command runs.
      /// </summary>
      private List<AnzeigeElement> Unterliste(AnzeigeMatrix matrix, double breite, double hoehe, PatternCell zelle)
      {
            SzenenAbspieler unter = new SzenenAbspieler(_katalog)
            {
                  _folge = _folge
            };
            unter.Befehl(new SzenenBefehl("ConcatMatrix", [matrix.A, matrix.B, matrix.C, matrix.D, matrix.E, matrix.F]));
            unter.Befehl(new SzenenBefehl("ClipRectangle", [0d, 0d, breite, hoehe]));
            foreach (PatternCommand befehl in zelle.Commands)
            {
                  IReadOnlyList<double> w = befehl.Values;
                  switch (befehl.Operation)
                  {
                        case PatternOperation.SetFillRgb:
                        case PatternOperation.SetFillGray:
                        case PatternOperation.SetFillCmyk:
                              // The values are copied into a new list. RGB, grey and CMYK fills
                              // all become the same command, and the number of components tells
                              // them apart.
                              unter.Befehl(new SzenenBefehl("SetFillColor", [(IReadOnlyList<double>)[.. w]]));
                              break;
                        case PatternOperation.SetStrokeRgb:
                        case PatternOperation.SetStrokeGray:
                              unter.Befehl(new SzenenBefehl("SetStrokeColor", [(IReadOnlyList<double>)[.. w]]));
                              break;
                        case PatternOperation.SetLineWidth:
                              unter.Befehl(new SzenenBefehl("SetLineWidth", [w[0]]));
                              break;
                        case PatternOperation.Rectangle:
                              // A rectangle is expanded into a closed four-corner path added
                              // directly to the nested path. x = 1, y = 2, width 3, height 4 gives
                              // (1,2), (4,2), (4,6), (1,6).
                              unter._pfad.AddRange([new PfadSchritt(PfadSchrittArt.MoveTo, 0, 0, 0, 0, w[0], w[1]), new PfadSchritt(PfadSchrittArt.LineTo, 0, 0, 0, 0, w[0] + w[2], w[1]), new PfadSchritt(PfadSchrittArt.LineTo, 0, 0, 0, 0, w[0] + w[2], w[1] + w[3]), new PfadSchritt(PfadSchrittArt.LineTo, 0, 0, 0, 0, w[0], w[1] + w[3]), new PfadSchritt(PfadSchrittArt.ClosePath, 0, 0, 0, 0, 0, 0)]);
                              break;
                        case PatternOperation.MoveTo:
                              unter.Befehl(new SzenenBefehl("MoveTo", [w[0], w[1]]));
                              break;
                        case PatternOperation.LineTo:
                              unter.Befehl(new SzenenBefehl("LineTo", [w[0], w[1]]));
                              break;
                        case PatternOperation.CurveTo:
                              unter.Befehl(new SzenenBefehl("CurveTo", [w[0], w[1], w[2], w[3], w[4], w[5]]));
                              break;
                        case PatternOperation.ClosePath:
                              unter.Befehl(new SzenenBefehl("ClosePath", Array.Empty<object>()));
                              break;
                        case PatternOperation.Fill:
                              unter.Befehl(new SzenenBefehl("FillPath", Array.Empty<object>()));
                              break;
                        case PatternOperation.FillEvenOdd:
                              unter.Befehl(new SzenenBefehl("FillPathEvenOdd", Array.Empty<object>()));
                              break;
                        case PatternOperation.Stroke:
                              unter.Befehl(new SzenenBefehl("StrokePath", Array.Empty<object>()));
                              break;
                        case PatternOperation.FillThenStroke:
                              unter.Befehl(new SzenenBefehl("FillThenStrokePath", Array.Empty<object>()));
                              break;
                        case PatternOperation.Save:
                              unter.Befehl(new SzenenBefehl("Save", Array.Empty<object>()));
                              break;
                        case PatternOperation.Restore:
                              unter.Befehl(new SzenenBefehl("Restore", Array.Empty<object>()));
                              break;
                        case PatternOperation.Transform:
                              unter.Befehl(new SzenenBefehl("ConcatMatrix", [w[0], w[1], w[2], w[3], w[4], w[5]]));
                              break;
                        case PatternOperation.Clip:
                              unter.Befehl(new SzenenBefehl("ClipPath", Array.Empty<object>()));
                              break;
                        case PatternOperation.ClipEvenOdd:
                              unter.Befehl(new SzenenBefehl("ClipPathEvenOdd", Array.Empty<object>()));
                              break;
                  }
            }
            // Abschluss closes the nested player's saves and clips inside its own list. Its
            // sequence counter and notes are then taken back, so numbering and counts continue
            // across the nesting.
            List<AnzeigeElement> ergebnis = unter.Abschluss();
            _folge = unter._folge;
            foreach (var (fund, anzahl) in unter._funde)
            {
                  _funde[fund] = _funde.TryGetValue(fund, out var frueher) ? frueher + anzahl : anzahl;
            }
            return ergebnis;
      }

      /// <summary>
      /// Axial and radial gradients keep their geometry and get colour stops from Halte. Mesh
      /// gradients are split into triangles coloured through Farbe, and producing no triangles
      /// counts as a failure. Any failure or unknown kind returns null with a note.
      /// </summary>
      private AnzeigeVerlauf? Anzeige(Verlauf verlauf)
      {
            if (verlauf is AchsenVerlauf achsen)
            {
                  return new AnzeigeAchsenVerlauf(achsen.X0, achsen.Y0, achsen.X1, achsen.Y1, Halte(achsen.Farbraum, achsen.Stopps), achsen.ErweiterungAnfang, achsen.ErweiterungEnde);
            }
            if (verlauf is KreisVerlauf kreis)
            {
                  return new AnzeigeKreisVerlauf(kreis.X0, kreis.Y0, kreis.R0, kreis.X1, kreis.Y1, kreis.R1, Halte(kreis.Farbraum, kreis.Stopps), kreis.ErweiterungAnfang, kreis.ErweiterungEnde);
            }
            if (verlauf is GitterVerlauf gitter)
            {
                  IReadOnlyList<GitterDreieck> dreiecke = GitterZerlegung.Dreiecke(gitter, (IReadOnlyList<double> komponenten) =>
                  {
                        AnzeigeFarbe farbe = Farbe(gitter.Farbraum, komponenten.ToArray());
                        return (farbe.R, farbe.G, farbe.B);
                  });
                  if (dreiecke.Count == 0)
                  {
                        Fund("Gitterverlauf nicht auswertbar, nicht gezeigt");
                        return null;
                  }
                  return new AnzeigeGitterVerlauf(dreiecke);
            }
            Fund("Verlauf '" + verlauf.GetType().Name + "' wird noch nicht abgebildet");
            return null;
      }

      /// <summary>
      /// Needs at least one stop. Device spaces with other than four components keep one halt per
      /// stop. Other spaces, including four-component device spaces, get 8 interpolated halts per
      /// segment, with each mix converted through Farbe. Two stops at 0 and 1 then give 9 halts at
      /// 0, 0.125, and so on up to 1.
      /// </summary>
      private AnzeigeHalt[] Halte(Farbraum raum, IReadOnlyList<ColorStop> stopps)
      {
            int schritt = ((raum is not GeraeteFarbraum || raum.Komponenten == 4) ? 8 : 1);
            List<AnzeigeHalt> ergebnis = new List<AnzeigeHalt> { new AnzeigeHalt(stopps[0].Position, Farbe(raum, stopps[0].Components.ToArray())) };
            for (int i = 1; i < stopps.Count; i++)
            {
                  ColorStop from = stopps[i - 1];
                  ColorStop bis = stopps[i];
                  for (int n = 1; n <= schritt; n++)
                  {
                        double anteil = (double)n / schritt;
                        // Mixes the components of neighbouring stops by position, and assumes both
                        // stops have the same number of components.
                        double[] mitte = from.Components.Select((double v, int n) => v + (bis.Components[n] - v) * anteil).ToArray();
                        ergebnis.Add(new AnzeigeHalt(from.Position + (bis.Position - from.Position) * anteil, Farbe(raum, mitte)));
                  }
            }
            return ergebnis.ToArray();
      }

      /// <summary>
      /// Listed names are passed through unchanged, and any other name, or null, maps to null.
      /// </summary>
      private static string? Mischmodus(string? pdfName) => pdfName switch
      {
            "Multiply" => "Multiply",
            "Screen" => "Screen",
            "Darken" => "Darken",
            "Overlay" => "Overlay",
            "Lighten" => "Lighten",
            "ColorDodge" => "ColorDodge",
            "Difference" => "Difference",
            "Saturation" => "Saturation",
            "Luminosity" => "Luminosity",
            "ColorBurn" => "ColorBurn",
            "HardLight" => "HardLight",
            "SoftLight" => "SoftLight",
            "Exclusion" => "Exclusion",
            "Hue" => "Hue",
            "Color" => "Color",
            _ => null,
      };

      /// <summary>
      /// Counts repeated notes under one key instead of storing each occurrence.
      /// </summary>
      private void Fund(string fund)
      {
            _funde[fund] = _funde.TryGetValue(fund, out int frueher) ? frueher + 1 : 1;
      }

      /// <summary>
      /// Gruppen counts the clip groups opened since the last Save. It is what Zurueck and
      /// Abschluss use to decide how many group ends to emit.
      /// </summary>
      private readonly record struct Zustand(AnzeigeStil Stil, int Gruppen)
      {
            internal static Zustand Anfang => new Zustand(AnzeigeStil.Anfang, 0);
      }
}
