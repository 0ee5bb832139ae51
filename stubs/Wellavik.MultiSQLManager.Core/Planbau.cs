// Stand-in for the host program MultiSQL Manager (its assembly Wellavik.MultiSQLManager.Core,
// not in this tree): the helper with which plug-ins build plan trees.
namespace Wellavik.MultiSQLManager.Core;

/// <summary>Hilfen für den Bau eines Ausführungsplans.</summary>
public static class Planbau
{
    /// <summary>Die längste Detailzeile eines Planknotens.</summary>
    public const int HoechstDetail = 400;

    /// <summary>Das erste Schlüsselwort einer Anweisung in Grossbuchstaben, nach Leerraum und Kommentaren.</summary>
    public static string Anweisungsart(string anweisung)
    {
        ArgumentNullException.ThrowIfNull(anweisung);
        int i = 0;
        while (i < anweisung.Length)
        {
            if (char.IsWhiteSpace(anweisung[i]))
                i++;
            else if (anweisung.AsSpan(i).StartsWith("--"))
                i = anweisung.IndexOf('\n', i) is var n and >= 0 ? n + 1 : anweisung.Length;
            else if (anweisung.AsSpan(i).StartsWith("/*"))
                i = anweisung.IndexOf("*/", i + 2, StringComparison.Ordinal) is var e and >= 0 ? e + 2 : anweisung.Length;
            else
                break;
        }
        int anfang = i;
        while (i < anweisung.Length && char.IsAsciiLetter(anweisung[i]))
            i++;
        return anweisung[anfang..i].ToUpperInvariant();
    }

    /// <summary>Ein Planknoten.</summary>
    public static Planknoten Knoten(string operation, string detail, double? kosten, double? zeilen, double? zeit,
        string? objekt, string? index, IReadOnlyList<string> warnungen, IReadOnlyList<Planknoten> kinder)
        => new(operation, detail, kosten, zeilen, zeit, objekt, index, warnungen, kinder);

    /// <summary>Der Text ohne Zeilenumbrüche, auf <see cref="HoechstDetail"/> Zeichen gekürzt.</summary>
    public static string Kuerze(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string eine = text.ReplaceLineEndings(" ").Trim();
        return eine.Length <= HoechstDetail ? eine : eine[..HoechstDetail] + "…";
    }
}
