/*
 * Walks a parsed content stream and records one positioned event per text-show string, following
 * the text and graphics state operators that change where glyphs land. The public entry points
 * start the private recursive Walk with default state. That Walk keeps a per-stream state, a q/Q
 * stack and the line and text matrices. Each show goes through Emit, which records an event and
 * then advances the text matrix. Form XObjects invoked with Do are walked recursively with a
 * copied state, a combined matrix and a clip narrowed by the form's bounding box, all feeding the
 * same result list.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content;

public static class TextContentWalker
{
    /// <summary>
    /// Hard cap on recorded events across the whole walk, nested forms included; once reached, the
    /// loops stop adding and break out.
    /// </summary>
    public const int MaxEvents = 2_000_000;
    /// <summary>
    /// Maximum form nesting; a Do at this depth is ignored, which also ends self-referencing forms.
    /// </summary>
    public const int MaxXObjectDepth = 16;

    public static IReadOnlyList<TextShowEvent> Walk(IReadOnlyList<ContentOperation> operations, IGlyphWidthSource widths)
    {
        return Walk(operations, widths, null);
    }

    /// <summary>
    /// Without a form source every Do operator is skipped, so only text painted directly in the
    /// given stream is reported.
    /// </summary>
    public static IReadOnlyList<TextShowEvent> Walk(IReadOnlyList<ContentOperation> operations, IGlyphWidthSource widths, IFormXObjectSource? forms)
    {
        var results = new List<TextShowEvent>();
        // Depth 0, no path and frame position -1 mark the top-level stream, whose events are
        // numbered by their own operation index.
        Walk(operations, widths, forms, results, TextState.CreateDefault(), 0, null, -1, global::Encryption.Rect.Empty);
        return results;
    }

    /// <summary>
    /// Each call has its own q/Q stack, so an unbalanced Q inside a form cannot pop the caller's
    /// entries. Since TextState is a struct, changes made inside a form never flow back to the
    /// caller.
    /// </summary>
    private static void Walk(IReadOnlyList<ContentOperation> operations, IGlyphWidthSource widths, IFormXObjectSource? forms,
                             List<TextShowEvent> results, TextState initialState, int depth, string? path, int framePosition, global::Encryption.Rect inheritedClip)
    {
        var state = initialState;
        // q/Q save and restore only the TextState (ctm and text parameters); the line and text
        // matrices are not on this stack.
        var stack = new Stack<TextState>();
        var lineMatrix = TextMatrix.Identity;
        var textMatrix = TextMatrix.Identity;

        for (var index = 0; index < operations.Count; index++)
        {
            var operation = operations[index];
            if (results.Count >= MaxEvents)
            {
                break;
            }

            // Inside a nested stream the enclosing frame's operation index numbers the text
            // shows; a token's own position is only the fallback.
            var global = framePosition < 0 ? index : framePosition;
            var operands = operation.Operands;
            switch (operation.Operator)
            {
                case "q":
                    // Pushing the struct stores a copy, so later changes to state do not alter the
                    // saved entry.
                    stack.Push(state);
                    break;
                case "Q":
                    // A Q with nothing to pop is ignored rather than treated as an error.
                    if (stack.Count > 0)
                    {
                        state = stack.Pop();
                    }
                    break;
                case "BT":
                    // Each text object starts both matrices from identity; ET leaves them as they
                    // are.
                    textMatrix = TextMatrix.Identity;
                    lineMatrix = TextMatrix.Identity;
                    break;
                case "ET":
                    break;
                case "Tf":
                    if (operands.Count >= 2 && operands[0] is PdfName name && TryNumber(operands[1], out var size))
                    {
                        state.fontResource = name.Value;
                        state.fontSize = size;
                    }
                    break;
                case "Tz":
                    if (TryNumber(operands, out var scale))
                    {
                        // The operand is a percentage, e.g. Tz 50 gives a factor of 0.5 used in
                        // glyph scaling and advances.
                        state.horizontalScale = scale / 100.0;
                    }
                    break;
                case "TL":
                    if (TryNumber(operands, out var leading))
                    {
                        state.leading = leading;
                    }
                    break;
                case "Tc":
                    if (TryNumber(operands, out var charSpacing))
                    {
                        state.charSpacing = charSpacing;
                    }
                    break;
                case "Ts":
                    if (TryNumber(operands, out var rise))
                    {
                        state.rise = rise;
                    }
                    break;
                case "Tw":
                    if (TryNumber(operands, out var wordSpacing))
                    {
                        state.wordSpacing = wordSpacing;
                    }
                    break;
                case "Td":
                    if (TryNumber(operands, out var tx, out var ty))
                    {
                        // Left-multiplying by the translation moves the start of the line in the
                        // current line's own space, and the text matrix snaps back to the new line
                        // start.
                        lineMatrix = new TextMatrix(1, 0, 0, 1, tx, ty).Multiply(lineMatrix);
                        textMatrix = lineMatrix;
                    }
                    break;
                case "TD":
                    if (TryNumber(operands, out var tdx, out var tdy))
                    {
                        // TD also sets leading to the negated y offset, e.g. TD 0 -14 leaves
                        // leading 14 for later T*, ' and " moves.
                        state.leading = -tdy;
                        lineMatrix = new TextMatrix(1, 0, 0, 1, tdx, tdy).Multiply(lineMatrix);
                        textMatrix = lineMatrix;
                    }
                    break;
                case "Tm":
                    if (TryMatrix(operands, out var matrix))
                    {
                        lineMatrix = matrix;
                        textMatrix = matrix;
                    }
                    break;
                case "T*":
                    // Moves down by the current leading; with leading 0 the position does not
                    // change.
                    lineMatrix = new TextMatrix(1, 0, 0, 1, 0, -state.leading).Multiply(lineMatrix);
                    textMatrix = lineMatrix;
                    break;
                case "Tj":
                    if (operands.Count >= 1 && operands[0] is PdfString show0)
                    {
                        Emit(show0.Bytes.Span, ref state, ref textMatrix, widths, results, global, path, inheritedClip);
                    }
                    break;
                case "'":
                    if (operands.Count >= 1 && operands[0] is PdfString show1)
                    {
                        lineMatrix = new TextMatrix(1, 0, 0, 1, 0, -state.leading).Multiply(lineMatrix);
                        textMatrix = lineMatrix;
                        Emit(show1.Bytes.Span, ref state, ref textMatrix, widths, results, global, path, inheritedClip);
                    }
                    break;
                case "\"":
                    // All three operands must parse, otherwise neither the spacing values nor the
                    // line move are applied.
                    if (operands.Count >= 3 && TryNumber(operands[0], out var wordMagnitude) && TryNumber(operands[1], out var charMagnitude) && operands[2] is PdfString show2)
                    {
                        state.wordSpacing = wordMagnitude;
                        state.charSpacing = charMagnitude;
                        lineMatrix = new TextMatrix(1, 0, 0, 1, 0, -state.leading).Multiply(lineMatrix);
                        textMatrix = lineMatrix;
                        Emit(show2.Bytes.Span, ref state, ref textMatrix, widths, results, global, path, inheritedClip);
                    }
                    break;
                case "TJ":
                    if (operands.Count >= 1 && operands[0] is PdfArray array)
                    {
                        foreach (var element in array)
                        {
                            // The cap is checked per element because one TJ array can hold many
                            // strings.
                            if (results.Count >= MaxEvents)
                            {
                                break;
                            }
                            if (element is PdfString fragment)
                            {
                                Emit(fragment.Bytes.Span, ref state, ref textMatrix, widths, results, global, path, inheritedClip);
                            }
                            else if (TryNumber(element, out var adjustment))
                            {
                                // Numbers in the array shift in thousandths of text space,
                                // negative meaning rightward: -250 at size 12 and scale 1 gives
                                // shift 3.
                                var shift = -adjustment / 1000.0 * state.fontSize * state.horizontalScale;
                                textMatrix = new TextMatrix(1, 0, 0, 1, shift, 0).Multiply(textMatrix);
                            }
                        }
                    }
                    break;

                case "cm":
                    if (TryMatrix(operands, out var concatenated))
                    {
                        // The new matrix is left-multiplied, so it applies in the current user
                        // space before the existing ctm.
                        state.ctm = concatenated.Multiply(state.ctm);
                    }
                    break;
                case "Do":
                    if (forms != null && depth < MaxXObjectDepth && operands.Count >= 1 && operands[0] is PdfName xname)
                    {
                        // Enter and Leave must pair; the finally block calls Leave even if the
                        // nested walk throws.
                        var form = forms.Enter(xname.Value);
                        if (form != null)
                        {
                            try
                            {
                                var nested = state;
                                // The form's matrix is applied before the caller's ctm, so the
                                // form's coordinates pass through both.
                                nested.ctm = form.Matrix.Multiply(state.ctm);
                                var formBBox = form.BBox;
                                var clip = inheritedClip;
                                if (formBBox != null && formBBox.Length == 4)
                                {
                                    // The bounding box is mapped to device space with the form's
                                    // combined ctm and intersected with the inherited clip, so
                                    // nesting only narrows the clip.
                                    clip = clip.Intersect(global::Encryption.Rect.TransformBounds(formBBox[0], formBBox[1], formBBox[2], formBBox[3], nested.ctm));
                                }
                                // Passing global makes every show inside the form, at any depth,
                                // carry the index of the outermost Do; form.Widths replaces the
                                // caller's width source for that stream.
                                Walk(form.Operations, form.Widths, forms, results, nested, depth + 1, form.Path, global, clip);
                            }
                            finally
                            {
                                // A nested stream's Q-balance is its own; this one's stack entries remain.
                                forms.Leave();
                            }
                        }
                    }
                    break;
            }
        }
    }

    private static void Emit(ReadOnlySpan<byte> bytes, ref TextState state, ref TextMatrix textMatrix,
        IGlyphWidthSource widths, List<TextShowEvent> results, int operationIndex, string? xobjectPath, global::Encryption.Rect inheritedClip)
    {
        // A text show with no selected font advances no glyphs and emits nothing.
        if (state.fontResource == null)
        {
            return;
        }

        // Width is measured even when the cap is reached or the point is clipped, because the
        // advance below still needs it.
        var rawWidth = widths.MeasureWidth(state.fontResource, bytes);
        if (results.Count < MaxEvents)
        {
            // The glyph-space scaling: font size times horizontal scale across, font size up,
            // offset by rise; composed with the text matrix and then the ctm.
            var space = new TextMatrix(state.fontSize * state.horizontalScale, 0, 0, state.fontSize, 0, state.rise);
            space = space.Multiply(textMatrix);
            var ctm = space.Multiply(state.ctm);
            // Mapping the glyph origin through the full matrix gives the device position of the
            // string's start.
            var (x, y) = ctm.Apply(0, 0);
            // The length of the transformed vertical unit vector: size 12 under a ctm scaling by 2
            // gives 24, while a pure rotation keeps it at 12.
            var effectiveSize = Math.Sqrt(ctm.ShearX * ctm.ShearX + ctm.ScaleY * ctm.ScaleY);
            // Points outside the inherited clip are dropped from results, but the text pointer
            // still advances.
            if (inheritedClip.ContainsPoint(x, y))
            {
                results.Add(new TextShowEvent(bytes.ToArray(), x, y, state.fontSize, state.fontResource,
                    state.horizontalScale, operationIndex, rawWidth, xobjectPath, effectiveSize));
            }
        }

        var spaces = 0;
        // Every byte equal to 32 counts as a space for word spacing, whatever the font's encoding.
        foreach (var b in bytes)
        {
            if (b == 32)
            {
                spaces++;
            }
        }

        // Spacing is in unscaled text space; Th (horizontal scaling) is applied here.
        var advance = (rawWidth * state.fontSize + state.charSpacing * bytes.Length + state.wordSpacing * spaces) * state.horizontalScale;
        textMatrix = new TextMatrix(1, 0, 0, 1, advance, 0).Multiply(textMatrix);
    }

    /// <summary>
    /// Integers and reals both read as double; any other object fails and yields 0.
    /// </summary>
    private static bool TryNumber(PdfObject value, out double number)
    {
        if (value is PdfInteger integer)
        {
            number = integer.Value;
            return true;
        }
        if (value is PdfReal real)
        {
            number = real.Value;
            return true;
        }
        number = 0;
        return false;
    }

    private static bool TryNumber(IReadOnlyList<PdfObject> operands, out double number)
    {
        if (operands.Count >= 1 && TryNumber(operands[0], out number))
        {
            return true;
        }
        number = 0;
        return false;
    }

    private static bool TryNumber(IReadOnlyList<PdfObject> operands, out double first, out double second)
    {
        if (operands.Count >= 2 && TryNumber(operands[0], out first) && TryNumber(operands[1], out second))
        {
            return true;
        }
        first = second = 0;
        return false;
    }

    /// <summary>
    /// All six operands must be numeric; on failure identity is returned, but callers skip the
    /// operator on false.
    /// </summary>
    private static bool TryMatrix(IReadOnlyList<PdfObject> operands, out TextMatrix matrix)
    {
        if (operands.Count >= 6 && TryNumber(operands[0], out var a) && TryNumber(operands[1], out var b)
            && TryNumber(operands[2], out var c) && TryNumber(operands[3], out var d)
            && TryNumber(operands[4], out var e) && TryNumber(operands[5], out var f))
        {
            matrix = new TextMatrix(a, b, c, d, e, f);
            return true;
        }
        matrix = TextMatrix.Identity;
        return false;
    }

    /// <summary>
    /// A value type, so assigning or pushing it copies every field, which q/Q saving and form
    /// nesting depend on.
    /// </summary>
    private struct TextState
    {
        public TextMatrix ctm;
        public string? fontResource;
        public double fontSize;
        public double charSpacing;
        public double wordSpacing;
        public double horizontalScale;
        public double leading;
        public double rise;

        public static TextState CreateDefault()
        {
            var state = default(TextState);
            state.ctm = TextMatrix.Identity;
            state.fontResource = null;
            state.fontSize = 0;
            state.charSpacing = 0;
            state.wordSpacing = 0;
            // Scale defaults to 1 (100%); font size 0 makes every advance add no width term until
            // Tf sets a size.
            state.horizontalScale = 1;
            state.leading = 0;
            state.rise = 0;
            return state;
        }
    }
}
