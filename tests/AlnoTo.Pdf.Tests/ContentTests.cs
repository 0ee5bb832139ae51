/*
 * Round-trips content streams between ContentStreamBuilder and ContentStreamParser, then feeds the
 * parsed operations to the text and graphics walkers. Each test builds or encodes a short operator
 * sequence and parses it into ContentOperation items. It then checks operators, operands,
 * inline-image bytes and computed positions. The walker tests take parser output as their input,
 * so they can pass only when parsing works.
 */
using System.Text;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Tests;

public class ContentTests
{
    [Fact]
    public void Built_content_parses_back_to_the_same_operations()
    {
        // The shown text holds parentheses and a backslash, so the builder must escape them and
        // the parser must undo the escaping for the last assertion to hold.
        var bytes = new ContentStreamBuilder()
            .SaveState().SetFillRgb(1, 0.5, 0).Rectangle(10, 20, 30.25, 40).Fill().RestoreState()
            .BeginText().SetFont("F1", 12).MoveText(72, 700).ShowText("a(b)c\\d").EndText()
            .ToBytes();

        var ops = ContentStreamParser.Parse(bytes);

        // Operators come back in build order, which fixes the indexes used below: 2 is re, 6 is Tf
        // and 8 is Tj.
        Assert.Equal(["q", "rg", "re", "f", "Q", "BT", "Tf", "Td", "Tj", "ET"], ops.Select(o => o.Operator));
        // Number maps integer and real operands alike, so 10 written as an integer and 30.25
        // written as a real both compare as doubles.
        Assert.Equal([10d, 20d, 30.25d, 40d], ops[2].Operands.Select(Number));
        Assert.Equal("F1", ((PdfName)ops[6].Operands[0]).Value);
        Assert.Equal("a(b)c\\d", Encoding.Latin1.GetString(((PdfString)ops[8].Operands[0]).Bytes.Span));
    }

    [Fact]
    public void ShowBytes_keeps_a_carriage_return_code_through_parsing()
    {
        // 0x0D is a carriage return; the test checks that it stays one byte in the string and is
        // not turned into or lost as a line end.
        var bytes = new ContentStreamBuilder().BeginText().ShowBytes([0x41, 0x0D, 0x42]).EndText().ToBytes();

        var tj = Assert.Single(ContentStreamParser.Parse(bytes), o => o.Operator == "Tj");

        Assert.Equal(new byte[] { 0x41, 0x0D, 0x42 }, ((PdfString)tj.Operands[0]).Bytes.ToArray());
    }

    [Fact]
    public void Parser_keeps_inline_image_data_and_array_operands()
    {
        var content = Encoding.Latin1.GetBytes("BI /W 2 /H 1 /BPC 8 /CS /G ID \u0001\u00FF EI [(A) -120 (B)] TJ");

        var ops = ContentStreamParser.Parse(content);

        var image = Assert.Single(ops, o => o.Operator == "BI");
        // The data runs up to EI and keeps the white space in front of it.
        Assert.Equal(new byte[] { 1, 255, 32 }, image.InlineImageData.ToArray());
        // The TJ array holds two strings and one number, hence a count of 3.
        var tj = Assert.Single(ops, o => o.Operator == "TJ");
        Assert.Equal(3, ((PdfArray)tj.Operands[0]).Count);
    }

    [Fact]
    public void Parser_keeps_boolean_entries_of_an_inline_image_dictionary()
    {
        // The dictionary mixes a boolean, integers and a nested dictionary with a boolean inside.
        var content = Encoding.Latin1.GetBytes("BI /IM true /W 8 /H 1 /DP << /BlackIs1 false >> ID \u00AA EI");

        var image = Assert.Single(ContentStreamParser.Parse(content));

        var dictionary = (PdfDictionary)image.Operands[0];
        // Assert.Same requires the parser to return the shared PdfBoolean instances rather than
        // new objects.
        Assert.Same(PdfBoolean.True, dictionary["IM"]);
        Assert.Same(PdfBoolean.False, ((PdfDictionary)dictionary["DP"]!)["BlackIs1"]);
    }

    [Fact]
    public void TextContentWalker_places_text_by_matrix_and_moves()
    {
        // Trace: Tm sets scale 2 and origin (100, 200), so the first string starts there; Td moves
        // the line start by (0, -20) in text space, which the scale turns into -40, giving y =
        // 160.
        var ops = ContentStreamParser.Parse(Encoding.Latin1.GetBytes(
            "BT /F1 10 Tf 2 0 0 2 100 200 Tm (ab) Tj 0 -20 Td (c) Tj ET"));

        // HalfEm gives each byte half a unit of width; the second position does not depend on it,
        // because Td moves from the line start and not from the end of (ab).
        var shown = TextContentWalker.Walk(ops, new HalfEm());

        Assert.Equal(2, shown.Count);
        Assert.Equal((100d, 200d), (shown[0].X, shown[0].Y));
        Assert.Equal((100d, 160d), (shown[1].X, shown[1].Y));
        Assert.Equal("F1", shown[0].FontResource);
    }

    [Fact]
    public void GraphicsContentWalker_collects_paths_xobjects_and_inline_images_in_page_space()
    {
        // Trace: cm scales by 2 and shifts by 10, so the rectangle corner (5, 5) lands at (20,
        // 20); Q drops that matrix, the next cm shifts by 100, so Do sees E = F = 100 and the line
        // end (10, 0) lands at (110, 100).
        var ops = ContentStreamParser.Parse(Encoding.Latin1.GetBytes(
            "q 0.5 g 2 0 0 2 10 10 cm 0 0 5 5 re f Q 1 0 0 1 100 100 cm /Im1 Do 3 w 0 0 m 10 0 l S BI /W 1 /H 1 ID x EI"));

        var content = GraphicsContentWalker.Walk(ops);

        Assert.Equal(2, content.Paths.Count);
        var fill = content.Paths[0];
        Assert.Equal((PathPaint.Fill, 0.5), (fill.Paint, fill.FillGray));
        Assert.Equal((20d, 20d), fill.Subpaths[0][2]);
        var stroke = content.Paths[1];
        Assert.Equal((PathPaint.Stroke, 3d), (stroke.Paint, stroke.LineWidth));
        Assert.Equal((110d, 100d), stroke.Subpaths[0][1]);
        var xobject = Assert.Single(content.XObjects);
        Assert.Equal(("Im1", 100d, 100d), (xobject.Name, xobject.Ctm.E, xobject.Ctm.F));
        // ZIndex counts paths, XObjects and inline images together in drawing order.
        Assert.Equal([0, 1, 2, 3], new[] { fill.ZIndex, xobject.ZIndex, stroke.ZIndex, Assert.Single(content.InlineImages).ZIndex });
    }

    /// <summary>
    /// Any operand that is not a number gives NaN, which never equals an expected value, so a wrong
    /// operand type fails the comparison.
    /// </summary>
    private static double Number(PdfObject o) => o switch
    {
        PdfInteger i => i.Value,
        PdfReal r => r.Value,
        _ => double.NaN,
    };

    /// <summary>
    /// Width source that ignores the font and charges 0.5 per byte.
    /// </summary>
    private sealed class HalfEm : IGlyphWidthSource
    {
        public double MeasureWidth(string fontResource, ReadOnlySpan<byte> bytes) => bytes.Length * 0.5;
    }
}
