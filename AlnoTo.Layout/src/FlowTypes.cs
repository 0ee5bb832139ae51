namespace AlnoTo.Layout
{
    using System;

    /// <summary>
    /// An anchor into a frame's flow text: the character range
    /// <c>[Offset, Offset + Length)</c> in the frame <c>FrameName</c>, with an optional text
    /// excerpt. A null frame name becomes empty; negative offsets and lengths are clamped to zero.
    /// The anchor carries <b>no</b> node reference — consumers hit-test layout objects by rectangle.
    /// </summary>
    public sealed record FlowAnchor(string FrameName, int Offset = 0, int Length = 0, string? Text = null)
    {
        /// <summary>The optional text excerpt of the anchored range.</summary>
        public string? Text { get; init; } = Text;

        /// <summary>The name of the frame whose flow text holds the range.</summary>
        public string FrameName { get; init; } = FrameName ?? string.Empty;

        /// <summary>The start character of the range.</summary>
        public int Offset { get; init; } = Math.Max(0, Offset);

        /// <summary>The length of the range in characters.</summary>
        public int Length { get; init; } = Math.Max(0, Length);
    }

    /// <summary>
    /// A footnote/endnote: its body is parked into the note area; the in-flow (superscript)
    /// marker occupies the characters given by <paramref name="Anchor"/>
    /// (<see cref="FlowAnchor.Offset"/>, <see cref="FlowAnchor.Length"/>) — its <b>own</b>
    /// anchor/length (the marker glyphs are not part of the flow text).
    /// <paramref name="Numbering"/> and <paramref name="Number"/> say how the marker number is derived.
    /// </summary>
    public sealed record FlowNote(string? Id, FlowAnchor Anchor, string? Text, string Marker = "",
        FlowNoteKind Kind = FlowNoteKind.Footnote, FlowNoteNumbering Numbering = FlowNoteNumbering.Continuous, int Number = 0);
}
