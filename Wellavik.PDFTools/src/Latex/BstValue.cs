namespace Wellavik.PDFTools.Latex;

/// <summary>Ein Wert auf dem Stapel des BibTeX-Stilinterpreters.</summary>
public sealed record BstValue(BstValueKind Kind, int Integer, string Text, BstFunctionBody? Function, string FunctionName)
{
    public static BstValue FromInt(int value) => new(BstValueKind.Integer, value, "", null, "");

    public static BstValue FromString(string text) => new(BstValueKind.String, 0, text, null, "");

    /// <summary>Eine Funktion; ein leerer Name steht fuer einen namenlosen Block.</summary>
    public static BstValue FromFunction(BstFunctionBody function, string name) => new(BstValueKind.Function, 0, "", function, name);

    /// <summary>Ein fehlendes Feld.</summary>
    public static BstValue Missing { get; } = new(BstValueKind.Missing, 0, "", null, "");

    /// <summary>Der Text, den <c>write$</c> ausgibt: Zahlen als Dezimalzahl, Zeichenketten wie sie sind, Funktionen mit ihrem Namen, sonst nichts.</summary>
    public string AsWriteText() => Kind switch
    {
        BstValueKind.Integer => Integer.ToString(System.Globalization.CultureInfo.InvariantCulture),
        BstValueKind.String => Text,
        BstValueKind.Function => FunctionName,
        _ => string.Empty,
    };

    /// <summary>Ein unzulaessiger Wert.</summary>
    public static BstValue Illegal { get; } = new(BstValueKind.Illegal, 0, "", null, "");
}

/// <summary>Ein Schritt eines BST-Funktionsrumpfs: Zahl, Zeichenkette, zitierter Name, Block oder Aufruf.</summary>
public sealed record BstOp(BstOpKind Kind, string Text = "", int Integer = 0, BstFunctionBody? Block = null);

/// <summary>Der Rumpf einer BST-Funktion mit ihrem Namen (leer bei einem namenlosen Block).</summary>
public sealed record BstFunctionBody(IReadOnlyList<BstOp> Ops, string Name);
