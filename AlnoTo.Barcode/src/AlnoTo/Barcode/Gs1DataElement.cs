using System.Linq;
using CharsetSupport;

namespace AlnoTo.Barcode;

/// <summary>Datenfeld im GS1-Element-String: Anwendungsbezeichner plus Nutzdaten.</summary>
public readonly record struct Gs1Element(string ApplicationIdentifier, string Value);

/// <summary>
/// GS1-128: Code 128 mit vorangestelltem FNC1-Startzeichen. Jedes variabel lange Datenfeld
/// außer dem letzten wird durch FNC1 beendet.
/// </summary>
public static class Gs1_128
{
    /// <summary>Ruhezone in Modulen.</summary>
    public const int QuietZoneModules = 10;

    /// <summary>
    /// Kodiert die Datenfelder. Der Klartext ist der Klammernformat-String: Anwendungsbezeichner
    /// in runden Klammern gefolgt von ihren Nutzdaten, ohne Trenner.
    /// </summary>
    public static LinearBarcodeSymbol Encode(params Gs1Element[] elements)
    {
        System.ArgumentNullException.ThrowIfNull(elements);
        if (elements.Length == 0) { throw new BarcodeEncodingException("Es ist kein Datenfeld angegeben. Ein GS1-128 ohne Anwendungsbezeichner traegt keine auswertbare Information."); }
        // The leading FNC1 marks the symbol as GS1-128 and appears in neither the caption nor the
        // content.
        System.Collections.Generic.List<Code128Char> symbol = [Code128Char.CreateFnc1];
        System.Text.StringBuilder human = new();
        System.Text.StringBuilder decoded = new();
        for (int f = 0; f < elements.Length; f++)
        {
            Gs1Element element = elements[f];
            // Each element is validated before any of its characters are appended.
            Gs1AiDefinition definition = Gs1ApplicationIdentifiers.Validate(element);
            // Example: (01)"09501101530003" and (10)"ABC" give the caption
            // "(01)09501101530003(10)ABC" and the content "010950110153000310ABC".
            human.Append('(').Append(element.ApplicationIdentifier).Append(')').Append(element.Value);
            decoded.Append(element.ApplicationIdentifier).Append(element.Value);
            foreach (char c in element.ApplicationIdentifier) { symbol.Add(Code128Char.FromChar(c)); }
            foreach (char c in element.Value) { symbol.Add(Code128Char.FromChar(c)); }
            // Fixed-length fields need no separator, and the last field needs none because the
            // symbol ends there. Example: a variable-length (10)"ABC" followed by another field
            // gets FNC1 after "ABC".
            if (!definition.HasFixedLength && f < elements.Length - 1) { symbol.Add(Code128Char.CreateFnc1); }
        }
        LinearBarcodeSymbol body = Code128.BuildSymbol(symbol, Code128Subset.Automatic, human.ToString());
        // Der Inhalt ist der Element-String ohne Klammern.
        return new LinearBarcodeSymbol(body.Modules.ToArray(), body.ExtendedBars.ToArray(), body.QuietZoneLeftModules, body.QuietZoneRightModules, decoded.ToString(), body.EncodedCharacters, body.Caption);
    }
}
