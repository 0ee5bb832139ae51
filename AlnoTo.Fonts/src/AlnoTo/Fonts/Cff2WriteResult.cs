/*
 * Pairs the written font bytes with a read-only list of text notes.
 */
#nullable enable
using System.Collections.Generic;

namespace AlnoTo.Fonts;

public sealed record Cff2WriteResult(byte[] Font, IReadOnlyList<string> Notes);
