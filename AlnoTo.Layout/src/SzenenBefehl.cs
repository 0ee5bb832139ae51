/*
 * Record pairing a string Befehl with a list of untyped, nullable Argumente.
 */
namespace AlnoTo.Layout;

public sealed record SzenenBefehl(string Befehl, IReadOnlyList<object?> Argumente);
