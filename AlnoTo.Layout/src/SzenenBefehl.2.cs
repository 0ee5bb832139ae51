/*
 * A scene command named by a string, with untyped arguments that may be null.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout;

public sealed record SzenenBefehl(string Befehl, IReadOnlyList<object?> Argumente);
