namespace AlnoTo.Barcode;

/// <summary>
/// Von der Bibliothek unterstuetzte Barcode-Symbologien.
/// </summary>
public enum BarcodeSymbology
{
    /// <summary>
    /// Code 128 (alle Subsets; A/B/C/Auto waehlbar).
    /// </summary>
    Code128,
    /// <summary>
    /// Code 39 (mit optionalem Mod-43 Check-Digit).
    /// </summary>
    Code39,
    /// <summary>
    /// QR Code (Modelle 1 und 2, Versionen 1-40).
    /// </summary>
    Qr,
    /// <summary>
    /// PDF417 (ISO/IEC 15438, Byte-, Text- und Numerik-Kompaktierung).
    /// </summary>
    Pdf417,
    /// <summary>EAN-13 (ISBN 13), 13-stelliger Handelsartikelcode mit Prüfziffer.</summary>
    Ean13,
    /// <summary>EAN-8, 8-stelliger Handelsartikelcode für kleine Verpackungen.</summary>
    Ean8,
    /// <summary>UPC-A, 12-stelliger Handelscode (US/CA).</summary>
    UpcA,
    /// <summary>UPC-E, komprimierter 8-stelliger UPC-Code.</summary>
    UpcE,
    /// <summary>GS1-128 (FNC1-tagged Code 128 fuer Identifikatoren wie GTIN/Lot/Expiry).</summary>
    Gs1_128,
    /// <summary>Data Matrix, 2D-Industriecode.</summary>
    DataMatrix,
    /// <summary>Aztec Code, 2D-Matrixcode (ISO/IEC 24778, Layer/Spiral).</summary>
    Aztec,
    /// <summary>Micro QR Code (Groesse M1-M4).</summary>
    MicroQr,
    /// <summary>Rectangular Micro QR Code (rMQR, ISO/IEC 23941).</summary>
    Rmqr,
    /// <summary>Code 93, kompakte Variante von Code 39 mit zwei Check-Digits.</summary>
    Code93,
    /// <summary>Interleaved 2 of 5 (ITF), nur Ziffern mit modulo-10 Check-Digit (ISO/IEC 16390).</summary>
    Itf,
    /// <summary>Codabar (NW-7), Start/Stop A-D, Anwendung in Bibliotheken/Krankenhaus.</summary>
    Codabar,
    /// <summary>MSI Plessey, nur Ziffern, mit verschiedenen Check-Digit-Algorithmen.</summary>
    Msi,
    /// <summary>ISBN, EAN-13-Codierung mit fuehrendem 978/979 (alte ISBN-10 werden konvertiert).</summary>
    Isbn,
    /// <summary>Pharmacode, Zahlen 3..131070 als Balken-Abstand-Muster.</summary>
    Pharmacode,
    /// <summary>GS1 DataBar Omnidirectional (GTIN-14, kompakt).</summary>
    Gs1DataBar,
    /// <summary>GS1 DataBar Limited (GTIN-14 mit eingeschraenktem Lesebereich).</summary>
    Gs1DataBarLimited,
    /// <summary>GS1 DataBar Stacked (GTIN-14 in zwei gestapelten Reihen).</summary>
    Gs1DataBarStacked,
    /// <summary>GS1 DataBar Stacked Omnidirectional (zweireihige Omni-Variante).</summary>
    Gs1DataBarStackedOmnidirectional,
    /// <summary>GS1 DataBar Expanded (GS1-128 kompatible Elementstrings mit FNC1, einreihig).</summary>
    Gs1DataBarExpanded,

    /// <summary>Code 11 (Telegrafencode), Ziffern 0-9 mit Minus und Check-Digits.</summary>
    Code11,

    /// <summary>Code 32 (italienischer Pharmacode), 9-stellige Zahl.</summary>
    Code32,

    /// <summary>PZN Code (Pharmazentralnummer).</summary>
    Pzn,

    /// <summary>GS1 EAN-14 (GTIN-14 Logistikcode, 14-stellig mit Loading-Level-Indikator).</summary>
    Ean14,

    /// <summary>NVE-18 (Nummer der Versandeinheit, entspricht SSCC).</summary>
    Nve18,

    /// <summary>Industrial 2 of 5 (nur Ziffern).</summary>
    IndustrialTwoOfFive,

    /// <summary>IATA 2 of 5 (Luftfracht).</summary>
    IataTwoOfFive,

    /// <summary>LEITCODE (Deutsche Post).</summary>
    Leitcode,

    /// <summary>IDENTCODE (Deutsche Post).</summary>
    Identcode,

    /// <summary>Matrix 2 of 5 (nur Ziffern).</summary>
    MatrixTwoOfFive,

    /// <summary>Datalogic 2 of 5 (nur Ziffern).</summary>
    DatalogicTwoOfFive,

    /// <summary>Telepen (ASCII, modulo-127 Check).</summary>
    Telepen,

    /// <summary>Plessey (mit CRC-Check).</summary>
    Plessey,

    /// <summary>HIBC Code 39 (Health-Care, "+" Prefix, modulo-43 Check-Digit).</summary>
    HibcCode39,

    /// <summary>HIBC Code 128 (Health-Care, "+" Prefix).</summary>
    HibcCode128,

    /// <summary>Vehicle Identification Number Barcode (17-stellige VIN).</summary>
    Vin,

    /// <summary>USPS POSTNET Postal Barcode.</summary>
    Postnet,

    /// <summary>USPS PLANET Postal Barcode.</summary>
    Planet,

    /// <summary>Royal Mail RM4SCC UK postal barcode.</summary>
    Rm4scc,

    /// <summary>Dutch KIX postal barcode.</summary>
    Kix,
}
