/*
 * Immutable value pairing a word's text with its X position and baseline.
 */
namespace AlnoTo.Layout;

public readonly record struct PositionedWord( string Text , double X , double Baseline );
