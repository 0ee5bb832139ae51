/*
 * Implements the font operators of the PostScript interpreter: font dictionaries are looked up,
 * defined, scaled and selected in the graphics state, and the show family turns character codes
 * into advances and drawn output. RegisterSchrift binds each operator name to a lambda that pops
 * its operands and calls the helpers below. A plain standard font with no spacing adjustments
 * becomes a single text run through TextLauf. Every other font goes glyph by glyph through
 * ZeigeZeichen, which collects outlines in a GlyphSenke or runs Type 3 build procedures. Every
 * drawing path needs the PsFont stored under FID by DefiniereSchrift or FindeSchrift, and
 * setcharwidth and setcachedevice leave the Type 3 advance in a shared field that Type3Zeichen
 * reads back.
 */
using System.Text;
using AlnoTo.Fonts;

namespace Wellavik.PDFTools.PostScript;

/// <summary>
/// Der Schriftteil des Auswerters: Schriftwoerterbuecher, <c>definefont</c>/<c>findfont</c> und die
/// <c>show</c>-Familie. Die Standardschriften werden zu Textlaeufen einer <see cref="StandardFont"/>;
/// Type-1-, Type-42- und CID-Schriften zu Glyphenpfaden; Type-3-Schriften fuehren ihre
/// BuildGlyph-/BuildChar-Prozeduren aus.
/// </summary>
internal sealed partial class PostScriptInterpreter
{
    /// <summary>Die Breite, die <c>setcharwidth</c>/<c>setcachedevice</c> im Glyphraum melden.</summary>
    private (double X, double Y) _type3Breite;

    /// <summary>
    /// Each lambda pops operands in the reverse of the order the program pushed them, so the last
    /// operand comes off first; for example, `/Helvetica findfont 12 scalefont` leaves a scaled
    /// copy on the stack, while the dictionary registered under the name stays unscaled.
    /// </summary>
    private void RegisterSchrift()
    {
        D("findfont", p => p.Push(p.FindeSchrift(Schluessel(p.Pop()))));
        D("definefont", p =>
        {
            // The dictionary is on top and the key below it; DefiniereSchrift adds FID to this
            // same dictionary object and registers it, so the pushed result is the operand itself.
            PsDict dict = p.PopDict();
            string name = Schluessel(p.Pop());
            p.Push(p.DefiniereSchrift(name, dict));
        });
        D("undefinefont", p => p.Entferne(p._fontDir, Schluessel(p.Pop())));
        // The scale multiplies the existing FontMatrix: with the usual 0.001 matrix and an operand
        // of 12, the copy gets 0.012, so one em becomes 12 user units.
        D("scalefont", p =>
        {
            double s = p.PopNum();
            p.Push(SkaliereSchrift(p.PopDict(), PostScriptMatrix.Scale(s, s)));
        });
        D("makefont", p =>
        {
            PostScriptMatrix m = AlsMatrix(p.PopArray());
            p.Push(SkaliereSchrift(p.PopDict(), m));
        });
        D("setfont", p => p._gs.Schrift = p.PopDict());
        // With no font selected, Courier is looked up, which also registers a synthesized Courier
        // dictionary in the font directory.
        D("currentfont", p => p.Push(p._gs.Schrift ?? p.FindeSchrift("Courier")));
        D("rootfont", p => p.Push(p._gs.Schrift ?? p.FindeSchrift("Courier")));
        D("selectfont", p =>
        {
            PostScriptValue groesse = p.Pop();
            PsDict schrift = p.FindeSchrift(Schluessel(p.Pop()));
            // A number scales uniformly and an array is taken as a full matrix; unlike scalefont,
            // the result is set as the current font and nothing is pushed.
            PostScriptMatrix m = groesse is PsArray feld ? AlsMatrix(feld) : PostScriptMatrix.Scale(Zahl(groesse, 1), Zahl(groesse, 1));
            p._gs.Schrift = SkaliereSchrift(schrift, m);
        });
        D("composefont", p =>
        {
            PsArray teile = p.PopArray();
            PostScriptValue cmap = p.Pop();
            string name = Schluessel(p.Pop());
            // The composite font gets FontType 0, FMapType 9 and an identity matrix, so glyph
            // scaling comes from the descendant fonts.
            PsDict dict = NeuesDict();
            dict.Entries["FontType"] = new PsInt(0);
            dict.Entries["FMapType"] = new PsInt(9);
            dict.Entries["FontMatrix"] = ZahlenFeld(1, 0, 0, 1, 0, 0);
            dict.Entries["CMap"] = cmap;
            var abhaengige = new List<PostScriptValue>();
            foreach (PostScriptValue teil in teile.Items)
            {
                // A descendant may be a dictionary, a name in the CIDFont resource category, or
                // otherwise a font name resolved by FindeSchrift, which falls back to a standard
                // font.
                abhaengige.Add(teil is PsDict d ? d
                    : p._ressourcen.TryGetValue("CIDFont", out PsDict? cid) && cid.Entries.TryGetValue(Schluessel(teil), out PostScriptValue? wert) ? wert
                    : p.FindeSchrift(Schluessel(teil)));
            }
            dict.Entries["FDepVector"] = new PsArray(abhaengige.ToArray(), false);
            p.Push(p.DefiniereSchrift(name, dict));
        });
        // A word character of -1 never matches, because Zeichencodes yields only non-negative
        // codes, so plain show adds no extra spacing.
        D("show", p => p.Zeige(p.PopString().Value, 0, 0, -1, 0, 0, null));
        D("ashow", p =>
        {
            byte[] text = p.PopString().Value;
            // Operand order is ax ay string ashow: the string is on top, then ay, then ax.
            double ay = p.PopNum(), ax = p.PopNum();
            p.Zeige(text, ax, ay, -1, 0, 0, null);
        });
        D("widthshow", p =>
        {
            byte[] text = p.PopString().Value;
            // The character code is compared with each code Zeige produces; for a Type 0 font that
            // is the two-byte code.
            int zeichen = p.PopInt();
            double cy = p.PopNum(), cx = p.PopNum();
            p.Zeige(text, 0, 0, zeichen, cx, cy, null);
        });
        D("awidthshow", p =>
        {
            byte[] text = p.PopString().Value;
            double ay = p.PopNum(), ax = p.PopNum();
            int zeichen = p.PopInt();
            double cy = p.PopNum(), cx = p.PopNum();
            p.Zeige(text, ax, ay, zeichen, cx, cy, null);
        });
        D("kshow", p =>
        {
            // Each byte is shown by its own Zeige call, and between neighbours the procedure
            // receives the current code and then the next one; after the last byte the procedure
            // is not called.
            byte[] text = p.PopString().Value;
            PsArray proc = p.PopProc();
            for (int i = 0; i < text.Length; i++)
            {
                p.Zeige([text[i]], 0, 0, -1, 0, 0, null);
                if (i + 1 < text.Length)
                {
                    p.PushInt(text[i]);
                    p.PushInt(text[i + 1]);
                    p.FuehreProzedurAus(proc);
                }
            }
        });
        // The three variants differ only in which coordinates the numbers in the offset operand
        // supply.
        D("xshow", p => p.ZeigeVersetzt(true, false));
        D("yshow", p => p.ZeigeVersetzt(false, true));
        D("xyshow", p => p.ZeigeVersetzt(true, true));
        D("glyphshow", p =>
        {
            string name = Schluessel(p.Pop());
            PsDict schrift = p._gs.Schrift ?? throw new PsFehler("invalidfont", "glyphshow");
            // Code -1 makes ZeigeZeichen use the given glyph name instead of an encoding lookup.
            p.ZeigeZeichen(schrift, -1, name, true, false);
        });
        D("stringwidth", p =>
        {
            byte[] text = p.PopString().Value;
            PsDict schrift = p._gs.Schrift ?? throw new PsFehler("invalidfont", "stringwidth");
            double wx = 0, wy = 0;
            // The advances are summed in user space; Vorschub rolls back any drawing it does, so
            // nothing reaches the page.
            foreach ((int code, string? name) in p.Zeichencodes(schrift, text))
            {
                (double x, double y) = p.Vorschub(schrift, code, name);
                wx += x;
                wy += y;
            }
            p.Push(wx);
            p.Push(wy);
        });
        D("charpath", p =>
        {
            p.PopBool();
            byte[] text = p.PopString().Value;
            PsDict schrift = p._gs.Schrift ?? throw new PsFehler("invalidfont", "charpath");
            foreach ((int code, string? name) in p.Zeichencodes(schrift, text))
            {
                // With painting off and appending on, each outline is added to the current path
                // instead of being filled.
                p.ZeigeZeichen(schrift, code, name, false, true);
            }
        });
        D("setcharwidth", p =>
        {
            double wy = p.PopNum(), wx = p.PopNum();
            // Type3Zeichen reads this width once the build procedure returns and maps it through
            // the font matrix.
            p._type3Breite = (wx, wy);
        });
        D("setcachedevice", p =>
        {
            // The four bounding-box numbers on top are discarded; only the advance wx wy below
            // them is kept.
            for (int i = 0; i < 4; i++) p.PopNum();
            double wy = p.PopNum(), wx = p.PopNum();
            p._type3Breite = (wx, wy);
        });
        D("setcachedevice2", p =>
        {
            // The eight numbers on top (bounding box, second advance and origin vector) are
            // discarded; only the first advance is kept.
            for (int i = 0; i < 8; i++) p.PopNum();
            double wy = p.PopNum(), wx = p.PopNum();
            p._type3Breite = (wx, wy);
        });
        D("setcachelimit", p => p.Pop());
        // cachestatus pushes seven integers, all zero.
        D("cachestatus", p => { for (int i = 0; i < 7; i++) p.PushInt(0); });
    }

    // ------------------------------------------------------------------
    //  Schriftwoerterbuecher
    // ------------------------------------------------------------------

    /// <summary>
    /// <c>findfont</c>: eine definierte Schrift, sonst eine der Standardschriften; ein unbekannter
    /// Name wird nach Familie und Schnitt auf eine Standardschrift abgebildet.
    /// </summary>
    private PsDict FindeSchrift(string name)
    {
        // Lookup order is the font directory first, then the Font resource category, and only then
        // a synthesized standard font.
        if (_fontDir.Entries.TryGetValue(name, out PostScriptValue? vorhanden) && vorhanden is PsDict definiert)
        {
            return definiert;
        }
        if (_ressourcen.TryGetValue("Font", out PsDict? fonts) && fonts.Entries.TryGetValue(name, out PostScriptValue? res) && res is PsDict ressource)
        {
            return ressource;
        }
        // The synthesized dictionary uses a 1/1000 matrix, a bounding box from the standard font's
        // extents scaled to 1000 units, and StandardEncoding from the system dictionary.
        StandardFont standard = Ersatzschrift(name);
        PsDict dict = NeuesDict();
        dict.Entries["FontType"] = new PsInt(1);
        dict.Entries["FontName"] = new PsName(name, false);
        dict.Entries["FontMatrix"] = ZahlenFeld(0.001, 0, 0, 0.001, 0, 0);
        dict.Entries["FontBBox"] = ZahlenFeld(0, -Standard14Fonts.ExtentBottom(standard) * 1000, 1000, Standard14Fonts.ExtentTop(standard) * 1000);
        dict.Entries["Encoding"] = _systemDict.Entries["StandardEncoding"];
        dict.Entries["PaintType"] = new PsInt(0);
        // The .StandardFont entry lets DefiniereSchrift pick the same standard font again when
        // this dictionary is copied and redefined under another name.
        dict.Entries[".StandardFont"] = new PsName(Standard14Fonts.BaseFontName(standard), false);
        dict.Entries["FID"] = new PsFont(standard, 1);
        // Registering the dictionary means that a later findfont with the same name returns this
        // same object.
        Setze(_fontDir, name, dict);
        return dict;
    }

    private static StandardFont Ersatzschrift(string name)
    {
        // An exact standard name wins; only unknown names go through the keyword heuristics below.
        if (Standard14Fonts.TryResolve(name, out StandardFont font))
        {
            return font;
        }
        string n = name.ToLowerInvariant();
        bool fett = n.Contains("bold") || n.Contains("black") || n.Contains("heavy") || n.Contains("demi");
        bool kursiv = n.Contains("italic") || n.Contains("oblique");
        // Style index 0 is regular, 1 bold, 2 italic and 3 bold italic; the enum arithmetic for
        // Courier and Helvetica relies on StandardFont listing those four styles consecutively in
        // that order. For example, "X-BoldItalic" gives 3, which maps to the Helvetica entry three
        // places on.
        int schnitt = (fett ? 1 : 0) + (kursiv ? 2 : 0);
        if (n.Contains("courier") || n.Contains("mono"))
        {
            return (StandardFont)((int)StandardFont.Courier + schnitt);
        }
        // && binds tighter than ||, so "serif" selects Times only when "sans" is absent;
        // "sans-serif" falls through to Helvetica.
        if (n.Contains("times") || n.Contains("roman") || n.Contains("serif") && !n.Contains("sans") || n.Contains("palatino") || n.Contains("bookman") || n.Contains("schoolbook"))
        {
            return schnitt switch
            {
                1 => StandardFont.TimesBold,
                2 => StandardFont.TimesItalic,
                3 => StandardFont.TimesBoldItalic,
                _ => StandardFont.TimesRoman
            };
        }
        return (StandardFont)((int)StandardFont.Helvetica + schnitt);
    }

    private static PsDict SkaliereSchrift(PsDict schrift, PostScriptMatrix m)
    {
        // Only the top-level table is new, so replacing FontMatrix and FID on the copy leaves the
        // original dictionary's entries as they were.
        var kopie = new PsDict(new Dictionary<string, PostScriptValue>(schrift.Entries, StringComparer.Ordinal));
        PostScriptMatrix fm = Hole(schrift, "FontMatrix") is PsArray feld ? AlsMatrix(feld) : PostScriptMatrix.Identity;
        // The new matrix applies the old FontMatrix first and then m.
        PostScriptMatrix neu = fm.Then(m);
        kopie.Entries["FontMatrix"] = ZahlenFeld(neu.A, neu.B, neu.C, neu.D, neu.E, neu.F);
        if (Hole(schrift, "FID") is PsFont fid)
        {
            // FID is replaced by a copy whose Scale is multiplied by the matrix's ScaleMagnitude.
            kopie.Entries["FID"] = fid with { Scale = fid.Scale * m.ScaleMagnitude };
        }
        return kopie;
    }

    /// <summary><c>definefont</c>: baut aus dem Woerterbuch die Schrift (<see cref="PsFont"/> unter FID).</summary>
    private PsDict DefiniereSchrift(string name, PsDict dict)
    {
        // A missing FontMatrix defaults to 1/1000, the usual glyph space of Type 1 fonts.
        PostScriptMatrix fm = Hole(dict, "FontMatrix") is PsArray feld ? AlsMatrix(feld) : PostScriptMatrix.Scale(0.001, 0.001);
        // Without FontType the type is 1, or 9 if the dictionary carries a CIDFontType key.
        int typ = (int)Zahl(Hole(dict, "FontType"), Hole(dict, "CIDFontType") is null ? 1 : 9);
        string? fontName = Hole(dict, "FontName") is PsName fn ? fn.Value : null;
        // The standard font comes from .StandardFont if present, otherwise from the font name or
        // key; it supplies widths and text runs whenever no glyph program applies.
        StandardFont standard = Hole(dict, ".StandardFont") is PsName sn ? Ersatzschrift(sn.Value) : Ersatzschrift(fontName ?? name);
        PsFont font;
        switch (typ)
        {
            case 3:
                // CharProcs defaults to an empty dictionary, and the whole dictionary is kept so
                // that BuildGlyph and BuildChar can be looked up at show time.
                font = new PsFont(standard, 1, Type3: new PsType3Font(fm,
                    Hole(dict, "CharProcs") as PsDict ?? NeuesDict(), Kodierung(dict), dict));
                break;
            case 42:
            {
                byte[] sfnt = Sfnt(dict);
                var charStrings = new Dictionary<string, int>(StringComparer.Ordinal);
                if (Hole(dict, "CharStrings") is PsDict cs)
                {
                    // CharStrings of a Type 42 font map glyph names to glyph indices; a
                    // non-numeric value becomes index 0.
                    foreach (var paar in cs.Entries) charStrings[paar.Key] = (int)Zahl(paar.Value, 0);
                }
                Type42Font? t42 = Type42Font.TryCreate(fm, Kodierung(dict).ToArray(), sfnt, charStrings);
                // A font the glyph library cannot build is rejected with invalidfont instead of
                // being registered.
                if (t42 is null) throw new PsFehler("invalidfont", "definefont");
                font = new PsFont(standard, 1, Type42: t42);
                // ZeigeZeichen reads .UnitsPerEm to divide glyph units down to the font matrix's
                // glyph space.
                dict.Entries[".UnitsPerEm"] = new PsInt(EinheitenJeGeviert(sfnt));
                break;
            }
            case 9:
            case 11:
            {
                byte[] sfnt = Sfnt(dict);
                // CidZuordnung turns CIDMap into a table from CID to glyph index.
                CidKeyedFont? cid = CidKeyedFont.TryCreate(fm, sfnt, CidZuordnung(dict)!);
                if (cid is null) throw new PsFehler("invalidfont", "definefont");
                font = new PsFont(standard, 1, Cid: cid);
                dict.Entries[".UnitsPerEm"] = new PsInt(EinheitenJeGeviert(sfnt));
                break;
            }
            case 0:
            {
                // Only the first descendant is used, and its Cid or Type42 program is reused; with
                // no usable descendant both stay null and the font renders as its standard font.
                PsDict? nachfolger = Hole(dict, "FDepVector") is PsArray { Items.Count: > 0 } fd ? fd.Items[0] as PsDict : null;
                PsFont? innen = nachfolger is null ? null : Hole(nachfolger, "FID") as PsFont;
                font = new PsFont(standard, 1, Cid: innen?.Cid, Type42: innen?.Type42);
                break;
            }
            default:
                // Types 1, 2 and any other number land here; if Type1Programm finds no program,
                // Type1 stays null and the standard font is used.
                font = new PsFont(standard, 1, Type1: Type1Programm(dict, fm));
                break;
        }
        // FID is replaced on every definefont, but FontName is added only when the dictionary
        // lacks one.
        dict.Entries["FID"] = font;
        if (!dict.Entries.ContainsKey("FontName")) dict.Entries["FontName"] = new PsName(name, false);
        Setze(_fontDir, name, dict);
        return dict;
    }

    private static IReadOnlyList<string> Kodierung(PsDict dict)
    {
        // The result always has 256 entries, so a byte code indexes it without a bounds check.
        var namen = new string[256];
        Array.Fill(namen, ".notdef");
        if (Hole(dict, "Encoding") is PsArray enc)
        {
            // Entries past 256 are ignored and non-name entries stay .notdef; a missing or
            // non-array Encoding leaves all 256 as .notdef.
            for (int i = 0; i < Math.Min(256, enc.Items.Count); i++)
            {
                if (enc.Items[i] is PsName n) namen[i] = n.Value;
            }
        }
        return namen;
    }

    /// <summary>Die CharStrings und Subrs einer Type-1-Schrift, mit dem CharString-Schluessel entschluesselt.</summary>
    private static Type1Font? Type1Programm(PsDict dict, PostScriptMatrix fm)
    {
        // Both CharStrings and Private are required; without either the font has no Type 1
        // program.
        if (Hole(dict, "CharStrings") is not PsDict cs || Hole(dict, "Private") is not PsDict privat)
        {
            return null;
        }
        // lenIV defaults to 4 and sets how many leading bytes the decryption is given to drop; a
        // negative lenIV means the charstrings are used as stored.
        int lenIV = (int)Zahl(Hole(privat, "lenIV"), 4);
        byte[] Klar(byte[] bytes) => lenIV < 0 ? bytes : Type1Crypt.Decrypt(bytes, Type1Crypt.CharStringR, lenIV);
        var charStrings = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var paar in cs.Entries)
        {
            if (paar.Value is PsString s) charStrings[paar.Key] = Klar(s.Value);
        }
        // A dictionary whose CharStrings hold no strings yields no program, so the standard font
        // takes over.
        if (charStrings.Count == 0)
        {
            return null;
        }
        var subrs = new List<byte[]>();
        if (Hole(privat, "Subrs") is PsArray feld)
        {
            // Non-string Subrs entries become empty arrays so that later subroutines keep their
            // indices.
            foreach (PostScriptValue wert in feld.Items) subrs.Add(wert is PsString s ? Klar(s.Value) : []);
        }
        return new Type1Font([fm.A, fm.B, fm.C, fm.D, fm.E, fm.F], Kodierung(dict).ToArray(),
            new Type1Private(charStrings, subrs));
    }

    /// <summary>Die sfnts-Zeichenketten einer Type-42- oder CID-Schrift; ein Fuellbyte am Ende einer ungeraden Kette entfaellt.</summary>
    private static byte[] Sfnt(PsDict dict)
    {
        var bytes = new List<byte>();
        if (Hole(dict, "sfnts") is PsArray feld)
        {
            foreach (PostScriptValue teil in feld.Items)
            {
                // Missing or empty sfnts yield an empty array, which EinheitenJeGeviert answers
                // with 1000.
                if (teil is PsString s) bytes.AddRange(s.Value.Length % 2 == 1 ? s.Value[..^1] : s.Value);
            }
        }
        return bytes.ToArray();
    }

    private static int[]? CidZuordnung(PsDict dict)
    {
        // GDBytes defaults to 2; each glyph index is read big-endian from that many bytes, so
        // bytes 0x00 0x05 give glyph 5 for that CID.
        int gdBytes = (int)Zahl(Hole(dict, "GDBytes"), 2);
        var daten = new List<byte>();
        switch (Hole(dict, "CIDMap"))
        {
            case PsString s:
                daten.AddRange(s.Value);
                break;
            case PsArray feld:
                foreach (PostScriptValue teil in feld.Items)
                {
                    if (teil is PsString t) daten.AddRange(t.Value);
                }
                break;
            default:
                // A missing CIDMap, or one that is neither a string nor an array, gives null.
                return null;
        }
        // Math.Max keeps a GDBytes of 0 from dividing by zero; trailing bytes that do not fill a
        // whole entry are dropped.
        var zuordnung = new int[daten.Count / Math.Max(1, gdBytes)];
        for (int i = 0; i < zuordnung.Length; i++)
        {
            int gid = 0;
            for (int j = 0; j < gdBytes; j++) gid = gid << 8 | daten[i * gdBytes + j];
            zuordnung[i] = gid;
        }
        return zuordnung;
    }

    /// <summary>unitsPerEm aus der head-Tabelle der sfnt-Daten (1000, wenn sie fehlt).</summary>
    private static int EinheitenJeGeviert(byte[] sfnt)
    {
        if (sfnt.Length < 12) return 1000;
        // Per the sfnt layout, the table count is at bytes 4–5, the directory starts after the
        // 12-byte header, and each 16-byte entry holds the tag, a checksum, then the offset at +8.
        int tabellen = sfnt[4] << 8 | sfnt[5];
        for (int i = 0; i < tabellen; i++)
        {
            int eintrag = 12 + i * 16;
            // Each bounds check stops the search and falls back to 1000 instead of reading past
            // the data.
            if (eintrag + 16 > sfnt.Length) break;
            if (Encoding.Latin1.GetString(sfnt, eintrag, 4) != "head") continue;
            int offset = sfnt[eintrag + 8] << 24 | sfnt[eintrag + 9] << 16 | sfnt[eintrag + 10] << 8 | sfnt[eintrag + 11];
            if (offset + 20 > sfnt.Length) break;
            // unitsPerEm lies at byte 18 of the head table; a zero value is replaced by 1000.
            int upem = sfnt[offset + 18] << 8 | sfnt[offset + 19];
            return upem > 0 ? upem : 1000;
        }
        return 1000;
    }

    // ------------------------------------------------------------------
    //  Zeichen ausgeben
    // ------------------------------------------------------------------

    private static PostScriptMatrix SchriftMatrix(PsDict schrift) =>
        Hole(schrift, "FontMatrix") is PsArray feld ? AlsMatrix(feld) : PostScriptMatrix.Scale(0.001, 0.001);

    /// <summary>Die Zeichen einer Zeichenkette: Codes und (bei einfachen Schriften) Glyphennamen.</summary>
    private IEnumerable<(int Code, string? Name)> Zeichencodes(PsDict schrift, byte[] text)
    {
        // Type 0 fonts read two bytes per code, big-endian and without names, so bytes 1 and 2
        // give code 258; an odd trailing byte is dropped.
        if (Zahl(Hole(schrift, "FontType"), 1) == 0)
        {
            for (int i = 0; i + 1 < text.Length; i += 2) yield return (text[i] << 8 | text[i + 1], null);
            yield break;
        }
        IReadOnlyList<string> kodierung = Kodierung(schrift);
        // Simple fonts yield one code per byte together with its encoding name.
        foreach (byte b in text) yield return (b, kodierung[b]);
    }

    private void Zeige(byte[] text, double ax, double ay, int wortzeichen, double cx, double cy, Func<int, (double, double)>? versatz)
    {
        PsDict schrift = _gs.Schrift ?? throw new PsFehler("invalidfont", "show");
        if (_gs.Punkt is null) throw new PsFehler("nocurrentpoint", "show");
        PsFont font = Hole(schrift, "FID") as PsFont ?? throw new PsFehler("invalidfont", "show");
        // A single run is possible only for a pure standard font with no spacing adjustments; then
        // advances come from Vorschub and nothing is drawn per glyph.
        bool standard = font.Type1 is null && font.Type3 is null && font.Type42 is null && font.Cid is null;
        bool einLauf = standard && ax == 0 && ay == 0 && wortzeichen < 0 && versatz is null;
        var lauf = new StringBuilder();
        (double X, double Y) laufStart = _gs.Punkt.Value;
        int index = 0;
        foreach ((int code, string? name) in Zeichencodes(schrift, text))
        {
            (double wx, double wy) = einLauf ? Vorschub(schrift, code, name) : ZeigeZeichen(schrift, code, name, true, false);
            // Glyph names without a Unicode character still advance the point but are left out of
            // the run text.
            if (einLauf && name is not null && GlyphZeichen(name) is char zeichen)
            {
                lauf.Append(zeichen);
            }
            wx += ax;
            wy += ay;
            if (code == wortzeichen)
            {
                wx += cx;
                wy += cy;
            }
            // An offset function replaces the whole advance, including anything added from ax, ay,
            // cx or cy.
            if (versatz is not null)
            {
                (wx, wy) = versatz(index);
            }
            (double X, double Y) punkt = _gs.Punkt!.Value;
            (double dx, double dy) = Linear(_gs.Ctm).Apply(wx, wy);
            _gs.Punkt = (punkt.X + dx, punkt.Y + dy);
            index++;
        }
        if (einLauf && lauf.Length > 0)
        {
            // The run is placed at the point where showing started, after all advances have been
            // applied.
            TextLauf(schrift, font, lauf.ToString(), laufStart);
        }
    }

    private void ZeigeVersetzt(bool x, bool y)
    {
        // The numbers (an array or an encoded number string) are on top and the string below; all
        // three operators report a type error under the name xshow.
        PostScriptValue werte = Pop();
        byte[] text = PopString().Value;
        double[] zahlen = werte switch
        {
            PsArray feld => Zahlen(feld),
            PsString s => KodierteZahlen(s.Value).ToArray(),
            _ => throw new PsFehler("typecheck", "xshow")
        };
        // xyshow reads a pair per glyph, so glyph 2 takes dx from zahlen[4] and dy from zahlen[5];
        // numbers past the end count as 0.
        int schritt = x && y ? 2 : 1;
        Zeige(text, 0, 0, -1, 0, 0, i =>
        {
            int stelle = i * schritt;
            double dx = x && stelle < zahlen.Length ? zahlen[stelle] : 0;
            double dy = y ? (x ? (stelle + 1 < zahlen.Length ? zahlen[stelle + 1] : 0) : (stelle < zahlen.Length ? zahlen[stelle] : 0)) : 0;
            return (dx, dy);
        });
    }

    private void TextLauf(PsDict schrift, PsFont font, string text, (double X, double Y) start)
    {
        // The font matrix is followed by the CTM's linear part; the size is ScaleMagnitude times
        // 1000 because standard-font glyph space has 1000 units.
        PostScriptMatrix m = SchriftMatrix(schrift).Then(Linear(_gs.Ctm));
        double groesse = m.ScaleMagnitude * 1000;
        // Rotation is atan2(B, A) in degrees; a matrix with A = 0 and B = 1 gives 90.
        double drehung = Math.Atan2(m.B, m.A) * 180 / Math.PI;
        // The clip list is copied into a new array, so later clip changes leave this element
        // unaffected.
        Male(PostScriptElement.OfText(new PostScriptTextRun(text, font.Font, groesse, start.X, start.Y,
            drehung, Geraetefarbe(), [.. _gs.Clips])));
    }

    /// <summary>Die Vorschubbreite eines Zeichens im Benutzerraum, ohne zu zeichnen.</summary>
    private (double X, double Y) Vorschub(PsDict schrift, int code, string? name)
    {
        PsFont font = Hole(schrift, "FID") as PsFont ?? throw new PsFehler("invalidfont", "stringwidth");
        if (font.Type1 is null && font.Type3 is null && font.Type42 is null && font.Cid is null)
        {
            // A standard-font width in 1000 units passes through the font matrix; width 500 with a
            // 0.012 matrix gives 6 user units, and a name with no character gives 0.
            double breite = name is not null && GlyphZeichen(name) is char c ? Standard14Fonts.GlyphWidth(font.Font, c) : 0;
            return Linear(SchriftMatrix(schrift)).Apply(breite, 0);
        }
        // Other fonts draw the glyph for real, so the element count and graphics state are saved
        // beforehand and restored afterwards.
        int anzahl = _elemente.Count;
        Grafikzustand gespeichert = _gs.Kopie(false);
        // ZeigeZeichen needs a current point; the origin stands in when there is none, and the
        // saved copy is restored afterwards.
        _gs.Punkt ??= (0, 0);
        (double X, double Y) vorschub = ZeigeZeichen(schrift, code, name, true, false);
        _gs = gespeichert;
        _elemente.RemoveRange(anzahl, _elemente.Count - anzahl);
        return vorschub;
    }

    /// <summary>
    /// Zeichnet ein Zeichen am aktuellen Punkt (als Pfad gefuellt oder an den Pfad gehaengt) und
    /// liefert den Vorschub im Benutzerraum; der aktuelle Punkt bleibt, wo er war.
    /// </summary>
    private (double X, double Y) ZeigeZeichen(PsDict schrift, int code, string? name, bool malen, bool anPfad)
    {
        PsFont font = Hole(schrift, "FID") as PsFont ?? throw new PsFehler("invalidfont", "show");
        (double X, double Y) punkt = _gs.Punkt ?? throw new PsFehler("nocurrentpoint", "show");
        PostScriptMatrix fm = SchriftMatrix(schrift);
        // Glyph space goes through the font matrix, then the CTM's linear part, then a translation
        // to the current point, which is already in device space.
        PostScriptMatrix zuGeraet = fm.Then(Linear(_gs.Ctm)).Then(PostScriptMatrix.Translate(punkt.X, punkt.Y));
        // The encoding supplies a name only for codes 0–255; two-byte codes and -1 keep whatever
        // name was passed.
        name ??= code >= 0 && code < 256 ? Kodierung(schrift)[code] : null;

        if (font.Type3 is { } t3)
        {
            // Type 3 glyphs are built by PostScript procedures and never go through the outline
            // sink.
            return Type3Zeichen(t3, schrift, code, name ?? ".notdef", zuGeraet, fm);
        }

        var senke = new GlyphSenke();
        double breite;
        PostScriptMatrix glyphMatrix = zuGeraet;
        if (font.Type1 is { } t1)
        {
            breite = t1.DrawGlyph(name ?? ".notdef", senke);
        }
        else if (font.Type42 is { } t42 && font.Cid is null)
        {
            // Type 42 outlines are in font units, so dividing by unitsPerEm brings them into the
            // glyph space the font matrix expects.
            double upem = Zahl(Hole(schrift, ".UnitsPerEm"), 1000);
            glyphMatrix = PostScriptMatrix.Scale(1 / upem, 1 / upem).Then(zuGeraet);
            breite = t42.DrawGlyph(t42.GlyphIdForCode(code), senke) / upem;
        }
        else if (font.Cid is { } cid)
        {
            // For a composite font the first descendant carries unitsPerEm and its own matrix; for
            // a CID font used directly, the font matrix already covers it, so the descendant
            // matrix is the identity.
            PsDict? cidSchrift = Hole(schrift, "FDepVector") is PsArray { Items.Count: > 0 } fd ? fd.Items[0] as PsDict : schrift;
            double upem = cidSchrift is null ? 1000 : Zahl(Hole(cidSchrift, ".UnitsPerEm"), 1000);
            PostScriptMatrix cidFm = cidSchrift is null || ReferenceEquals(cidSchrift, schrift) ? PostScriptMatrix.Identity : SchriftMatrix(cidSchrift);
            glyphMatrix = PostScriptMatrix.Scale(1 / upem, 1 / upem).Then(cidFm).Then(zuGeraet);
            breite = cid.DrawGlyph(cid.GlyphIdForCid(code), senke) / upem;
            (double bx, double by) = Linear(cidFm).Apply(breite, 0);
            Uebernimm(senke, glyphMatrix, malen, anPfad);
            // The advance passes through the descendant matrix and then the outer font matrix, so
            // this branch returns on its own.
            return Linear(fm).Apply(bx, by);
        }
        else
        {
            // Standardschrift: gemalt als Textlauf, fuer charpath die Umrisse aus der Ersatzschrift des Schriftenteils.
            char? zeichen = name is null ? null : GlyphZeichen(name);
            breite = zeichen is char c ? Standard14Fonts.GlyphWidth(font.Font, c) : 0;
            if (!anPfad)
            {
                if (malen && zeichen is char t) TextLauf(schrift, font, t.ToString(), punkt);
                return Linear(fm).Apply(breite, 0);
            }
            // Standard outlines come in the outline source's units and are scaled by 1000/upem to
            // the 1000-unit glyph space, so with upem 2048 the factor is 1000/2048; without a
            // character or outline source the sink stays empty and nothing is appended.
            if (zeichen is char z && StandardFontOutlineSource.TryGet(font.Font) is { } sfnt)
            {
                double upem = sfnt.UnitsPerEm;
                glyphMatrix = PostScriptMatrix.Scale(1000 / upem, 1000 / upem).Then(zuGeraet);
                GlyphBoundsReader.Create(sfnt).TryGetOutline(sfnt.GidForCodepoint(z), senke);
            }
        }
        Uebernimm(senke, glyphMatrix, malen, anPfad);
        return Linear(fm).Apply(breite, 0);
    }

    private void Uebernimm(GlyphSenke senke, PostScriptMatrix m, bool malen, bool anPfad)
    {
        // The collected outline is transformed by the given glyph-to-device matrix.
        List<PostScriptSubpath> pfad = senke.Pfad(m);
        (double X, double Y)? punkt = _gs.Punkt;
        if (anPfad)
        {
            // The current point is set back to its value from before the append, so charpath
            // leaves it where the glyph started.
            _gs.Pfad.AddRange(pfad);
            _gs.Punkt = punkt;
            return;
        }
        // Outlines without segments, such as a space, produce no painted element.
        if (malen && pfad.Count > 0)
        {
            Male(PostScriptElement.OfPath(new PostScriptPaintedPath(pfad, PostScriptPaint.Fill,
                Geraetefarbe(), _gs.Linienbreite, [.. _gs.Clips])));
        }
    }

    private (double X, double Y) Type3Zeichen(PsType3Font t3, PsDict schrift, int code, string name,
        PostScriptMatrix zuGeraet, PostScriptMatrix fm)
    {
        PsArray? buildGlyph = Hole(t3.FontDict, "BuildGlyph") as PsArray;
        PsArray? buildChar = Hole(t3.FontDict, "BuildChar") as PsArray;
        // The width is reset first, so a procedure that never calls setcharwidth or setcachedevice
        // advances nothing.
        _type3Breite = (0, 0);
        ImEigenenZustand(() =>
        {
            // Setting the CTM to the glyph-to-device matrix lets the procedure draw in glyph
            // coordinates; the build runs inside ImEigenenZustand.
            _gs.Ctm = zuGeraet;
            NeuerPfad();
            Push(schrift);
            // BuildGlyph wins over BuildChar: it receives the font and the glyph name, BuildChar
            // the font and the code.
            if (buildGlyph is not null)
            {
                Push(new PsName(name, false));
                FuehreProzedurAus(buildGlyph);
            }
            else if (buildChar is not null)
            {
                PushInt(code);
                FuehreProzedurAus(buildChar);
            }
            else if (Hole(t3.CharProcs, name) is PsArray proc)
            {
                // CharProcs procedures take no operands, so the font pushed above is popped first;
                // an unknown name just pops it and draws nothing.
                Pop();
                FuehreProzedurAus(proc);
            }
            else
            {
                Pop();
            }
        });
        // The width reported in glyph space becomes a user-space advance through the font matrix.
        return Linear(fm).Apply(_type3Breite.X, _type3Breite.Y);
    }

    /// <summary>Sammelt die Umrisse eines Glyphen im Glyphraum.</summary>
    private sealed class GlyphSenke : IQuadraticGlyphOutlineSink
    {
        /// <summary>
        /// Each step records whether it starts a subpath, whether it is a cubic curve, and its
        /// coordinates; _x and _y track the current point for the quadratic conversion.
        /// </summary>
        private readonly List<(bool Neu, bool Kurve, double[] Punkte)> _schritte = [];
        private double _x, _y;

        public void MoveTo(double x, double y)
        {
            _schritte.Add((true, false, [x, y]));
            _x = x; _y = y;
        }

        public void LineTo(double x, double y)
        {
            _schritte.Add((false, false, [x, y]));
            _x = x; _y = y;
        }

        public void CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
        {
            _schritte.Add((false, true, [x1, y1, x2, y2, x3, y3]));
            _x = x3; _y = y3;
        }

        public void QuadraticTo(double cx, double cy, double x, double y)
        {
            // A quadratic becomes a cubic with control points two thirds of the way from each end
            // toward the quadratic control point; from (0,0) with control (3,3) to (6,0), the
            // cubic controls are (2,2) and (4,2).
            CurveTo(_x + 2.0 / 3 * (cx - _x), _y + 2.0 / 3 * (cy - _y), x + 2.0 / 3 * (cx - x), y + 2.0 / 3 * (cy - y), x, y);
        }

        public List<PostScriptSubpath> Pfad(PostScriptMatrix m)
        {
            var pfad = new List<PostScriptSubpath>();
            PostScriptSubpath? teil = null;
            foreach ((bool neu, bool kurve, double[] p) in _schritte)
            {
                // A line or curve with no preceding MoveTo opens a subpath at its first coordinate
                // pair and is then added as a segment too.
                if (neu || teil is null)
                {
                    (double sx, double sy) = m.Apply(p[0], p[1]);
                    // Every subpath is marked closed, as glyph outlines are filled contours.
                    teil = new PostScriptSubpath(sx, sy) { Closed = true };
                    pfad.Add(teil);
                    if (neu) continue;
                }
                if (kurve)
                {
                    (double x1, double y1) = m.Apply(p[0], p[1]);
                    (double x2, double y2) = m.Apply(p[2], p[3]);
                    (double x3, double y3) = m.Apply(p[4], p[5]);
                    teil.Segments.Add(PostScriptSegment.Curve(x1, y1, x2, y2, x3, y3));
                }
                else
                {
                    (double x, double y) = m.Apply(p[0], p[1]);
                    teil.Segments.Add(PostScriptSegment.Line(x, y));
                }
            }
            // Subpaths made only of a MoveTo are dropped so they add nothing to the path.
            pfad.RemoveAll(t => t.Segments.Count == 0);
            return pfad;
        }
    }

    // ------------------------------------------------------------------
    //  Kodierungen und Glyphennamen
    // ------------------------------------------------------------------

    /// <summary>Das Unicode-Zeichen eines Glyphennamens der Standard- und ISO-Latin-1-Kodierung.</summary>
    private static char? GlyphZeichen(string name)
    {
        if (NameZuZeichen.Value.TryGetValue(name, out char zeichen)) return zeichen;
        // Names of the form uniXXXX with exactly four hex digits map straight to that code point,
        // for example uni00E9 to é.
        if (name.Length == 7 && name.StartsWith("uni", StringComparison.Ordinal)
            && int.TryParse(name.AsSpan(3), System.Globalization.NumberStyles.HexNumber, null, out int wert))
        {
            return (char)wert;
        }
        return null;
    }

    private static readonly Lazy<Dictionary<string, char>> NameZuZeichen = new(BaueNamenZuZeichen);

    private static Dictionary<string, char> BaueNamenZuZeichen()
    {
        var map = new Dictionary<string, char>(StringComparer.Ordinal);
        // Codes run downward, so when a name appears twice the lower code is written last and
        // wins; codes 127–159 are skipped because the ISO table puts accent names there.
        for (int i = 255; i >= 32; i--)
        {
            if (IsoLatin1Namen[i] is { } name && i is < 127 or >= 160) map[name] = (char)i;
        }
        // These fixed entries hold regardless of table position; quoteright and quoteleft sit at
        // 39 and 96 in the table but map to the typographic quotes.
        map["space"] = ' ';
        map["hyphen"] = '-';
        map["quoteright"] = '\u2019';
        map["quoteleft"] = '\u2018';
        string[] weitere =
        [
            "quotesingle '", "grave `", "fi \uFB01", "fl \uFB02", "endash \u2013", "emdash \u2014", "dagger \u2020",
            "daggerdbl \u2021", "bullet \u2022", "ellipsis \u2026", "perthousand \u2030", "quotedblleft \u201C",
            "quotedblright \u201D", "quotesinglbase \u201A", "quotedblbase \u201E", "guilsinglleft \u2039",
            "guilsinglright \u203A", "fraction \u2044", "florin \u0192", "circumflex \u02C6", "tilde \u02DC",
            "breve \u02D8", "dotaccent \u02D9", "ring \u02DA", "hungarumlaut \u02DD", "ogonek \u02DB", "caron \u02C7",
            "Lslash \u0141", "lslash \u0142", "OE \u0152", "oe \u0153", "dotlessi \u0131", "trademark \u2122",
            "Scaron \u0160", "scaron \u0161", "Zcaron \u017D", "zcaron \u017E", "Ydieresis \u0178", "minus \u2212",
            "Euro \u20AC", "acute \u00B4", "dieresis \u00A8", "macron \u00AF", "cedilla \u00B8"
        ];
        // Each entry is a name, a space and one character; [..^2] strips the space and the
        // character, and later entries overwrite earlier ones.
        foreach (string eintrag in weitere) map[eintrag[..^2]] = eintrag[^1];
        return map;
    }

    private static string?[] Kodierungstabelle(string eintraege)
    {
        var namen = new string?[256];
        // Entries have the form code:name,name,…; the names fill consecutive codes starting there,
        // and codes left unlisted stay null.
        foreach (string eintrag in eintraege.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int doppelpunkt = eintrag.IndexOf(':');
            int code = int.Parse(eintrag.AsSpan(0, doppelpunkt), System.Globalization.CultureInfo.InvariantCulture);
            foreach (string name in eintrag[(doppelpunkt + 1)..].Split(',')) namen[code++] = name;
        }
        return namen;
    }

    /// <summary>
    /// Codes 32–126 shared by both encodings; the trailing space separates the last name from the
    /// next segment that is appended.
    /// </summary>
    private const string Ascii =
        "32:space,exclam,quotedbl,numbersign,dollar,percent,ampersand,quoteright,parenleft,parenright,asterisk,plus,comma,hyphen,period,slash," +
        "zero,one,two,three,four,five,six,seven,eight,nine,colon,semicolon,less,equal,greater,question," +
        "at,A,B,C,D,E,F,G,H,I,J,K,L,M,N,O,P,Q,R,S,T,U,V,W,X,Y,Z,bracketleft,backslash,bracketright,asciicircum,underscore," +
        "quoteleft,a,b,c,d,e,f,g,h,i,j,k,l,m,n,o,p,q,r,s,t,u,v,w,x,y,z,braceleft,bar,braceright,asciitilde ";

    /// <summary>Die StandardEncoding der PostScript-Sprache.</summary>
    private static readonly string?[] StandardEncodingNamen = Kodierungstabelle(Ascii +
        "161:exclamdown,cent,sterling,fraction,yen,florin,section,currency,quotesingle,quotedblleft,guillemotleft,guilsinglleft,guilsinglright,fi,fl " +
        "177:endash,dagger,daggerdbl,periodcentered 182:paragraph,bullet,quotesinglbase,quotedblbase,quotedblright,guillemotright,ellipsis,perthousand " +
        "191:questiondown 193:grave,acute,circumflex,tilde,macron,breve,dotaccent,dieresis 202:ring,cedilla 205:hungarumlaut,ogonek,caron,emdash " +
        "225:AE 227:ordfeminine 232:Lslash,Oslash,OE,ordmasculine 241:ae 245:dotlessi 248:lslash,oslash,oe,germandbls");

    /// <summary>Die ISOLatin1Encoding der PostScript-Sprache.</summary>
    private static readonly string?[] IsoLatin1Namen = Kodierungstabelle(Ascii +
        "144:dotlessi,grave,acute,circumflex,tilde,macron,breve,dotaccent,dieresis 154:ring,cedilla 157:hungarumlaut,ogonek,caron," +
        "space,exclamdown,cent,sterling,currency,yen,brokenbar,section,dieresis,copyright,ordfeminine,guillemotleft,logicalnot,hyphen,registered,macron," +
        "degree,plusminus,twosuperior,threesuperior,acute,mu,paragraph,periodcentered,cedilla,onesuperior,ordmasculine,guillemotright,onequarter,onehalf,threequarters,questiondown," +
        "Agrave,Aacute,Acircumflex,Atilde,Adieresis,Aring,AE,Ccedilla,Egrave,Eacute,Ecircumflex,Edieresis,Igrave,Iacute,Icircumflex,Idieresis," +
        "Eth,Ntilde,Ograve,Oacute,Ocircumflex,Otilde,Odieresis,multiply,Oslash,Ugrave,Uacute,Ucircumflex,Udieresis,Yacute,Thorn,germandbls," +
        "agrave,aacute,acircumflex,atilde,adieresis,aring,ae,ccedilla,egrave,eacute,ecircumflex,edieresis,igrave,iacute,icircumflex,idieresis," +
        "eth,ntilde,ograve,oacute,ocircumflex,otilde,odieresis,divide,oslash,ugrave,uacute,ucircumflex,udieresis,yacute,thorn,ydieresis");
}
