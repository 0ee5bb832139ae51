using System;

namespace AlnoTo.Layout;

/// <summary>
/// Anchor into a named flow frame: a character <paramref name="Offset"/> and
/// optional <paramref name="Length"/> of the text spanned there, with the
/// anchored text optionally kept in <see cref="Text"/>. Negative offsets and
/// lengths are clamped to zero; a missing frame name becomes empty.
/// </summary>
public sealed record FlowAnchor(string FrameName, int Offset = 0, int Length = 0,
   string Text = null)
{
   /// <summary>
   /// Text is stored as given, and null is allowed.
   /// </summary>
   public string Text { get; init; } = Text;

   public string FrameName { get; init; } = FrameName ?? string.Empty;

   /// <summary>
   /// Clamping runs only at construction. A with-expression or init assignment stores the value
   /// unclamped.
   /// </summary>
   public int Offset { get; init; } = Math.Max(0, Offset);

   public int Length { get; init; } = Math.Max(0, Length);
}
