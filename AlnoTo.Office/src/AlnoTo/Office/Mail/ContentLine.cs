using System.Text;

namespace AlnoTo.Office.Mail;

/// <summary>Eine zerlegte .ics-/.vcf-Zeile unter den Namen, die VCard nennt; sie steht für eine <see cref="Inhaltszeile"/>.</summary>
internal sealed class ContentLine(Inhaltszeile zeile)
{
    /// <summary>Der Name der Eigenschaft.</summary>
    public string Name() => zeile.Name;

    /// <summary>Der Wert, noch maskiert.</summary>
    public string Wert() => zeile.Wert;

    /// <summary>Ob der Parameter <paramref name="name"/> den Wert <paramref name="wert"/> trägt.</summary>
    public bool Hat(string name, string wert) => zeile.Hat(name, wert);
}

/// <summary>Der Parser für .ics und .vcf unter den Namen, die VCard nennt; er steht für <see cref="Inhaltszeilen"/>.</summary>
internal static class ContentLineCodec
{
    /// <summary>Entfaltet und zerlegt den Text in Zeilen.</summary>
    public static List<ContentLine> Lies(string text) => [.. Inhaltszeilen.Lies(text).Select(z => new ContentLine(z))];

    /// <summary>Schreibt eine Zeile mit Faltung.</summary>
    public static void Schreibe(StringBuilder sb, string zeile) => Inhaltszeilen.Schreibe(sb, zeile);

    /// <summary>Hebt die Textmaskierung auf.</summary>
    public static string Text(string wert) => Inhaltszeilen.Text(wert);

    /// <summary>Maskiert Text für eine Wertzeile.</summary>
    public static string Maskiere(string text) => Inhaltszeilen.Maskiere(text);

    /// <summary>Teilt einen strukturierten Wert an nichtmaskierten Semikola.</summary>
    public static List<string> Felder(string wert) => Inhaltszeilen.Felder(wert);
}
