using System.Globalization;

namespace Wellavik.PDFTools.Rtf;

/// <summary>Die LCID-Zahl einer Sprachkennung fuer <c>\lang</c>, aus den Kulturdaten der Laufzeit.</summary>
internal static class RtfLanguageIds
{
    /// <summary>Die LCID zu <paramref name="sprache"/> (etwa „de-DE“ → 1031); null, wenn die Laufzeit keine kennt.</summary>
    public static int? Lcid(string sprache)
    {
        try
        {
            int lcid = CultureInfo.GetCultureInfo(sprache).LCID;
            // 0x1000 steht fuer eine Kultur ohne eigene LCID, 0x7F fuer die neutrale Kultur.
            return lcid is 0 or 0x7F or 0x1000 ? null : lcid;
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }
}
