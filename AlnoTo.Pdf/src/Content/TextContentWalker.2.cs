// ============================================================================
// TextContentWalker.cs — Nicht-destruktive Text-Navigation im Content-Stream
//
// Läuft STATISCH durch die geparsten Content-Operationen, OHNE Rendering —
// nur Koordinaten + Glyphenfolgen werden registriert.
//
// Verwaltet zugleich den GRAFIK-ZUSTAND: cm auf der Grafik-Ebene
// (CTM_neu = M × CTM_alt) UND Text-Ebene (Tm = M, Td/TD/T* akkumulieren auf
// der Text-Line-Matrix); die absolute Position ergibt sich aus
// Text-Rendering-Matrix × CTM.
// ============================================================================

using AlnoTo.Pdf.Objects;
using AlnoTo.Grafik;

namespace AlnoTo.Pdf.Content;

/// <summary>Affine Matrix nach PDF-Konvention [a b c d e f]; dient als
/// Text-Matrix wie als CTM.</summary>
public readonly record struct TextMatrix(double A, double B, double C,
                                         double D, double E, double F)
{
    public static readonly TextMatrix Identity = new(1, 0, 0, 1, 0, 0);

    /// <summary>[M₁][M₂] (Zeilenvektor-Konvention):
    /// this × other.</summary>
    public TextMatrix Multiply(TextMatrix m) => new(
        A * m.A + B * m.C, A * m.B + B * m.D,
        C * m.A + D * m.C, C * m.B + D * m.D,
        E * m.A + F * m.C + m.E, E * m.B + F * m.D + m.F);

    /// <summary>
    /// Row vector [x y 1] times the matrix; Multiply likewise applies this first, then m, so
    /// translate(10,0) times scale 2 puts E at 20.
    /// </summary>
    public (double X, double Y) Apply(double x, double y) =>
        (x * A + y * C + E, x * B + y * D + F);
}

/// <summary>Ein Textschreib-Ereignis: die Roh-Bytes des Strings am
/// absoluten (Text × Grafik) Ursprung.</summary>
public readonly record struct TextShowEvent(
    byte[] Bytes, double X, double Y, double FontSize, string FontResource,
    double HorizontalScale, int OperationIndex, double AdvanceWidth,
    string? XObjectPath = null, double EffectiveFontSize = 0);

public static class TextContentWalker
{
    /// <summary>Harter Deckel für die Zahl der erzeugten Ereignisse.</summary>
    public const int MaxEvents = 2_000_000;

    /// <summary>Maximale XObject-Verschachtelungstiefe beim Eintritt in
    /// Form-XObjects — zyklische Ressourcen laufen damit nicht endlos.</summary>
    public const int MaxXObjectDepth = 16;

    private struct GraphicsState
    {
        public TextMatrix Ctm;
        public string? FontResource;
        public double FontSize;
        public double Tc;   // Tc (character spacing)
        public double Tw;   // Tw (word spacing)
        public double Tz;   // Th/Tz, Fraktion
        public double TL;   // TL (text leading)
        public double Ts;   // Ts (text rise)

        /// <summary>
        /// Tz 1 means unscaled width; with no font set, text before the first Tf produces nothing.
        /// </summary>
        public static GraphicsState Initial => new()
        {
            Ctm = TextMatrix.Identity, FontResource = null, FontSize = 0,
            Tc = 0, Tw = 0, Tz = 1, TL = 0, Ts = 0
        };
    }

    /// <summary>Nicht-destruktiv: BT/Td/TD/Tm/T*/Tf/Tc/Tw/Tz/
    /// TL/Ts werden verfolgt; MaxEvents hart gedeckelt. Mini-Interpreter
    /// (Begrenzung: kein Rendering, siehe TextShowEvent).</summary>
    public static IReadOnlyList<TextShowEvent> Walk(
        IReadOnlyList<ContentOperation> operations, IGlyphWidthSource widths) =>
        Walk(operations, widths, null);

    /// <summary>Mit Form-XObjects: 'Do' navigiert in XObject-Form-Streams
    /// hinein (CTM_neu = Matrix_Form × CTM_alt), /BBox begrenzt den Clip,
    /// die Tiefe ist über MaxXObjectDepth gedeckelt.</summary>
    public static IReadOnlyList<TextShowEvent> Walk(
        IReadOnlyList<ContentOperation> operations, IGlyphWidthSource widths,
        IFormXObjectSource? forms)
    {
        var events = new List<TextShowEvent>();
        WalkCore(operations, widths, forms, events, GraphicsState.Initial, 0,
                 null, -1, ClipBox.Unbounded);
        return events;
    }

    /// <summary>Jedes Ereignis enthält seinen XObject-Pfad; innerhalb eines
    /// Form-XObjects tragen die Ereignisse den Operationsindex des
    /// aufrufenden 'Do'.</summary>
    private static void WalkCore(
        IReadOnlyList<ContentOperation> operations, IGlyphWidthSource widths,
        IFormXObjectSource? forms, List<TextShowEvent> events,
        GraphicsState initialState, int depth, string? path, int outerIndex,
        ClipBox clip)
    {
        // Grafik-Zustand: Stack (q/Q) + cm-Akkumulation.
        var state = initialState;
        var stack = new Stack<GraphicsState>();
        // The text matrices live outside GraphicsState, so q/Q neither saves nor restores them.
        // Each form starts with identity text matrices but inherits font and spacing through the
        // copied state.
        var tm = TextMatrix.Identity;        // Text-Matrix (aus BT-Block)
        var tlm = TextMatrix.Identity;       // Text-LINE-Matrix

        for (int i = 0; i < operations.Count; i++)
        {
            var op = operations[i];
            // The cap is checked before every operation at every depth, so once reached the rest
            // of the stream and any nested form is skipped.
            if (events.Count >= MaxEvents) break;
            // At top level each event carries its own operation index. Inside a form every event
            // carries the index of the outermost Do, because opIndex is passed down as outerIndex
            // at every depth.
            int opIndex = outerIndex < 0 ? i : outerIndex;
            var operands = op.Operands;
            switch (op.Operator)
            {
                // Depth 0 is the page, so at most 16 form levels are entered; a Do deeper than
                // that, or one without a name, is skipped silently.
                case "Do":
                    // Form-XObject betreten: CTM_neu = Matrix_Form × CTM_alt,
                    // /BBox (transformiert) schneidet den Clip.
                    if (forms is null || depth >= MaxXObjectDepth ||
                        operands.Count < 1) break;
                    if (operands[0] is not PdfName fName) break;
                    var sub = forms.Enter(fName.Value);
                    if (sub is null) break;
                    // Leave runs even if the nested walk throws, pairing every non-null Enter; a
                    // null Enter skips both.
                    try
                    {
                        // GraphicsState is a struct, so the form works on a copy; cm, Tf or
                        // spacing changes inside it never leak back to the caller.
                        var childState = state;
                        // Row-vector order applies the form matrix first: a form scale of 0.5
                        // under a CTM translating by (100,200) maps (10,0) to (105,200).
                        childState.Ctm = sub.Matrix.Multiply(state.Ctm);
                        // The BBox is mapped with the child CTM, form matrix included, and
                        // intersected, so the clip can only shrink with depth. Without exactly
                        // four entries the outer clip is kept.
                        var childClip = sub.BBox is { Length: 4 } b
                            ? clip.Intersect(ClipBox.FromTransformedRect(
                                b[0], b[1], b[2], b[3], childState.Ctm))
                            : clip;
                        WalkCore(sub.Operations, sub.Widths, forms,
                                 events, childState, depth + 1, sub.Path,
                                 opIndex, childClip);
                    }
                    finally
                    {
                        forms.Leave();
                    }
                    break;
                case "q":
                    stack.Push(state);
                    break;
                case "Q":
                    // An unmatched Q is ignored instead of throwing.
                    if (stack.Count > 0) state = stack.Pop();
                    break;
                case "cm":
                    if (TryMatrix(operands, out var cmM))
                        state.Ctm = cmM.Multiply(state.Ctm);   // CTM' = M × CTM
                    break;
                case "BT":
                    // BT resets only the text matrices; font, spacing, leading and rise persist
                    // across text blocks.
                    tm = TextMatrix.Identity;
                    tlm = TextMatrix.Identity;
                    break;
                case "Tf":
                    if (operands.Count >= 2 &&
                        operands[0] is PdfName fn &&
                        TryNumber(operands[1], out var fs))
                    { state.FontResource = fn.Value; state.FontSize = fs; }
                    break;
                case "Tc": if (TryNumber1(operands, out var tc)) state.Tc = tc; break;
                case "Tw": if (TryNumber1(operands, out var tw)) state.Tw = tw; break;
                // Tz arrives in percent and is stored as a fraction: 50 becomes 0.5.
                case "Tz": if (TryNumber1(operands, out var tz)) state.Tz = tz / 100.0; break;
                case "TL": if (TryNumber1(operands, out var tl)) state.TL = tl; break;
                case "Ts": if (TryNumber1(operands, out var ts)) state.Ts = ts; break;

                case "Td":
                    // Td moves from the start of the current line, not from the current glyph, so
                    // advances since then are dropped: Tlm at (72,700) with Td 0 -14 gives
                    // (72,686).
                    if (!TryNumber2(operands, out var tx, out var ty)) break;
                    // Tlm ← [[1,0,0,1,tx,ty]] × Tlm ; Tm = Tlm (die CTM
                    // bleibt davon unberührt).
                    tlm = new TextMatrix(1, 0, 0, 1, tx, ty).Multiply(tlm);
                    tm = tlm;
                    break;
                case "TD":
                    if (!TryNumber2(operands, out var tdx, out var tdy)) break;
                    // TD also sets leading to -ty: TD 0 -14 makes later T*, ' and " step down 14.
                    state.TL = -tdy;
                    tlm = new TextMatrix(1, 0, 0, 1, tdx, tdy).Multiply(tlm);
                    tm = tlm;
                    break;
                case "Tm":
                    if (!TryMatrix(operands, out var textm)) break;
                    tm = textm;
                    tlm = textm;
                    break;
                case "T*":
                    // Uses the current TL; with leading 0 the line does not move.
                    tlm = new TextMatrix(1, 0, 0, 1, 0, -state.TL).Multiply(tlm);
                    tm = tlm;
                    break;

                case "Tj":
                    if (operands.Count < 1 || operands[0] is not PdfString tjS) break;
                    ShowText(tjS.Bytes.Span, ref state, ref tm, widths,
                             events, opIndex, path, clip); break;
                case "TJ":
                    if (operands.Count < 1 || operands[0] is not PdfArray tjArr) break;
                    foreach (var el in tjArr)
                    {
                        if (events.Count >= MaxEvents) break;
                        if (el is PdfString tjs)
                            ShowText(tjs.Bytes.Span, ref state, ref tm, widths,
                                     events, opIndex, path, clip);
                        else if (TryNumber(el, out var adj))
                        {
                            // glyph advance += -(x/1000) * FontSize * hscale
                            double dx = -adj / 1000.0 * state.FontSize * state.Tz;
                            // Only tm shifts; tlm keeps the line start for the next Td or T*. A
                            // number of 250 at size 12 and Tz 1 moves 3 units left.
                            tm = new TextMatrix(1, 0, 0, 1, dx, 0).Multiply(tm);
                        }
                    }
                    break;
                case "'":
                    if (operands.Count < 1 || operands[0] is not PdfString apoS) break;
                    tlm = new TextMatrix(1, 0, 0, 1, 0, -state.TL).Multiply(tlm);
                    tm = tlm;
                    ShowText(apoS.Bytes.Span, ref state, ref tm, widths, events, opIndex, path, clip);
                    break;
                case "\"":
                    if (operands.Count < 3 ||
                        !TryNumber(operands[0], out var aw) ||
                        !TryNumber(operands[1], out var ac) ||
                        operands[2] is not PdfString aqS) break;
                    // This operator stores Tw and Tc in the state, so they persist for later text.
                    state.Tw = aw; state.Tc = ac;
                    tlm = new TextMatrix(1, 0, 0, 1, 0, -state.TL).Multiply(tlm);
                    tm = tlm;
                    ShowText(aqS.Bytes.Span, ref state, ref tm, widths, events, opIndex, path, clip);
                    break;
            }
        }
    }

    /// <summary>Erzeugt das Ereignis an der absoluten Position
    /// (Tfs×Th×Tm×CTM), sofern sie im Clip liegt, und schiebt die
    /// Text-Matrix um die Vorschubbreite weiter. Die effektive Schriftgröße
    /// ist die Länge der y-Spalte der absoluten Matrix.</summary>
    private static void ShowText(ReadOnlySpan<byte> bytes,
        ref GraphicsState state, ref TextMatrix tm, IGlyphWidthSource widths,
        List<TextShowEvent> events, int operationIndex,
        string? xobjectPath, ClipBox clip)
    {
        // Without a selected font there is neither an event nor an advance, so the text matrix
        // stays put.
        if (state.FontResource is not { } key) return;
        double glyphSpace = widths.MeasureWidth(key, bytes);
        // Past the cap no event is added, but width and advance are still computed.
        if (events.Count < MaxEvents)
        {
            // Ts shifts the baseline before Tm applies: with identity Tm the origin lies at (0,
            // Ts) in text space.
            var trm = new TextMatrix(state.FontSize * state.Tz, 0, 0,
                                     state.FontSize, 0, state.Ts).Multiply(tm);
            var abs = trm.Multiply(state.Ctm);   // absolute Geometrie
            // Only this origin is tested against the clip; text outside yields no event but still
            // advances below. The (C, D) column length keeps 12-point text at 12 under rotation
            // and makes it 6 under a 0.5 form scale.
            var (absX, absY) = abs.Apply(0, 0);
            // Effektive Größe = Länge der Spalte (C, D): ein CTM, der ein
            // Form-XObject schrumpft, schrumpft auch den effektiven Font.
            double effSize = Math.Sqrt(abs.C * abs.C + abs.D * abs.D);
            // Nur Ursprünge innerhalb des Clips werden zu Ereignissen.
            if (clip.Contains(absX, absY))
                events.Add(new TextShowEvent(bytes.ToArray(),
                    absX, absY, state.FontSize, key, state.Tz, operationIndex,
                    glyphSpace, xobjectPath, EffectiveFontSize: effSize));
        }

        // advance = (w0 × Tfs + Tc × Bytes + Tw × Spatien) × Th;
        // Tc/Tw gelten je Byte.
        long spatiumCount = 0; int byteCount = bytes.Length;
        // Tw applies to every 0x20 byte, whatever the font's encoding.
        foreach (byte b in bytes) if (b == 0x20) spatiumCount++;
        // Example: three bytes "a b", width 1.5, size 10, Tc 1, Tw 2, Tz 1 give (15 + 3 + 2) × 1 =
        // 20.
        double advance = (glyphSpace * state.FontSize
            + state.Tc * byteCount
            + state.Tw * spatiumCount) * state.Tz;
        // The advance is premultiplied, so it runs along the text x axis and is then scaled and
        // rotated by Tm and the CTM.
        tm = new TextMatrix(1, 0, 0, 1, advance, 0).Multiply(tm);
    }

    // ------------------------------------------------------------------
    // Operator-Number- / Matrix-Parser
    // ------------------------------------------------------------------

    private static bool TryNumber(PdfObject o, out double value)
    {
        switch (o)
        {
            case PdfInteger i: value = i.Value; return true;
            case PdfReal r: value = r.Value; return true;
            default: value = 0; return false;
        }
    }

    private static bool TryNumber1(IReadOnlyList<PdfObject> operands, out double value)
    {
        if (operands.Count >= 1 && TryNumber(operands[0], out value)) return true;
        value = 0; return false;
    }

    private static bool TryNumber2(IReadOnlyList<PdfObject> operands, out double x, out double y)
    {
        if (operands.Count >= 2 && TryNumber(operands[0], out x) && TryNumber(operands[1], out y))
            return true;
        x = 0; y = 0; return false;
    }

    private static bool TryMatrix(IReadOnlyList<PdfObject> operands, out TextMatrix matrix)
    {
        // Operands beyond the sixth are ignored; a non-number makes the operator a no-op, since
        // callers skip on false.
        if (operands.Count >= 6 &&
            TryNumber(operands[0], out var a) && TryNumber(operands[1], out var b) &&
            TryNumber(operands[2], out var c) && TryNumber(operands[3], out var d) &&
            TryNumber(operands[4], out var e) && TryNumber(operands[5], out var f))
        {
            matrix = new TextMatrix(a, b, c, d, e, f);
            return true;
        }
        matrix = TextMatrix.Identity;
        return false;
    }
}
