using System;

namespace AlnoTo.Layout;

/// <summary>
/// A tab stop: a <see cref="Position"/>, an <see cref="Alignment"/>, an optional <see cref="Leader"/>
/// character, and an <see cref="AlignmentCharacter"/> for <see cref="TabStopAlignment.Decimal"/>
/// (the delimiter aligns with the stop).
/// </summary>
public sealed record TabStop(double Position,
    TabStopAlignment Alignment = TabStopAlignment.Left,
    char AlignmentCharacter = '.',
    char? Leader = null);
