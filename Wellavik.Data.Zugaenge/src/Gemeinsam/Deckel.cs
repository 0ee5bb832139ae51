namespace Wellavik.Data.Gemeinsam;

/// <summary>Kürzt Texte, die in eine Meldung gehen.</summary>
internal static class Deckel
{
    /// <summary>Der Text, auf höchstens <paramref name="max"/> Zeichen gekürzt; ein gekürzter endet mit „…“.</summary>
    internal static string Kurz(string text, int max)
        => text.Length <= max ? text : string.Concat(text.AsSpan(0, Math.Max(0, max - 1)), "…");
}
