using System.Text;

namespace Wellavik.Data.MelsaNo.Cli.Formate;

/// <summary>
/// Bausteine für die XML-Ausgabe: Zeichenketten bleiben unverändert, nur in XML 1.0 unzulässige
/// Steuerzeichen (wie <c>u1F</c>) entfallen, anders als bei JSON.
/// </summary>
internal static class Xml
{
    /// <summary>Schreibt den Text so, dass er bis auf in XML 1.0 unzulässige Zeichen unverändert bleibt.</summary>
    public static void Maskiere(StringBuilder bau, string text)
    {
        // Only &, < and > are replaced. Quotes stay as they are, which is valid in element text.
        foreach (var zeichen in text)
        {
            switch (zeichen)
            {
                case '&':
                    bau.Append("&amp;");
                    break;
                case '<':
                    bau.Append("&lt;");
                    break;
                case '>':
                    bau.Append("&gt;");
                    break;
                default:
                    if ((zeichen < ' ' && zeichen is not '\t' and not '\n' and not '\r') || zeichen is '\uFFFE' or '\uFFFF')
                        break;
                    bau.Append(zeichen);
                    break;
            }
        }
    }

    /// <summary>Schreibt einen Spaltennamen als Attribut.</summary>
    public static void MaskiereAttribut(StringBuilder bau, string text)
    {
        foreach (var zeichen in text)
        {
            switch (zeichen)
            {
                case '&':
                    bau.Append("&amp;");
                    break;
                case '<':
                    bau.Append("&lt;");
                    break;
                case '>':
                    bau.Append("&gt;");
                    break;
                // Quotes are escaped because attributes here are written in double quotes. An
                // apostrophe passes through unchanged, so single-quoted attributes would not be
                // covered.
                case '"':
                    bau.Append("&quot;");
                    break;
                default:
                    bau.Append(zeichen);
                    break;
            }
        }
    }

    /// <summary>
    /// Trifft nur auf nüchterne Namen wie <c>n</c>, <c>LokalerName</c>.
    /// </summary>
    public static bool IstGueltigerName(string name) =>
        name.Length > 0
        && (char.IsLetter(name[0]) || name[0] is '_')
        && name.All(z => char.IsLetterOrDigit(z) || z is '-' or '.' or '_');
}
