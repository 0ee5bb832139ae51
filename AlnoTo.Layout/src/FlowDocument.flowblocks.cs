using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Text;

namespace AlnoTo.Layout;

public sealed partial class FlowDocument
{
    /// <summary>Text with explicit runs, a style override and a structure tag.</summary>
    private sealed record StyleOverrideBlock(
        string Text,
        string? Language,
        StyleOverride Override,
        IReadOnlyList<StyledRunSpec> Runs,
        StructureTag Tag) : Block
    {
        /// <summary>
        /// This is not a constructor parameter, so only an object initializer or a `with`
        /// expression sets it. Otherwise it stays null. Deconstruct leaves it out, but record
        /// equality still compares it.
        /// </summary>
        public string? TaggedPDFTag { get; init; }

        /// <summary>
        /// Like TaggedPDFTag, only an initializer sets this. A block built without one has level 0.
        /// </summary>
        public int Level { get; init; }
    }

    /// <summary>A bulleted (unordered) list; items parse inline markup like a paragraph.</summary>
    private sealed record BulletedListBlock(
        IReadOnlyList<string> Items,
        ListMarker Marker,
        TextStyle Style,
        double IndentMm = 0,
        int Continue = 1)
        : Block;

    /// <summary>A glossary entry: a term with its definition.</summary>
    private sealed record GlossaryBlock(
        string Term,
        string Definition,
        string Label,
        TextStyle Style)
        : Block;

    /// <summary>A table of contents.</summary>
    private sealed record TableOfContentsBlock(TableOfContentsOptions Options) : Block;

    /// <summary>A heading with its anchor.</summary>
    private sealed record HeadingBlock(
        string Text,
        string Anchor,
        TextStyle Style,
        bool InTableOfContents)
        : Block;
}
