namespace Wellavik.PDFTools.Xml;

/// <summary>Schweregrad einer Rueckmeldung des XML-Imports (STRKRV011 FS 23.3).</summary>
public enum XmlImportSeverity { Info, Warning }

/// <summary>Stabile Rueckmeldungskennungen des XML-Imports (STRKRV011 FS 23.3).</summary>
public static class XmlImportFindingCodes
{
    /// <summary>Eingabetext nicht wohlgeformt.</summary>
    public const string NotXml = "XML_NOT_WELL_FORMED";

    /// <summary>Wohlgeformtes XML ohne verwertbaren Text.</summary>
    public const string Empty = "XML_EMPTY";

    /// <summary>Unbekanntes Blockelement.</summary>
    public const string UnknownBlock = "XML_UNKNOWN_BLOCK";

    /// <summary>Unbekanntes Inline-Element.</summary>
    public const string UnknownInline = "XML_UNKNOWN_INLINE";

    /// <summary>Verschachteltes Blockelement flach uebernommen.</summary>
    public const string NestedBlockFlattened = "XML_NESTED_BLOCK_FLATTENED";
}
