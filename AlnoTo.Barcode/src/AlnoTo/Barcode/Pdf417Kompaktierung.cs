namespace AlnoTo.Barcode;

/// <summary>
/// Kompaktierungsmodus für PDF417.
/// </summary>
public enum Pdf417Kompaktierung
{
    /// <summary>Automatisch nach Eingabeinhalt wählen (base-900 für längere Zahlen, Text, Bytes).</summary>
    Automatisch,
    /// <summary>Erzwinge reinen Text-Modus (erzwungenes Latch, auch wenn weniger effizient).</summary>
    Text,
    /// <summary>Erzwinge Byte-Modus.</summary>
    Byte,
    /// <summary>Erzwinge Numerik-Modus (alle Eingabezeichen müssen ASCII-Ziffern 0-9 sein).</summary>
    Zahl,
}
