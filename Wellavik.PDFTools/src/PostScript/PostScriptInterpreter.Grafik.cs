/*
 * Keeps the graphics state and implements the graphics, colour, matrix, path, painting and page
 * operators, each registered through `D` as a lambda on the interpreter. Coordinates are
 * transformed by the CTM as soon as they enter the path, so the path is held in device space;
 * `currentpoint`, `pathbbox` and `pathforall` map back through the inverse of the CTM in force
 * when they run. Painting snapshots the path, clip list and a device colour into elements on
 * `_elemente`; `showpage` moves them into a rendered page. Colours are stored as a space plus
 * component values and turned into gray, RGB or CMYK only when painted. That conversion may run
 * lookup or tint procedures on the operand stack. `gsave` pushes copies of the whole state onto
 * `_gsStapel`, and entries made by `save` act as a floor for `grestore`.
 */
namespace Wellavik.PDFTools.PostScript;

/// <summary>
/// Der Grafikteil des Auswerters: Grafikzustand, CTM, Pfade in Geraetekoordinaten, Fuellen,
/// Konturieren und Beschneiden, Strichelung, Farbraeume (auch Indexed, Separation, Pattern) und
/// die Seitenausgabe.
/// </summary>
internal sealed partial class PostScriptInterpreter
{
    /// <summary>Der Grafikzustand; der Pfad liegt schon in Geraetekoordinaten vor.</summary>
    private sealed class Grafikzustand
    {
        public PostScriptMatrix Ctm = PostScriptMatrix.Identity;
        public List<PostScriptSubpath> Pfad = [];
        /// <summary>
        /// Current point in device coordinates; null means there is none, which makes relative and
        /// drawing operators raise nocurrentpoint.
        /// </summary>
        public (double X, double Y)? Punkt;
        public List<PostScriptClip> Clips = [];
        /// <summary>
        /// A fresh state paints with DeviceGray 0.
        /// </summary>
        public PostScriptValue Farbraum = new PsName("DeviceGray", false);
        public double[] Farbe = [0];
        /// <summary>
        /// The pattern object chosen by `setcolor` or `setpattern` in a Pattern space; cleared
        /// whenever another space or device colour is set.
        /// </summary>
        public PostScriptValue? Muster;
        public double Linienbreite = 1;
        public double[] Strich = [];
        public double StrichPhase;
        public int Linienende;
        public int Linienverbindung;
        public double Gehrung = 10;
        public double Flachheit = 1;
        public PsDict? Schrift;
        /// <summary>Von <c>save</c> angelegt: <c>grestore</c> geht nicht darueber hinaus.</summary>
        public bool AusSave;
        /// <summary>Nach <c>nulldevice</c>: gemalt wird nichts.</summary>
        public bool Nullgeraet;
        /// <summary>Die mit <c>clipsave</c> gesicherten Beschneidungen.</summary>
        public List<List<PostScriptClip>> ClipStapel = [];

        /// <summary>
        /// `MemberwiseClone` is shallow, so the path, clip list and clip stack get new lists to
        /// keep later edits of one state out of the other. Colour and dash arrays stay shared,
        /// since these operators replace them instead of writing into them. Clip objects and the
        /// saved inner clip lists stay shared as well.
        /// </summary>
        public Grafikzustand Kopie(bool ausSave)
        {
            var kopie = (Grafikzustand)MemberwiseClone();
            kopie.Pfad = KopiePfad(Pfad);
            kopie.Clips = [.. Clips];
            kopie.ClipStapel = [.. ClipStapel];
            kopie.AusSave = ausSave;
            return kopie;
        }
    }

    /// <summary>
    /// The working state; `gsave` pushes copies of it and `grestore` swaps a stored state in.
    /// </summary>
    private Grafikzustand _gs;
    private readonly List<Grafikzustand> _gsStapel = [];
    /// <summary>
    /// Ties each gstate dictionary to a saved state; entries disappear together with the
    /// dictionary.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<PsDict, Grafikzustand> _gstates = new();
    /// <summary>
    /// Elements painted on the current page, in painting order.
    /// </summary>
    private List<PostScriptElement> _elemente;
    /// <summary>
    /// Page width and height used for pages and `clippath` until `setpagedevice` supplies a
    /// positive PageSize.
    /// </summary>
    private double _seitenBreite = 595;
    private double _seitenHoehe = 842;

    /// <summary>
    /// Each subpath becomes a new object with its own segment list, so closing or extending the
    /// copy leaves the original untouched.
    /// </summary>
    private static List<PostScriptSubpath> KopiePfad(List<PostScriptSubpath> pfad)
    {
        var kopie = new List<PostScriptSubpath>(pfad.Count);
        foreach (PostScriptSubpath teil in pfad)
        {
            var neu = new PostScriptSubpath(teil.StartX, teil.StartY) { Closed = teil.Closed };
            neu.Segments.AddRange(teil.Segments);
            kopie.Add(neu);
        }
        return kopie;
    }

    private void RegisterGrafik()
    {
        // Pushes a copy and keeps working on the existing object, so the pushed entry stays as it
        // was.
        D("gsave", p => p._gsStapel.Add(p._gs.Kopie(false)));
        D("grestore", p =>
        {
            // An empty stack makes `grestore` a no-op rather than an error.
            if (p._gsStapel.Count == 0) return;
            Grafikzustand oben = p._gsStapel[^1];
            // A state pushed by `save` is never popped here: the working state becomes a fresh
            // copy of it, so repeated `grestore` keeps returning to the save point.
            if (oben.AusSave)
            {
                p._gs = oben.Kopie(true);
                return;
            }
            p._gs = oben;
            p._gsStapel.RemoveAt(p._gsStapel.Count - 1);
        });
        D("grestoreall", p =>
        {
            // Pops down to the first entry from `save`, without restoring from that entry; with no
            // such entry the bottom entry ends up as the working state. If the top is already a
            // save entry nothing changes.
            while (p._gsStapel.Count > 0 && !p._gsStapel[^1].AusSave)
            {
                p._gs = p._gsStapel[^1];
                p._gsStapel.RemoveAt(p._gsStapel.Count - 1);
            }
        });
        D("initgraphics", p => p.InitGraphics());
        // Ein gstate-Objekt: ein Woerterbuch, zu dem der gesicherte Zustand gemerkt wird.
        D("gstate", p =>
        {
            // A new empty dictionary serves as the handle for the snapshot.
            PsDict objekt = NeuesDict();
            p._gstates.AddOrUpdate(objekt, p._gs.Kopie(false));
            p.Push(objekt);
        });
        D("currentgstate", p =>
        {
            PsDict objekt = p.PopDict();
            // Overwrites any snapshot already tied to the given dictionary.
            p._gstates.AddOrUpdate(objekt, p._gs.Kopie(false));
            p.Push(objekt);
        });
        D("setgstate", p =>
        {
            PsDict objekt = p.PopDict();
            // A dictionary never passed to `gstate` or `currentgstate` has no snapshot and raises
            // typecheck.
            if (!p._gstates.TryGetValue(objekt, out Grafikzustand? zustand)) throw new PsFehler("typecheck", "setgstate");
            // Installs a copy so later changes to the working state do not alter the stored
            // snapshot.
            p._gs = zustand.Kopie(false);
        });
        D("setlinewidth", p => p._gs.Linienbreite = p.PopNum());
        D("currentlinewidth", p => p.Push(p._gs.Linienbreite));
        D("setlinecap", p => p._gs.Linienende = p.PopInt());
        D("currentlinecap", p => p.PushInt(p._gs.Linienende));
        D("setlinejoin", p => p._gs.Linienverbindung = p.PopInt());
        D("currentlinejoin", p => p.PushInt(p._gs.Linienverbindung));
        D("setmiterlimit", p => p._gs.Gehrung = p.PopNum());
        D("currentmiterlimit", p => p.Push(p._gs.Gehrung));
        D("setflat", p => p._gs.Flachheit = p.PopNum());
        D("currentflat", p => p.Push(p._gs.Flachheit));
        // These settings are popped and discarded, and their query operators always report false.
        D("setstrokeadjust", p => p.Pop());
        D("currentstrokeadjust", p => p.Push(false));
        D("setoverprint", p => p.Pop());
        D("currentoverprint", p => p.Push(false));
        D("setsmoothness", p => p.Pop());
        D("setdash", p =>
        {
            // The phase is on top of the array; both are kept in user units and scaled to device
            // units when stroking.
            double phase = p.PopNum();
            p._gs.Strich = Zahlen(p.PopArray());
            p._gs.StrichPhase = phase;
        });
        D("currentdash", p =>
        {
            p.Push(ZahlenFeld(p._gs.Strich));
            p.Push(p._gs.StrichPhase);
        });

        // Farben
        D("setgray", p => p.SetzeFarbe("DeviceGray", [p.PopNum()]));
        D("setrgbcolor", p =>
        {
            // Operands are popped last-first, so blue is taken from the top of the stack.
            double b = p.PopNum(), g = p.PopNum(), r = p.PopNum();
            p.SetzeFarbe("DeviceRGB", [r, g, b]);
        });
        D("setcmykcolor", p =>
        {
            double k = p.PopNum(), y = p.PopNum(), m = p.PopNum(), c = p.PopNum();
            p.SetzeFarbe("DeviceCMYK", [c, m, y, k]);
        });
        D("sethsbcolor", p =>
        {
            double b = p.PopNum(), s = p.PopNum(), h = p.PopNum();
            // The HSB values are converted at once and stored as DeviceRGB.
            p.SetzeFarbe("DeviceRGB", HsbZuRgb(h, s, b));
        });
        D("currentgray", p =>
        {
            double[] f = p.Geraetefarbe();
            // RGB is weighted 0.3/0.59/0.11; CMYK gives 1 minus that weighted CMY plus K, capped
            // at 1. Example: CMYK 0 0 0 0.5 reports 0.5.
            p.Push(f.Length switch
            {
                1 => f[0],
                3 => 0.3 * f[0] + 0.59 * f[1] + 0.11 * f[2],
                _ => 1 - Math.Min(1, 0.3 * f[0] + 0.59 * f[1] + 0.11 * f[2] + f[3])
            });
        });
        D("currentrgbcolor", p =>
        {
            double[] rgb = AlsRgb(p.Geraetefarbe());
            p.Push(rgb[0]);
            p.Push(rgb[1]);
            p.Push(rgb[2]);
        });
        D("currenthsbcolor", p =>
        {
            double[] rgb = AlsRgb(p.Geraetefarbe());
            // Hue comes from the largest channel, is divided by 6 and wrapped into [0,1). Example:
            // RGB 1 0 0.5 gives -0.5, then -0.083, then 0.917. A gray colour gets hue 0, and black
            // gets saturation 0.
            double max = rgb.Max(), min = rgb.Min(), h = 0;
            if (max > min)
            {
                double d = max - min;
                h = max == rgb[0] ? (rgb[1] - rgb[2]) / d : max == rgb[1] ? 2 + (rgb[2] - rgb[0]) / d : 4 + (rgb[0] - rgb[1]) / d;
                h = (h / 6 + 1) % 1;
            }
            p.Push(h);
            p.Push(max == 0 ? 0 : (max - min) / max);
            p.Push(max);
        });
        D("currentcmykcolor", p =>
        {
            double[] f = p.Geraetefarbe();
            // Device CMYK is reported as stored; gray and RGB go through RGB and take black as the
            // smallest of C, M and Y.
            double[] cmyk = f.Length == 4 ? f : AlsCmyk(AlsRgb(f));
            foreach (double wert in cmyk) p.Push(wert);
        });
        D("setcolorspace", p =>
        {
            PostScriptValue raum = p.Pop();
            p._gs.Farbraum = raum;
            p._gs.Muster = null;
            // A new space drops any pattern and starts from that space's initial colour.
            p._gs.Farbe = AnfangsFarbe(raum);
        });
        // A bare name is reported wrapped in a one-element array.
        D("currentcolorspace", p => p.Push(p._gs.Farbraum is PsArray ? p._gs.Farbraum : new PsArray([p._gs.Farbraum], false)));
        D("setcolor", p =>
        {
            if (Familie(p._gs.Farbraum) == "Pattern")
            {
                p._gs.Muster = p.Pop();
                // In `[/Pattern base]` the pattern is on top, with the base space's components
                // below it; a plain Pattern space takes no components.
                int n = p._gs.Farbraum is PsArray { Items.Count: > 1 } a ? Komponenten(a.Items[1]) : 0;
                var farbe = new double[n];
                // Filling from the last index while popping puts the components back in operand
                // order.
                for (int i = n - 1; i >= 0; i--) farbe[i] = p.PopNum();
                p._gs.Farbe = farbe;
                return;
            }
            int anzahl = Komponenten(p._gs.Farbraum);
            var werte = new double[anzahl];
            for (int i = anzahl - 1; i >= 0; i--) werte[i] = p.PopNum();
            p._gs.Farbe = werte;
        });
        D("currentcolor", p =>
        {
            foreach (double wert in p._gs.Farbe) p.Push(wert);
            if (p._gs.Muster is { } muster) p.Push(muster);
        });
        D("setpattern", p =>
        {
            PostScriptValue muster = p.Pop();
            // An uncolored pattern (PaintType 2) used outside a Pattern space pops components for
            // the current space and makes it the base of a new `[/Pattern base]` space.
            if (muster is PsPattern { PaintType: 2 } && Familie(p._gs.Farbraum) != "Pattern")
            {
                PostScriptValue unten = p._gs.Farbraum;
                int n = Komponenten(unten);
                var farbe = new double[n];
                for (int i = n - 1; i >= 0; i--) farbe[i] = p.PopNum();
                p._gs.Farbraum = new PsArray([new PsName("Pattern", false), unten], false);
                p._gs.Farbe = farbe;
            }
            else if (Familie(p._gs.Farbraum) != "Pattern")
            {
                p._gs.Farbraum = new PsName("Pattern", false);
                p._gs.Farbe = [];
            }
            p._gs.Muster = muster;
        });
        D("makepattern", p =>
        {
            PsArray matrix = p.PopArray();
            PsDict dict = p.PopDict();
            // The pattern matrix is combined with the CTM in force now, so later CTM changes do
            // not move the pattern.
            PostScriptMatrix m = AlsMatrix(matrix).Then(p._gs.Ctm);
            double[] bbox = Zahlen(Hole(dict, "BBox"));
            // The entries are copied into a new dictionary, so later changes to the caller's
            // dictionary do not reach the pattern.
            var kopie = new PsDict(new Dictionary<string, PostScriptValue>(dict.Entries, StringComparer.Ordinal));
            // Missing values get fallbacks: an empty procedure, a zero BBox unless exactly four
            // numbers are given, steps 0 and PaintType 1.
            p.Push(new PsPattern(kopie,
                Hole(dict, "PaintProc") as PsArray ?? new PsArray([], true),
                bbox.Length == 4 ? bbox : [0, 0, 0, 0],
                Zahl(Hole(dict, "XStep"), 0),
                Zahl(Hole(dict, "YStep"), 0),
                m,
                (int)Zahl(Hole(dict, "PaintType"), 1)));
        });

        // Matrizen
        D("matrix", p => p.Push(ZahlenFeld(1, 0, 0, 1, 0, 0)));
        D("identmatrix", p => p.Push(p.FuelleMatrix(p.PopArray(), PostScriptMatrix.Identity)));
        D("currentmatrix", p => p.Push(p.FuelleMatrix(p.PopArray(), p._gs.Ctm)));
        // The default matrix is the identity, the same CTM that `initgraphics` starts from.
        D("defaultmatrix", p => p.Push(p.FuelleMatrix(p.PopArray(), PostScriptMatrix.Identity)));
        D("setmatrix", p => p._gs.Ctm = AlsMatrix(p.PopArray()));
        D("initmatrix", p => p._gs.Ctm = PostScriptMatrix.Identity);
        D("translate", p => p.Wandle((x, y) => PostScriptMatrix.Translate(x, y)));
        D("scale", p => p.Wandle((x, y) => PostScriptMatrix.Scale(x, y)));
        D("rotate", p =>
        {
            // With a matrix operand on top the rotation only fills that matrix and pushes it; the
            // CTM is untouched.
            if (p.Peek() is PsArray)
            {
                PsArray ziel = p.PopArray();
                p.Push(p.FuelleMatrix(ziel, PostScriptMatrix.Rotate(p.PopNum())));
                return;
            }
            // New transforms are put in front of the CTM through `Then`, as `concat`, `translate`
            // and `scale` do.
            p._gs.Ctm = PostScriptMatrix.Rotate(p.PopNum()).Then(p._gs.Ctm);
        });
        D("concat", p => p._gs.Ctm = AlsMatrix(p.PopArray()).Then(p._gs.Ctm));
        D("concatmatrix", p =>
        {
            PsArray ziel = p.PopArray();
            PostScriptMatrix b = AlsMatrix(p.PopArray());
            PostScriptMatrix a = AlsMatrix(p.PopArray());
            // Operands are popped target, then second, then first; the target receives
            // first.Then(second).
            p.Push(p.FuelleMatrix(ziel, a.Then(b)));
        });
        D("invertmatrix", p =>
        {
            PsArray ziel = p.PopArray();
            PostScriptMatrix m = AlsMatrix(p.PopArray());
            p.Push(p.FuelleMatrix(ziel, p.Invertiere(m)));
        });
        // An optional matrix on top replaces the CTM; the `d` variants use only the linear part,
        // so distances ignore translation.
        D("transform", p => p.Punktwandlung((m, x, y) => m.Apply(x, y)));
        D("itransform", p => p.Punktwandlung((m, x, y) => p.Invertiere(m).Apply(x, y)));
        D("dtransform", p => p.Punktwandlung((m, x, y) => Linear(m).Apply(x, y)));
        D("idtransform", p => p.Punktwandlung((m, x, y) => Linear(p.Invertiere(m)).Apply(x, y)));

        // Pfade
        D("newpath", p => p.NeuerPfad());
        D("moveto", p =>
        {
            double y = p.PopNum(), x = p.PopNum();
            // The point is transformed at once, so later CTM changes leave the existing path where
            // it is.
            p.MoveTo(p._gs.Ctm.Apply(x, y));
        });
        D("rmoveto", p =>
        {
            double dy = p.PopNum(), dx = p.PopNum();
            // `Relativ` needs a current point and raises nocurrentpoint for this operator without
            // one.
            p.MoveTo(p.Relativ(dx, dy, "rmoveto"));
        });
        D("lineto", p =>
        {
            double y = p.PopNum(), x = p.PopNum();
            p.LineTo(p._gs.Ctm.Apply(x, y), "lineto");
        });
        D("rlineto", p =>
        {
            double dy = p.PopNum(), dx = p.PopNum();
            p.LineTo(p.Relativ(dx, dy, "rlineto"), "rlineto");
        });
        D("curveto", p =>
        {
            // The six operands are popped last-first, so the end point comes from the top of the
            // stack.
            double y3 = p.PopNum(), x3 = p.PopNum(), y2 = p.PopNum(), x2 = p.PopNum(), y1 = p.PopNum(), x1 = p.PopNum();
            p.CurveTo(p._gs.Ctm.Apply(x1, y1), p._gs.Ctm.Apply(x2, y2), p._gs.Ctm.Apply(x3, y3), "curveto");
        });
        D("rcurveto", p =>
        {
            double y3 = p.PopNum(), x3 = p.PopNum(), y2 = p.PopNum(), x2 = p.PopNum(), y1 = p.PopNum(), x1 = p.PopNum();
            p.CurveTo(p.Relativ(x1, y1, "rcurveto"), p.Relativ(x2, y2, "rcurveto"), p.Relativ(x3, y3, "rcurveto"), "rcurveto");
        });
        D("arc", p => p.Bogen(false));
        D("arcn", p => p.Bogen(true));
        D("arct", p => p.Bogentangente(false));
        D("arcto", p => p.Bogentangente(true));
        D("closepath", p => p.SchliessePfad());
        D("currentpoint", p =>
        {
            (double X, double Y) punkt = p._gs.Punkt ?? throw new PsFehler("nocurrentpoint", "currentpoint");
            (double x, double y) = p.Invertiere(p._gs.Ctm).Apply(punkt.X, punkt.Y);
            p.Push(x);
            p.Push(y);
        });
        D("pathbbox", p =>
        {
            // Each corner is mapped to user space separately. Control points count as corners, so
            // the box can extend beyond the drawn curve. An empty path raises nocurrentpoint.
            if (p._gs.Pfad.Count == 0) throw new PsFehler("nocurrentpoint", "pathbbox");
            PostScriptMatrix inv = p.Invertiere(p._gs.Ctm);
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach ((double X, double Y) punkt in Eckpunkte(p._gs.Pfad))
            {
                (double x, double y) = inv.Apply(punkt.X, punkt.Y);
                x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
            }
            p.Push(x0); p.Push(y0); p.Push(x1); p.Push(y1);
        });
        D("flattenpath", p =>
        {
            p._gs.Pfad = p._gs.Pfad.Select(teil =>
            {
                var flach = new PostScriptSubpath(teil.StartX, teil.StartY) { Closed = teil.Closed };
                // `Skip(1)` drops the start point that `Polygon` repeats. A closed subpath keeps
                // its flag and gains a final line back to its start.
                foreach ((double X, double Y) punkt in Polygon(teil).Skip(1)) flach.Segments.Add(PostScriptSegment.Line(punkt.X, punkt.Y));
                return flach;
            }).ToList();
        });
        D("reversepath", p =>
        {
            // Iterates over an array snapshot while the list is rewritten in place; `IndexOf`
            // finds each subpath's slot.
            foreach (PostScriptSubpath teil in p._gs.Pfad.ToArray())
            {
                int i = p._gs.Pfad.IndexOf(teil);
                p._gs.Pfad[i] = Umgekehrt(teil);
            }
        });
        D("strokepath", p => p.Konturpfad());
        D("clippath", p =>
        {
            p.NeuerPfad();
            // Ignores the clip list and makes the whole page rectangle, in device units, the
            // current path.
            p.Rechteck(0, 0, p._seitenBreite, p._seitenHoehe, PostScriptMatrix.Identity);
        });
        D("pathforall", p =>
        {
            // The close procedure is on top, then curve, line and move.
            PsArray schliessen = p.PopProc(), kurve = p.PopProc(), linie = p.PopProc(), bewegen = p.PopProc();
            PostScriptMatrix inv = p.Invertiere(p._gs.Ctm);
            void Punkt(double x, double y)
            {
                (double ux, double uy) = inv.Apply(x, y);
                p.Push(ux);
                p.Push(uy);
            }
            try
            {
                // Walks a copy so procedures that change the path do not disturb the loop; every
                // point is converted with the inverse CTM taken at the start.
                foreach (PostScriptSubpath teil in KopiePfad(p._gs.Pfad))
                {
                    Punkt(teil.StartX, teil.StartY);
                    p.FuehreProzedurAus(bewegen);
                    foreach (PostScriptSegment seg in teil.Segments)
                    {
                        if (seg.IsCurve)
                        {
                            Punkt(seg.X1, seg.Y1); Punkt(seg.X2, seg.Y2); Punkt(seg.X, seg.Y);
                            p.FuehreProzedurAus(kurve);
                        }
                        else
                        {
                            Punkt(seg.X, seg.Y);
                            p.FuehreProzedurAus(linie);
                        }
                    }
                    if (teil.Closed) p.FuehreProzedurAus(schliessen);
                }
            }
            catch (ExitSignal)
            {
            }
        });

        // Malen
        D("fill", p => p.Fuelle(PostScriptPaint.Fill));
        D("eofill", p => p.Fuelle(PostScriptPaint.EoFill));
        D("stroke", p => p.Konturiere());
        D("clip", p => p.Beschneide(false));
        D("eoclip", p => p.Beschneide(true));
        D("initclip", p => p._gs.Clips = []);
        // Pushes a copy of the clip list; `cliprestore` with an empty stack does nothing.
        D("clipsave", p => p._gs.ClipStapel.Add([.. p._gs.Clips]));
        D("cliprestore", p =>
        {
            if (p._gs.ClipStapel.Count == 0) return;
            p._gs.Clips = p._gs.ClipStapel[^1];
            p._gs.ClipStapel.RemoveAt(p._gs.ClipStapel.Count - 1);
        });
        D("nulldevice", p =>
        {
            // The flag makes `Male` drop every element. It is copied by `gsave` and cleared by
            // `initgraphics`, which builds a new state.
            p._gs.Nullgeraet = true;
            p._gs.Ctm = PostScriptMatrix.Identity;
            p._gs.Clips = [];
        });
        D("execform", p =>
        {
            PsDict form = p.PopDict();
            // A form without a PaintProc array raises undefined; BBox and Matrix are optional.
            PsArray proc = Hole(form, "PaintProc") as PsArray ?? throw new PsFehler("undefined", "PaintProc");
            double[] box = Zahlen(Hole(form, "BBox"));
            p.ImEigenenZustand(() =>
            {
                // The form matrix is applied before the BBox clip, so the box is in form space.
                if (Hole(form, "Matrix") is PsArray matrix) p._gs.Ctm = AlsMatrix(matrix).Then(p._gs.Ctm);
                if (box.Length == 4)
                {
                    p.NeuerPfad();
                    // BBox holds corners; width and height are their differences.
                    p.Rechteck(box[0], box[1], box[2] - box[0], box[3] - box[1], p._gs.Ctm);
                    p._gs.Clips.Add(new PostScriptClip(KopiePfad(p._gs.Pfad), false));
                }
                p.NeuerPfad();
                // The form dictionary is pushed as the operand its PaintProc receives.
                p.Push(form);
                p.FuehreProzedurAus(proc);
            });
        });
        D("rectfill", p => p.Rechtecke(() => p.Fuelle(PostScriptPaint.Fill)));
        D("rectstroke", p =>
        {
            // A six-element array on top with a number, array or string below it is taken as a
            // matrix followed by the rectangle operands.
            if (p.Peek() is PsArray { Items.Count: 6 } && p._ops.Count >= 2 && p.Peek(1) is PsInt or PsReal or PsArray or PsString)
            {
                PostScriptMatrix m = AlsMatrix(p.PopArray());
                PostScriptMatrix alt = p._gs.Ctm;
                p.Rechtecke(() =>
                {
                    // The rectangles are already in device space, so the swapped-in CTM only
                    // changes how the line width and dashes are scaled.
                    p._gs.Ctm = m.Then(alt);
                    p.Konturiere();
                    p._gs.Ctm = alt;
                });
                return;
            }
            p.Rechtecke(p.Konturiere);
        });
        D("rectclip", p => p.Rechtecke(() =>
        {
            // Each call adds the whole rectangle path as one nonzero clip entry.
            p._gs.Clips.Add(new PostScriptClip(KopiePfad(p._gs.Pfad), false));
            p.NeuerPfad();
        }, true));
        D("erasepage", p => p._elemente.Clear());

        // Seiten
        D("showpage", p =>
        {
            p.GibSeiteAus();
            // The page is emitted first, then the state is reset, keeping only the font.
            p.InitGraphics();
        });
        // Copies the elements into a page without clearing them, so the next page starts with the
        // same marks.
        D("copypage", p => p._seiten.Add(new PostScriptRenderedPage(p._seitenBreite, p._seitenHoehe, p._elemente.ToArray())));
        D("setpagedevice", p =>
        {
            PsDict dict = p.PopDict();
            double[] groesse = Zahlen(Hole(dict, "PageSize"));
            // The size changes only if both dimensions are positive, but the page is cleared in
            // every case.
            if (groesse.Length >= 2 && groesse[0] > 0 && groesse[1] > 0)
            {
                p._seitenBreite = groesse[0];
                p._seitenHoehe = groesse[1];
            }
            // Wie beim Einrichten eines Geraets: die Seite wird geloescht, der Grafikzustand neu gesetzt.
            p._elemente.Clear();
            p.InitGraphics();
        });
        D("currentpagedevice", p =>
        {
            // Builds a new dictionary on each call, holding only PageSize.
            PsDict dict = NeuesDict();
            dict.Entries["PageSize"] = ZahlenFeld(p._seitenBreite, p._seitenHoehe);
            p.Push(dict);
        });
    }

    /// <summary>Wie <c>gsave</c> … <c>grestore</c> um die Aktion, auch wenn sie mit einem Fehler endet.</summary>
    private void ImEigenenZustand(Action aktion)
    {
        // Remembers the stack depth. The cleanup restores the entry saved at that depth and drops
        // anything the action left above it. Example: at depth 2, this push makes depth 3; two
        // `gsave` calls inside bring it to 5, and the cleanup restores entry 2 and removes three
        // entries. If the action popped below that depth, nothing is restored.
        _gsStapel.Add(_gs.Kopie(false));
        int tiefe = _gsStapel.Count;
        try
        {
            aktion();
        }
        finally
        {
            if (_gsStapel.Count >= tiefe)
            {
                _gs = _gsStapel[tiefe - 1];
                _gsStapel.RemoveRange(tiefe - 1, _gsStapel.Count - tiefe + 1);
            }
        }
    }

    /// <summary>Beschneidet auf den aktuellen Pfad; ein leerer Pfad laesst nichts mehr durch.</summary>
    private void Beschneide(bool geradeUngerade)
    {
        // An empty path becomes a single empty subpath at the origin, which encloses no area; the
        // current path itself is not cleared.
        List<PostScriptSubpath> pfad = _gs.Pfad.Count > 0 ? KopiePfad(_gs.Pfad) : [new PostScriptSubpath(0, 0)];
        _gs.Clips.Add(new PostScriptClip(pfad, geradeUngerade));
    }

    private void Male(PostScriptElement element)
    {
        // Painting after `nulldevice` is discarded here, in one place for all operators.
        if (!_gs.Nullgeraet) _elemente.Add(element);
    }

    private void InitGraphics()
    {
        PsDict? schrift = _gs.Schrift;
        // Every setting returns to its default; only the current font carries over, and the
        // `gsave` stack is untouched.
        _gs = new Grafikzustand { Schrift = schrift };
    }

    private void GibSeiteAus()
    {
        _seiten.Add(new PostScriptRenderedPage(_seitenBreite, _seitenHoehe, _elemente.ToArray()));
        // A new list starts the next page; the emitted page holds its own array.
        _elemente = [];
    }

    // ------------------------------------------------------------------
    //  Matrizen
    // ------------------------------------------------------------------

    private static PostScriptMatrix AlsMatrix(PsArray feld)
    {
        double[] m = Zahlen(feld);
        // Anything other than exactly six numbers raises rangecheck.
        if (m.Length != 6) throw new PsFehler("rangecheck", "matrix");
        return new PostScriptMatrix(m[0], m[1], m[2], m[3], m[4], m[5]);
    }

    private PsArray FuelleMatrix(PsArray ziel, PostScriptMatrix m)
    {
        // Writes the six values into the caller's array in place and returns that same array so it
        // can be pushed.
        IList<PostScriptValue> z = Schreibbar(ziel);
        if (z.Count != 6) throw new PsFehler("rangecheck", "matrix");
        z[0] = new PsReal(m.A); z[1] = new PsReal(m.B); z[2] = new PsReal(m.C);
        z[3] = new PsReal(m.D); z[4] = new PsReal(m.E); z[5] = new PsReal(m.F);
        return ziel;
    }

    private PostScriptMatrix Invertiere(PostScriptMatrix m)
    {
        try
        {
            // Every caller gets undefinedresult for a matrix that cannot be inverted, reported
            // under invertmatrix.
            return m.Invert();
        }
        catch (InvalidDataException)
        {
            throw new PsFehler("undefinedresult", "invertmatrix");
        }
    }

    /// <summary>
    /// Drops the translation so only scaling, rotation and skew remain.
    /// </summary>
    private static PostScriptMatrix Linear(PostScriptMatrix m) => new(m.A, m.B, m.C, m.D, 0, 0);

    /// <summary><c>translate</c>/<c>scale</c>: mit Matrix-Operand wird diese gefuellt, sonst die CTM geaendert.</summary>
    private void Wandle(Func<double, double, PostScriptMatrix> bau)
    {
        if (Peek() is PsArray)
        {
            PsArray ziel = PopArray();
            // With a matrix operand the order is matrix, y, x; without it the CTM is changed
            // instead.
            double y = PopNum(), x = PopNum();
            Push(FuelleMatrix(ziel, bau(x, y)));
            return;
        }
        double ty = PopNum(), tx = PopNum();
        _gs.Ctm = bau(tx, ty).Then(_gs.Ctm);
    }

    private void Punktwandlung(Func<PostScriptMatrix, double, double, (double, double)> wandlung)
    {
        PostScriptMatrix m = _gs.Ctm;
        if (Peek() is PsArray)
        {
            m = AlsMatrix(PopArray());
        }
        double y = PopNum(), x = PopNum();
        (double rx, double ry) = wandlung(m, x, y);
        Push(rx);
        Push(ry);
    }

    // ------------------------------------------------------------------
    //  Pfade
    // ------------------------------------------------------------------

    private void NeuerPfad()
    {
        _gs.Pfad = [];
        _gs.Punkt = null;
    }

    private void MoveTo((double X, double Y) punkt)
    {
        // A trailing subpath with no segments that is not closed is replaced, so `0 0 moveto 10 10
        // moveto` leaves one subpath at the second point.
        if (_gs.Pfad.Count > 0 && _gs.Pfad[^1].Segments.Count == 0 && !_gs.Pfad[^1].Closed)
        {
            _gs.Pfad.RemoveAt(_gs.Pfad.Count - 1);
        }
        _gs.Pfad.Add(new PostScriptSubpath(punkt.X, punkt.Y));
        _gs.Punkt = punkt;
    }

    private PostScriptSubpath OffenerTeil(string befehl)
    {
        (double X, double Y) punkt = _gs.Punkt ?? throw new PsFehler("nocurrentpoint", befehl);
        // After `closepath`, or on an empty path, drawing starts a new subpath at the current
        // point, which after `closepath` is the closed subpath's start.
        if (_gs.Pfad.Count == 0 || _gs.Pfad[^1].Closed)
        {
            _gs.Pfad.Add(new PostScriptSubpath(punkt.X, punkt.Y));
        }
        return _gs.Pfad[^1];
    }

    private void LineTo((double X, double Y) punkt, string befehl)
    {
        OffenerTeil(befehl).Segments.Add(PostScriptSegment.Line(punkt.X, punkt.Y));
        _gs.Punkt = punkt;
    }

    private void CurveTo((double X, double Y) a, (double X, double Y) b, (double X, double Y) c, string befehl)
    {
        OffenerTeil(befehl).Segments.Add(PostScriptSegment.Curve(a.X, a.Y, b.X, b.Y, c.X, c.Y));
        _gs.Punkt = c;
    }

    private (double X, double Y) Relativ(double dx, double dy, string befehl)
    {
        (double X, double Y) punkt = _gs.Punkt ?? throw new PsFehler("nocurrentpoint", befehl);
        (double x, double y) = Linear(_gs.Ctm).Apply(dx, dy);
        // Only the linear part of the CTM applies to the offset. Example: with a CTM scaling by 2,
        // `5 0 rlineto` from device point (10,10) gives (20,10).
        return (punkt.X + x, punkt.Y + y);
    }

    private void SchliessePfad()
    {
        // Does nothing on an empty or already closed path; otherwise the current point moves to
        // the subpath's start.
        if (_gs.Pfad.Count == 0 || _gs.Pfad[^1].Closed) return;
        PostScriptSubpath teil = _gs.Pfad[^1];
        teil.Closed = true;
        _gs.Punkt = (teil.StartX, teil.StartY);
    }

    private void Bogen(bool gegenUhrzeiger)
    {
        double ende = PopNum(), anfang = PopNum(), r = PopNum(), y = PopNum(), x = PopNum();
        if (gegenUhrzeiger)
        {
            while (ende > anfang) ende -= 360;
        }
        else
        {
            while (ende < anfang) ende += 360;
        }
        // Control points are computed in user space and then transformed, so a non-uniform CTM
        // yields an ellipse.
        double a0 = anfang * Math.PI / 180, a1 = ende * Math.PI / 180;
        PostScriptMatrix ctm = _gs.Ctm;
        (double X, double Y) start = ctm.Apply(x + r * Math.Cos(a0), y + r * Math.Sin(a0));
        // With no current point the arc begins with a move; otherwise a line joins the current
        // point to the arc start.
        if (_gs.Punkt is null) MoveTo(start);
        else LineTo(start, "arc");
        // Splits the sweep into pieces of at most 90°. Example: 270° gives 3 pieces. The small
        // tolerance keeps exact multiples of 90° from gaining an extra piece, and a zero sweep
        // still yields one curve.
        int stuecke = Math.Max(1, (int)Math.Ceiling(Math.Abs(a1 - a0) / (Math.PI / 2) - 1e-9));
        double schritt = (a1 - a0) / stuecke;
        for (int i = 0; i < stuecke; i++)
        {
            double t0 = a0 + i * schritt, t1 = t0 + schritt;
            // 4/3·tan(θ/4) is the control-point distance for a cubic Bézier that approximates a
            // circular arc of angle θ on the unit circle.
            double k = 4.0 / 3.0 * Math.Tan((t1 - t0) / 4);
            CurveTo(
                ctm.Apply(x + r * (Math.Cos(t0) - k * Math.Sin(t0)), y + r * (Math.Sin(t0) + k * Math.Cos(t0))),
                ctm.Apply(x + r * (Math.Cos(t1) + k * Math.Sin(t1)), y + r * (Math.Sin(t1) - k * Math.Cos(t1))),
                ctm.Apply(x + r * Math.Cos(t1), y + r * Math.Sin(t1)), "arc");
        }
    }

    private void Bogentangente(bool mitErgebnis)
    {
        double r = PopNum(), y2 = PopNum(), x2 = PopNum(), y1 = PopNum(), x1 = PopNum();
        (double X, double Y) punkt = _gs.Punkt ?? throw new PsFehler("nocurrentpoint", "arct");
        PostScriptMatrix ctm = _gs.Ctm;
        (double x0, double y0) = Invertiere(ctm).Apply(punkt.X, punkt.Y);
        double ux = x0 - x1, uy = y0 - y1, vx = x2 - x1, vy = y2 - y1;
        double lu = Math.Sqrt(ux * ux + uy * uy), lv = Math.Sqrt(vx * vx + vy * vy);
        double kreuz = ux * vy - uy * vx;
        // A zero-length leg, collinear legs or a zero radius give just a line to the corner;
        // `arcto` then reports the corner twice.
        if (lu == 0 || lv == 0 || Math.Abs(kreuz) < 1e-12 || r == 0)
        {
            LineTo(ctm.Apply(x1, y1), "arct");
            if (mitErgebnis) { Push(x1); Push(y1); Push(x1); Push(y1); }
            return;
        }
        ux /= lu; uy /= lu; vx /= lv; vy /= lv;
        double cos = ux * vx + uy * vy;
        double halb = Math.Acos(Math.Clamp(cos, -1, 1)) / 2;
        // Tangent points lie r/tan(half angle) from the corner. Example: for a right angle the
        // half angle is 45°, so both lie r away.
        double abstand = r / Math.Tan(halb);
        double tx1 = x1 + ux * abstand, ty1 = y1 + uy * abstand;
        double tx2 = x1 + vx * abstand, ty2 = y1 + vy * abstand;
        LineTo(ctm.Apply(tx1, ty1), "arct");
        // The arc spans π minus the corner angle; its control points are pulled back from the
        // tangent points toward the corner.
        double winkel = Math.PI - 2 * halb;
        double k = 4.0 / 3.0 * Math.Tan(winkel / 4) * r;
        CurveTo(ctm.Apply(tx1 - ux * k, ty1 - uy * k), ctm.Apply(tx2 - vx * k, ty2 - vy * k), ctm.Apply(tx2, ty2), "arct");
        if (mitErgebnis) { Push(tx1); Push(ty1); Push(tx2); Push(ty2); }
    }

    private void Rechteck(double x, double y, double b, double h, PostScriptMatrix m)
    {
        // The four corners pass through the given matrix and the subpath is closed.
        MoveTo(m.Apply(x, y));
        LineTo(m.Apply(x + b, y), "re");
        LineTo(m.Apply(x + b, y + h), "re");
        LineTo(m.Apply(x, y + h), "re");
        SchliessePfad();
    }

    /// <summary>Die Rechteck-Operatoren: vier Zahlen, ein Zahlenfeld oder eine Zeichenkette (kodierte Zahlen).</summary>
    private void Rechtecke(Action malen, bool clip = false)
    {
        var zahlen = new List<double>();
        PostScriptValue oben = Pop();
        // An array or encoded string can hold several rectangles; numbers beyond the last full
        // group of four are ignored.
        if (oben is PsArray feld) zahlen.AddRange(Zahlen(feld));
        else if (oben is PsString s) zahlen.AddRange(KodierteZahlen(s.Value));
        else
        {
            double h = oben.AsNumber ?? throw new PsFehler("typecheck", "rectfill");
            double b = PopNum(), y = PopNum(), x = PopNum();
            zahlen.AddRange([x, y, b, h]);
        }
        // The previous current path is discarded before the rectangles are built.
        NeuerPfad();
        for (int i = 0; i + 3 < zahlen.Count; i += 4)
        {
            Rechteck(zahlen[i], zahlen[i + 1], zahlen[i + 2], zahlen[i + 3], _gs.Ctm);
        }
        if (clip)
        {
            malen();
            return;
        }
        // After painting, the path is restored from the snapshot and then cleared, so the path is
        // empty on return in both branches.
        Grafikzustand gespeichert = _gs.Kopie(false);
        malen();
        _gs.Pfad = gespeichert.Pfad;
        _gs.Punkt = gespeichert.Punkt;
        NeuerPfad();
    }

    /// <summary>Zahlen in der binaer kodierten Form (homogenes Zahlenfeld, Tokentyp 149).</summary>
    private static IEnumerable<double> KodierteZahlen(byte[] daten)
    {
        // The header is the tag byte, a representation byte and a two-byte count. Below 128 the
        // representation means big-endian, from 128 on little-endian. Its value mod 128 picks the
        // number form.
        if (daten.Length < 4 || daten[0] != 149) throw new PsFehler("typecheck", "encoded number string");
        int art = daten[1];
        bool big = art < 128;
        int rep = art % 128;
        int anzahl = big ? daten[2] << 8 | daten[3] : daten[3] << 8 | daten[2];
        int pos = 4;
        for (int i = 0; i < anzahl; i++)
        {
            if (rep <= 31)
            {
                // Values 0–31 mean 32-bit fixed point with that many fraction bits. Example:
                // representation 16 and bytes 00 01 80 00 give 98304/65536 = 1.5.
                int wert = big ? daten[pos] << 24 | daten[pos + 1] << 16 | daten[pos + 2] << 8 | daten[pos + 3]
                    : daten[pos + 3] << 24 | daten[pos + 2] << 16 | daten[pos + 1] << 8 | daten[pos];
                pos += 4;
                yield return wert / Math.Pow(2, rep);
            }
            else if (rep is >= 32 and <= 47)
            {
                // Values 32–47 mean 16-bit fixed point with rep−32 fraction bits.
                short wert = (short)(big ? daten[pos] << 8 | daten[pos + 1] : daten[pos + 1] << 8 | daten[pos]);
                pos += 2;
                yield return wert / Math.Pow(2, rep - 32);
            }
            else
            {
                byte[] b = daten[pos..(pos + 4)];
                // Any other value reads a 4-byte float, reversing the bytes when the data's byte
                // order differs from the machine's.
                if (big == BitConverter.IsLittleEndian) Array.Reverse(b);
                pos += 4;
                yield return BitConverter.ToSingle(b);
            }
        }
    }

    /// <summary>
    /// Yields every subpath start, every control point and every end point, in path order.
    /// </summary>
    private static IEnumerable<(double X, double Y)> Eckpunkte(IEnumerable<PostScriptSubpath> pfad)
    {
        foreach (PostScriptSubpath teil in pfad)
        {
            yield return (teil.StartX, teil.StartY);
            foreach (PostScriptSegment seg in teil.Segments)
            {
                if (seg.IsCurve)
                {
                    yield return (seg.X1, seg.Y1);
                    yield return (seg.X2, seg.Y2);
                }
                yield return (seg.X, seg.Y);
            }
        }
    }

    /// <summary>Die Punkte eines Teilpfads, Kurven in kurze Strecken zerlegt (in Geraetekoordinaten).</summary>
    private static List<(double X, double Y)> Polygon(PostScriptSubpath teil)
    {
        var punkte = new List<(double X, double Y)> { (teil.StartX, teil.StartY) };
        foreach (PostScriptSegment seg in teil.Segments)
        {
            (double x0, double y0) = punkte[^1];
            if (!seg.IsCurve)
            {
                punkte.Add((seg.X, seg.Y));
                continue;
            }
            double laenge = Math.Abs(seg.X1 - x0) + Math.Abs(seg.Y1 - y0) + Math.Abs(seg.X2 - seg.X1) + Math.Abs(seg.Y2 - seg.Y1)
                + Math.Abs(seg.X - seg.X2) + Math.Abs(seg.Y - seg.Y2);
            // The step count is half the control polygon's Manhattan length, clamped to 4–64.
            // Example: length 30 gives 15 steps, 4 gives 4 and 500 gives 64.
            int schritte = Math.Clamp((int)Math.Ceiling(laenge / 2), 4, 64);
            for (int i = 1; i <= schritte; i++)
            {
                // Samples the cubic Bézier in Bernstein form; sampling starts at step 1 because
                // the start point is already in the list.
                double t = (double)i / schritte, u = 1 - t;
                punkte.Add((u * u * u * x0 + 3 * u * u * t * seg.X1 + 3 * u * t * t * seg.X2 + t * t * t * seg.X,
                    u * u * u * y0 + 3 * u * u * t * seg.Y1 + 3 * u * t * t * seg.Y2 + t * t * t * seg.Y));
            }
        }
        // A closed subpath ends with its start point again, so the closing edge becomes an
        // ordinary last edge.
        if (teil.Closed) punkte.Add((teil.StartX, teil.StartY));
        return punkte;
    }

    /// <summary>
    /// <c>strokepath</c>: ersetzt den Pfad durch den Umriss seiner Kontur, aus einem Viereck je Strecke
    /// und runden Verbindungen, alle gleich orientiert, so dass die Nonzero-Regel ihre Vereinigung fuellt.
    /// </summary>
    private void Konturpfad()
    {
        // Half of the device line width, with the full width at least 0.1; line cap, join and dash
        // settings are not consulted here.
        double halb = Math.Max(_gs.Linienbreite * _gs.Ctm.ScaleMagnitude, 0.1) / 2;
        var umriss = new List<PostScriptSubpath>();
        void Vieleck(List<(double X, double Y)> ecken)
        {
            double flaeche = 0;
            for (int i = 0; i < ecken.Count; i++)
            {
                (double ax, double ay) = ecken[i];
                (double bx, double by) = ecken[(i + 1) % ecken.Count];
                // Twice the signed area by the shoelace sum; polygons with negative area are
                // reversed so all pieces share one orientation.
                flaeche += ax * by - bx * ay;
            }
            if (flaeche < 0) ecken.Reverse();
            var teil = new PostScriptSubpath(ecken[0].X, ecken[0].Y) { Closed = true };
            foreach ((double X, double Y) ecke in ecken.Skip(1)) teil.Segments.Add(PostScriptSegment.Line(ecke.X, ecke.Y));
            umriss.Add(teil);
        }
        void Kreis(double x, double y)
        {
            var ecken = new List<(double X, double Y)>();
            // A 16-sided polygon approximates the round join.
            for (int i = 0; i < 16; i++) ecken.Add((x + halb * Math.Cos(i * Math.PI / 8), y + halb * Math.Sin(i * Math.PI / 8)));
            Vieleck(ecken);
        }
        foreach (PostScriptSubpath teil in _gs.Pfad)
        {
            List<(double X, double Y)> punkte = Polygon(teil);
            for (int i = 1; i < punkte.Count; i++)
            {
                (double x0, double y0) = punkte[i - 1];
                (double x1, double y1) = punkte[i];
                double dx = x1 - x0, dy = y1 - y0, laenge = Math.Sqrt(dx * dx + dy * dy);
                // Zero-length edges are skipped, which avoids dividing by zero.
                if (laenge == 0) continue;
                // The offset is the unit normal (−dy, dx) times the half width. Example: edge
                // (0,0)–(10,0) with half width 1 gives corners (0,1), (10,1), (10,−1), (0,−1).
                double nx = -dy / laenge * halb, ny = dx / laenge * halb;
                Vieleck([(x0 + nx, y0 + ny), (x1 + nx, y1 + ny), (x1 - nx, y1 - ny), (x0 - nx, y0 - ny)]);
                // A round join goes on every inner vertex and, for closed subpaths, also on the
                // last one, where the edge meets the start; open ends get no cap.
                if (i < punkte.Count - 1 || teil.Closed) Kreis(x1, y1);
            }
        }
        _gs.Pfad = umriss;
        // The current point becomes the start of the last outline piece, or none if the path
        // produced no outline.
        _gs.Punkt = umriss.Count > 0 ? (umriss[^1].StartX, umriss[^1].StartY) : null;
    }

    private static PostScriptSubpath Umgekehrt(PostScriptSubpath teil)
    {
        var punkte = new List<(double X, double Y)> { (teil.StartX, teil.StartY) };
        foreach (PostScriptSegment seg in teil.Segments) punkte.Add((seg.X, seg.Y));
        // The reversed subpath starts at the old end. Each segment runs back to the previous end
        // point, and curves swap their control points. Example: A, line to B, curve (c1,c2) to C
        // becomes C, curve (c2,c1) to B, line to A.
        var neu = new PostScriptSubpath(punkte[^1].X, punkte[^1].Y) { Closed = teil.Closed };
        for (int i = teil.Segments.Count - 1; i >= 0; i--)
        {
            PostScriptSegment seg = teil.Segments[i];
            (double X, double Y) ziel = punkte[i];
            neu.Segments.Add(seg.IsCurve
                ? PostScriptSegment.Curve(seg.X2, seg.Y2, seg.X1, seg.Y1, ziel.X, ziel.Y)
                : PostScriptSegment.Line(ziel.X, ziel.Y));
        }
        return neu;
    }

    // ------------------------------------------------------------------
    //  Malen
    // ------------------------------------------------------------------

    private void Fuelle(PostScriptPaint art)
    {
        if (_gs.Pfad.Count > 0)
        {
            // With a pattern in a Pattern space the path is passed to `MaleMuster` as a clip
            // region instead of being painted with a colour.
            if (_gs.Muster is not null && Familie(_gs.Farbraum) == "Pattern")
            {
                MaleMuster(new PostScriptClip(KopiePfad(_gs.Pfad), art == PostScriptPaint.EoFill));
            }
            else
            {
                // The element takes copies of the path and clip list plus a converted device
                // colour, so later state changes do not alter it.
                Male(PostScriptElement.OfPath(new PostScriptPaintedPath(
                    KopiePfad(_gs.Pfad), art, Geraetefarbe(), _gs.Linienbreite, [.. _gs.Clips])));
            }
        }
        // The path is cleared even when it was empty.
        NeuerPfad();
    }

    private void Konturiere()
    {
        if (_gs.Pfad.Count > 0)
        {
            // Width, dash lengths and phase are multiplied by the CTM's ScaleMagnitude at stroke
            // time, so a width set before a later `scale` still grows with it.
            double faktor = _gs.Ctm.ScaleMagnitude;
            double[] strich = _gs.Strich.Select(s => s * faktor).ToArray();
            Male(PostScriptElement.OfPath(new PostScriptPaintedPath(
                KopiePfad(_gs.Pfad), PostScriptPaint.Stroke, Geraetefarbe(), _gs.Linienbreite * faktor,
                [.. _gs.Clips], strich, _gs.StrichPhase * faktor)));
        }
        NeuerPfad();
    }

    // ------------------------------------------------------------------
    //  Farbraeume
    // ------------------------------------------------------------------

    private void SetzeFarbe(string raum, double[] farbe)
    {
        // Device colour operators replace the space with a bare name and drop any pattern.
        _gs.Farbraum = new PsName(raum, false);
        _gs.Farbe = farbe;
        _gs.Muster = null;
    }

    /// <summary>
    /// A bare name or an array's leading name gives the family; anything else counts as DeviceGray.
    /// </summary>
    private static string Familie(PostScriptValue raum) => raum switch
    {
        PsName n => n.Value,
        PsArray { Items.Count: > 0 } a when a.Items[0] is PsName n => n.Value,
        _ => "DeviceGray"
    };

    private static PsColorSpaceKind Art(PostScriptValue raum) => Familie(raum) switch
    {
        "Pattern" => PsColorSpaceKind.Pattern,
        "Separation" or "DeviceN" => PsColorSpaceKind.Separation,
        "Indexed" => PsColorSpaceKind.Indexed,
        _ => PsColorSpaceKind.Device
    };

    /// <summary>
    /// Indexed takes one index and Separation one tint. DeviceN counts the names in its second
    /// item, or 1 if that item is missing. An unknown family raises undefined.
    /// </summary>
    private static int Komponenten(PostScriptValue raum)
    {
        switch (Familie(raum))
        {
            case "DeviceGray":
            case "CIEBasedA":
            case "Separation":
            case "Indexed":
                return 1;
            case "DeviceRGB":
            case "CIEBasedABC":
            case "CIEBasedDEF":
                return 3;
            case "DeviceCMYK":
            case "CIEBasedDEFG":
                return 4;
            case "DeviceN":
                return raum is PsArray { Items.Count: > 1 } a && a.Items[1] is PsArray namen ? namen.Items.Count : 1;
            case "Pattern":
                return 0;
            default:
                throw new PsFehler("undefined", "colorspace " + Familie(raum));
        }
    }

    /// <summary>
    /// CMYK starts at black (K = 1), Separation and DeviceN at full tint 1, and Pattern with no
    /// components. Other spaces start at zeros, so gray and RGB start black and Indexed at index 0.
    /// </summary>
    private static double[] AnfangsFarbe(PostScriptValue raum) => Familie(raum) switch
    {
        "DeviceCMYK" => [0, 0, 0, 1],
        "Separation" or "DeviceN" => Enumerable.Repeat(1.0, Komponenten(raum)).ToArray(),
        "Pattern" => [],
        _ => new double[Komponenten(raum)]
    };

    /// <summary>Die aktuelle Farbe als Geraetefarbe (1 = Grau, 3 = RGB, 4 = CMYK).</summary>
    private double[] Geraetefarbe()
    {
        if (Familie(_gs.Farbraum) == "Pattern")
        {
            // For `[/Pattern base]` the stored components are read in the base space; a plain
            // Pattern space reports gray 0.
            return _gs.Farbraum is PsArray { Items.Count: > 1 } a ? ZuGeraet(a.Items[1], _gs.Farbe) : [0];
        }
        return ZuGeraet(_gs.Farbraum, _gs.Farbe);
    }

    private double[] ZuGeraet(PostScriptValue raum, double[] farbe)
    {
        switch (Art(raum))
        {
            case PsColorSpaceKind.Indexed:
            {
                var feld = (PsArray)raum;
                PostScriptValue basis = feld.Items[1];
                int hival = (int)Zahl(feld.Items[2], 0);
                // `[/Indexed base hival lookup]`: the index is rounded and clamped to 0..hival.
                int index = (int)Math.Clamp(Math.Round(farbe.Length > 0 ? farbe[0] : 0), 0, hival);
                int n = Komponenten(basis);
                var werte = new double[n];
                if (feld.Items[3] is PsString tabelle)
                {
                    for (int i = 0; i < n; i++)
                    {
                        // A lookup string holds n bytes per entry scaled by 1/255. Example: n = 3
                        // and index 2 read bytes 6, 7 and 8, and bytes past the end count as 0.
                        int stelle = index * n + i;
                        werte[i] = stelle < tabelle.Value.Length ? tabelle.Value[stelle] / 255.0 : 0;
                    }
                }
                else if (feld.Items[3] is PsArray proc)
                {
                    werte = RufeFarbfunktion(proc, [index], n);
                }
                // The looked-up values are converted again in the base space, so nested spaces
                // resolve step by step.
                return ZuGeraet(basis, werte);
            }
            case PsColorSpaceKind.Separation:
            {
                // Separation and DeviceN both keep the alternative space at item 2 and the tint
                // procedure at item 3.
                var feld = (PsArray)raum;
                PostScriptValue alternativ = feld.Items[2];
                var proc = feld.Items[3] as PsArray ?? throw new PsFehler("typecheck", "tinttransform");
                return ZuGeraet(alternativ, RufeFarbfunktion(proc, farbe, Komponenten(alternativ)));
            }
            default:
                // Device and CIE values are only clamped to 0..1; CIEBasedA keeps its first
                // component. Callers judge the result by its length, so three CIE components are
                // treated as RGB.
                return Familie(raum) switch
                {
                    "CIEBasedA" => [Math.Clamp(farbe[0], 0, 1)],
                    _ => farbe.Select(f => Math.Clamp(f, 0, 1)).ToArray()
                };
        }
    }

    private double[] RufeFarbfunktion(PsArray proc, double[] eingabe, int anzahl)
    {
        // Remembers the operand depth before pushing the inputs; results are popped last-first,
        // and missing ones become 0. Example: a procedure leaving one value when three are wanted
        // yields [0, 0, value].
        int tiefe = _ops.Count;
        foreach (double wert in eingabe) Push(wert);
        FuehreProzedurAus(proc);
        var werte = new double[anzahl];
        for (int i = anzahl - 1; i >= 0; i--) werte[i] = _ops.Count > tiefe ? PopNum() : 0;
        // Leftover values above the starting depth are removed so the operand stack is as it was.
        if (_ops.Count > tiefe) _ops.RemoveRange(tiefe, _ops.Count - tiefe);
        return werte;
    }

    /// <summary>
    /// CMYK converts as (1−c)(1−k) per channel. Example: 0 1 0 0.5 gives 0.5 0 0.5. Any other
    /// length gives black.
    /// </summary>
    private static double[] AlsRgb(double[] farbe) => farbe.Length switch
    {
        1 => [farbe[0], farbe[0], farbe[0]],
        3 => farbe,
        4 => [(1 - farbe[0]) * (1 - farbe[3]), (1 - farbe[1]) * (1 - farbe[3]), (1 - farbe[2]) * (1 - farbe[3])],
        _ => [0, 0, 0]
    };

    private static double[] AlsCmyk(double[] rgb)
    {
        // Black is taken as the smallest of C, M and Y. Example: RGB 1 0.5 0 gives C 0, M 0.5, Y
        // 1, K 0.
        double c = 1 - rgb[0], m = 1 - rgb[1], y = 1 - rgb[2];
        double k = Math.Min(c, Math.Min(m, y));
        return [c - k, m - k, y - k, k];
    }

    private static double[] HsbZuRgb(double h, double s, double b)
    {
        // Hue is wrapped into [0,1), negative values too, then scaled to six sectors. Example: h =
        // 0.5, s = 1, b = 1 gives sector 3 with f = 0, so RGB 0 1 1.
        h = (h % 1 + 1) % 1 * 6;
        int i = (int)Math.Floor(h);
        double f = h - i, p = b * (1 - s), q = b * (1 - s * f), t = b * (1 - s * (1 - f));
        return i switch
        {
            0 => [b, t, p],
            1 => [q, b, p],
            2 => [p, b, t],
            3 => [p, q, b],
            4 => [t, p, b],
            _ => [b, p, q]
        };
    }
}
