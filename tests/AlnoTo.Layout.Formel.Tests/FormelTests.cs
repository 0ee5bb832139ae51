/*
 * Covers the formula code that needs no font file. LatexMathParser builds typed atoms and records
 * problems in a report, and typesetter rules demote binaries and space atoms by type. Style rules
 * pick script and fraction styles, boxes have geometry and placement, and MathFormula and
 * FlowDocument check arguments before any font data is read.
 */
using AlnoTo.Layout.Formel;

namespace AlnoTo.Layout.Formel.Tests;

// Every job that sets or draws a formula loads its font through AlnoTo.Fonts.TrueTypeFont.Parse,
// whose table tags sit in 028's hidden message table, and the formula block also names its frame
// from this part's hidden FormelLoc table. The tests below cover what runs without them: the
// LaTeX parser with its report, the bundled font, and the spacing, style, binary-operator and box
// rules the typesetter rests on.
public class FormelTests
{
    [Fact]
    public void Parse_BuildsFractionRelationAndScripts()
    {
        // \le maps to U+2264 as a Relation. Both scripts attach to the x atom, so the list holds
        // three atoms.
        var list = LatexMathParser.Parse(@"\frac{a}{b} \le x^{2}_i", out var report);

        Assert.True(report.IsComplete);
        Assert.Collection(list.Atoms,
            a =>
            {
                var fraction = Assert.IsType<FractionNucleus>(a.Nucleus);
                Assert.Equal('a', Assert.IsType<SymbolNucleus>(Assert.Single(fraction.Numerator.Atoms).Nucleus).Codepoint);
                Assert.Equal('b', Assert.IsType<SymbolNucleus>(Assert.Single(fraction.Denominator.Atoms).Nucleus).Codepoint);
            },
            a =>
            {
                Assert.Equal(MathAtomType.Relation, a.Type);
                Assert.Equal(0x2264, Assert.IsType<SymbolNucleus>(a.Nucleus).Codepoint);
            },
            a =>
            {
                Assert.Equal('2', Assert.IsType<SymbolNucleus>(Assert.Single(a.Superscript.Atoms).Nucleus).Codepoint);
                Assert.Equal('i', Assert.IsType<SymbolNucleus>(Assert.Single(a.Subscript.Atoms).Nucleus).Codepoint);
            });
    }

    [Fact]
    public void BundledMathFont_IsTheEmbeddedOpenTypeFont()
    {
        var bytes = BundledMathFont.Bytes;

        Assert.NotNull(bytes);
        Assert.Equal("OTTO"u8.ToArray(), bytes.Value.Span[..4].ToArray());
    }

    [Theory]
    [InlineData(@"\foo x", "escape-unknown", 0)]
    [InlineData(@"a \left( b", "right-unmatched", 2)]
    [InlineData(@"\begin{pmatrix} 1 \end{bmatrix}", "env-mismatch", 0)]
    [InlineData(@"\begin{tabular} x", "escape-unknown", 0)]
    [InlineData(@"a } b", "unparsed-tail", 2)]
    [InlineData(@"{a", "expected", 2)]
    [InlineData(@"\left\nothing x \right)", "escape-unknown", 5)]
    public void Parse_ReportsProblemsInsteadOfThrowing(string latex, string code, int position)
    {
        // Only the first issue is checked, and positions are character offsets. In 'a } b', 2 is
        // the stray brace; in 'a \left( b', 2 is where \left starts; in '{a', 2 is the end of
        // input; and 5 is where \nothing starts.
        LatexMathParser.Parse(latex, out var report);

        var issue = report.Issues[0];
        Assert.Equal((code, position), (issue.Code, issue.Position));
    }

    [Fact]
    public void Parse_CutsDeepNestingOffWithAnIssue()
    {
        var latex = new string('{', 60) + "x" + new string('}', 60);

        LatexMathParser.Parse(latex, out var report);

        // Offset 41 still lies inside the run of 60 opening braces. Parsing stops descending
        // there, and the rest of the input is reported as an unparsed tail.
        Assert.Contains(report.Issues, i => i.Code == "unparsed-tail" && i.Position == 41);
    }

    [Fact]
    public void Parse_CutsDeepUnbracedNestingOffWithAnIssue()
    {
        // The same cut-off applies to commands whose argument has no braces.
        LatexMathParser.Parse(string.Concat(Enumerable.Repeat(@"\sqrt", 60)) + "x", out var report);

        Assert.Contains(report.Issues, i => i.Code == "unparsed-tail");
    }

    [Fact]
    public void Parse_KeepsTheArrowAfterAnUnknownCommandInADiagram()
    {
        var list = LatexMathParser.Parse(@"\begin{CD} \foo@>a>> B \end{CD}", out _);

        var zeile = Assert.Single(Assert.IsType<MatrixNucleus>(Assert.Single(list.Atoms).Nucleus).Rows);
        Assert.Equal(3, zeile.Count);
        // The unknown \foo does not swallow the @>a>> arrow after it. The row keeps three cells,
        // with U+27F6 in the middle.
        Assert.Equal(0x27F6, Assert.IsType<SymbolNucleus>(Assert.Single(zeile[1].Atoms).Nucleus).Codepoint);
    }

    [Fact]
    public void Parse_StacksOperatorLimitsAndBuildsEnvironments()
    {
        var list = LatexMathParser.Parse(@"\sum_{i}^{n} \int_0 \binom{n}{k} \begin{aligned} a &= b \\ c &= d \end{aligned} \begin{pmatrix} 1 & 2 \end{pmatrix}", out var report);

        Assert.True(report.IsComplete);
        var sum = Assert.IsType<LargeOperatorNucleus>(list.Atoms[0].Nucleus);
        // The \sum scripts go into LowerLimit and UpperLimit, so the atom's own Superscript is
        // null. Limits reads false for \sum and true for \int_0.
        Assert.Equal((0x2211, false), (sum.Codepoint, sum.Limits));
        Assert.Single(sum.LowerLimit.Atoms);
        Assert.Single(sum.UpperLimit.Atoms);
        Assert.Null(list.Atoms[0].Superscript);
        var integral = Assert.IsType<LargeOperatorNucleus>(list.Atoms[1].Nucleus);
        Assert.True(integral.Limits);
        var binom = Assert.IsType<DelimitedNucleus>(list.Atoms[2].Nucleus);
        Assert.Equal(('(', ')'), (binom.OpenCodepoint, binom.CloseCodepoint));
        // \binom becomes a fraction without a rule, wrapped in parentheses.
        Assert.False(Assert.IsType<FractionNucleus>(Assert.Single(binom.Content.Atoms).Nucleus).HasRule);
        var aligned = Assert.IsType<MatrixNucleus>(list.Atoms[3].Nucleus);
        // The & and \\ split aligned into 2 rows of 2 columns.
        Assert.Equal((2, 2, MatrixAlignment.Aligned), (aligned.Rows.Count, aligned.ColumnCount, aligned.Alignment));
        var pmatrix = Assert.IsType<DelimitedNucleus>(list.Atoms[4].Nucleus);
        Assert.Equal(('(', ')'), (pmatrix.OpenCodepoint, pmatrix.CloseCodepoint));
        // pmatrix wraps a centred matrix in parentheses.
        Assert.Equal(MatrixAlignment.Center, Assert.IsType<MatrixNucleus>(Assert.Single(pmatrix.Content.Atoms).Nucleus).Alignment);
    }

    [Theory]
    // A binary operator at the start, after an operator, relation or opening, or before a relation
    // or closing acts as an ordinary atom.
    [InlineData("a-b", new[] { MathAtomType.Ordinary, MathAtomType.Binary, MathAtomType.Ordinary })]
    [InlineData("-a", new[] { MathAtomType.Ordinary, MathAtomType.Ordinary })]
    [InlineData("++x", new[] { MathAtomType.Ordinary, MathAtomType.Binary, MathAtomType.Ordinary })]
    [InlineData("a*=", new[] { MathAtomType.Ordinary, MathAtomType.Ordinary, MathAtomType.Relation })]
    [InlineData("(+a)", new[] { MathAtomType.Open, MathAtomType.Ordinary, MathAtomType.Ordinary, MathAtomType.Close })]
    public void ResolveBinaryTypes_DemotesBinariesByTheirNeighbours(string latex, MathAtomType[] expected)
    {
        // In '++x' the first + is demoted at the start, while the second follows an ordinary atom
        // and stays binary. In 'a*=' the * comes before a relation and turns ordinary.
        Assert.Equal(expected, MathTypesetter.ResolveBinaryTypes(LatexMathParser.Parse(latex, out _).Atoms));
    }

    [Theory]
    [InlineData(MathAtomType.Ordinary, MathAtomType.Binary, MathStyle.Text, 18, 4)]
    [InlineData(MathAtomType.Ordinary, MathAtomType.Binary, MathStyle.Script, 18, 0)]
    [InlineData(MathAtomType.Ordinary, MathAtomType.Operator, MathStyle.ScriptScript, 18, 3)]
    [InlineData(MathAtomType.Relation, MathAtomType.Ordinary, MathStyle.Display, 9, 2.5)]
    [InlineData(MathAtomType.Open, MathAtomType.Relation, MathStyle.Text, 18, 0)]
    public void Between_TakesEighteenthsOfAnEmDroppingSomeInScripts(MathAtomType left, MathAtomType right, MathStyle style, double em, double expected)
    {
        // Spaces are eighteenths of the em: a medium 4/18 of 18 is 4, a thick 5/18 of 9 is 2.5 and
        // a thin 3/18 of 18 is 3. The binary space drops to 0 in script style, and Open before
        // Relation gets none.
        Assert.Equal(expected, MathSpacing.Between(left, right, style, em), 9);
    }

    [Theory]
    [InlineData(MathStyle.Text, MathStyle.Script, MathStyle.ScriptCramped, MathStyle.Script, MathStyle.ScriptCramped)]
    [InlineData(MathStyle.Display, MathStyle.Script, MathStyle.ScriptCramped, MathStyle.Text, MathStyle.TextCramped)]
    [InlineData(MathStyle.TextCramped, MathStyle.ScriptCramped, MathStyle.ScriptCramped, MathStyle.ScriptCramped, MathStyle.ScriptCramped)]
    [InlineData(MathStyle.Script, MathStyle.ScriptScript, MathStyle.ScriptScriptCramped, MathStyle.ScriptScript, MathStyle.ScriptScriptCramped)]
    [InlineData(MathStyle.ScriptScript, MathStyle.ScriptScript, MathStyle.ScriptScriptCramped, MathStyle.ScriptScript, MathStyle.ScriptScriptCramped)]
    public void StyleRules_GiveScriptAndFractionStyles(MathStyle style, MathStyle sup, MathStyle sub, MathStyle num, MathStyle den)
    {
        // Superscripts of text and display go to script, and subscripts and denominators become
        // cramped. ScriptScript is the smallest style, and a cramped style stays cramped in every
        // position.
        Assert.Equal((sup, sub, num, den), (style.Superscript(), style.Subscript(), style.FractionNumerator(), style.FractionDenominator()));
    }

    [Fact]
    public void Boxes_PlaceChildrenByOffsetAndRulesFromTheirDepth()
    {
        var rule = new RuleBox(3, 4, 0.5);
        var row = CompositeBox.Row([new KernBox(2), new RuleBox(0.5, 1, 0), rule]);
        var raised = new CompositeBox([(rule, 2, 1)]);

        // The row width sums its children, 2 + 0.5 + 3 = 5.5, and takes the largest height and
        // depth. The raised box moves the rule 2 right and 1 up, giving width 5 and height 5. Its
        // depth 0.5 − 1 falls below zero and is reported as 0.
        Assert.Equal((5.5, 4, 0.5), (row.Width, row.Height, row.Depth));
        Assert.Equal((5, 5, 0), (raised.Width, raised.Height, raised.Depth));
        var placement = row.Place(10, 20);
        Assert.Empty(placement.Glyphs);
        // The kern emits nothing and only shifts x to 12. Rules are placed from their lower edge:
        // the second starts 0.5 below the baseline at y 19.5 and spans height plus depth, 4.5.
        Assert.Equal([new PlacedRule(12, 20, 0.5, 1), new PlacedRule(12.5, 19.5, 3, 4.5)], placement.Rules);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-1)]
    [InlineData(double.NaN)]
    [InlineData(double.PositiveInfinity)]
    public void Compose_RejectsABadSizeBeforeTheFontIsRead(double size)
    {
        // The font buffer is empty, yet the size is checked first, so the exception names options.
        Assert.Throws<ArgumentException>("options", () => MathFormula.Compose("x", new FormulaOptions(ReadOnlyMemory<byte>.Empty, size)));
    }

    [Fact]
    public void Formula_ChecksItsArgumentsBeforeTheFrameIsBuilt()
    {
        var doc = new FlowDocument(PageSize.A4);

        // Each null argument is reported by its parameter name before a frame exists.
        Assert.Throws<ArgumentNullException>("latex", () => doc.Formula(null!, new FormulaOptions(ReadOnlyMemory<byte>.Empty)));
        Assert.Throws<ArgumentNullException>("options", () => doc.Formula("x", null!));
    }
}
