/*
 * Holds an in-memory model of stories, tables, styled text runs, gradients, drop shadows and a
 * tree of tagged XML elements, with no parsing or rendering logic of its own. A story holds
 * paragraphs, and each paragraph holds runs and may carry a table and anchored items. A table's
 * cells hold paragraphs again, so text can nest through tables to any depth.
 */
using System.Text;

namespace Wellavik.PDFTools.Idml;

public sealed record IdmlDropShadow(double XOffset, double YOffset, double Size, double Opacity,
    string EffectColor, string BlendMode, double Spread, double Noise);

public sealed record IdmlGradient(string Self, bool IsRadial,
    IReadOnlyList<(string ColorId, double Midpoint)> Stops);

public sealed class IdmlRun
{
    public string Text { get; set; } = string.Empty;
    public string? AppliedCharacterStyle { get; set; }
    public string? FontStyle { get; set; }
    public string? AppliedFont { get; set; }
    public double? PointSize { get; set; }
    public string? FillColor { get; set; }
    public bool Underline { get; set; }
    public bool StrikeThrough { get; set; }
    public List<string> AppliedConditions { get; } = [];
}

/// <summary>
/// Record equality compares Paragraphs by reference, so two cells whose content is equal but held
/// in separate lists are not equal.
/// </summary>
public sealed record IdmlTableCell(int Row, int Column, int RowSpan, int ColumnSpan,
    IReadOnlyList<IdmlParagraph> Paragraphs)
{
    public string? FillColor { get; init; }
    public (string, double) TopEdge { get; init; }
    public (string, double) RightEdge { get; init; }
    public (string, double) BottomEdge { get; init; }
    public (string, double) LeftEdge { get; init; }
    public double Inset { get; init; }
}

public sealed class IdmlTable
{
    public int BodyRowCount { get; set; }
    public int HeaderRowCount { get; set; }
    public int ColumnCount { get; set; }
    public int AnchorOffset { get; set; }
    public List<double> ColumnWidths { get; } = [];
    public List<IdmlTableCell> Cells { get; } = [];
}

public sealed class IdmlParagraph
{
    public string? AppliedParagraphStyle { get; set; }
    public string? Justification { get; set; }
    public List<IdmlRun> Runs { get; } = [];
    public IdmlTable? Table { get; set; }
    public List<IdmlPageItem> AnchoredItems { get; } = [];
}

public sealed class IdmlStory
{
    public IdmlStory(string self)
    {
        Self = self;
        Paragraphs = [];
    }

    public string Self { get; }
    public List<IdmlParagraph> Paragraphs { get; }

    /// <summary>
    /// Rebuilt on each read: every paragraph's run texts are joined and then followed by '\n'. For
    /// example, a paragraph with runs "Hi" and " there" followed by a paragraph with run "End"
    /// gives "Hi there\nEnd\n". Tables and anchored items add no text, and a story with no
    /// paragraphs gives an empty string.
    /// </summary>
    public string Text
    {
        get
        {
            StringBuilder builder = new();
            foreach (IdmlParagraph paragraph in Paragraphs)
            {
                foreach (IdmlRun run in paragraph.Runs) builder.Append(run.Text);
                builder.Append('\n');
            }

            return builder.ToString();
        }
    }
}

public sealed record IdmlXmlAttribute(string Name, string Value);

public sealed record IdmlXmlTag(string Name, string Color);

/// <summary>
/// Children make the elements a tree, and the integer positions stay 0 until they are set.
/// </summary>
public sealed class IdmlXmlElement(string self, string tag)
{
    public string Self { get; } = self;
    public string Tag { get; } = tag;
    public string? XmlContent { get; set; }
    public List<IdmlXmlAttribute> Attributes { get; } = [];
    public List<IdmlXmlElement> Children { get; } = [];
    public string? HostStory { get; set; }
    public int Start { get; set; }
    public int End { get; set; }
    public string? ContentStory { get; set; }
    public int ContentStart { get; set; }
    public int ContentEnd { get; set; }
}
