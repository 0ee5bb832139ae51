/*
 * Wire codes of IPP: delimiter bytes that open attribute groups or end the attribute part, 16-bit
 * operation codes of requests, status codes of responses, and the value tags written before each
 * attribute value. IppReader checks incoming delimiter bytes against IppDelimiterTag and treats a
 * message as a request only if its header code is an IppOperation member, so adding or removing
 * members here changes what it accepts and how it classifies messages.
 */
namespace AlnoTo.Ipp;

/// <summary>Attributgruppen-Trenner des IPP-Protokolls.</summary>
public enum IppDelimiterTag : byte
{
    OperationAttributes = 0x01,
    JobAttributes = 0x02,
    /// <summary>
    /// Ends the attribute part; the writer places it after the last group, and every byte that
    /// follows is document data.
    /// </summary>
    EndOfAttributes = 0x03,
    PrinterAttributes = 0x04,
    UnsupportedAttributes = 0x05
}

/// <summary>Operationscodes in Anfragen.</summary>
public enum IppOperation : ushort
{
    PrintJob = 0x0002,
    ValidateJob = 0x0004,
    CreateJob = 0x0005,
    SendDocument = 0x0006,
    CancelJob = 0x0008,
    GetJobAttributes = 0x0009,
    GetJobs = 0x000A,
    GetPrinterAttributes = 0x000B,
    HoldJob = 0x000C,
    ReleaseJob = 0x000D,
    RestartJob = 0x000E,
    PausePrinter = 0x0010,
    PurgeJobs = 0x0012,
    CancelMyJobs = 0x0039,
    CloseJob = 0x003B,
    IdentifyPrinter = 0x003C,
}

/// <summary>Statuscodes in Antworten.</summary>
public enum IppStatus : ushort
{
    Ok = 0x0000,
    OkIgnoredOrSubstitutedAttributes = 0x0001,
    ClientErrorBadRequest = 0x0400,
    ClientErrorNotPossible = 0x0404,
    ClientErrorForbidden = 0x0401,
    ClientErrorNotAuthenticated = 0x0402,
    ClientErrorNotAuthorized = 0x0403,
    ClientErrorNotFound = 0x0406,
    ClientErrorRequestEntityTooLarge = 0x0408,
    ClientErrorDocumentFormatNotSupported = 0x040A,
    ClientErrorAttributesOrValuesNotSupported = 0x040B,
    ClientErrorDocumentFormatError = 0x0411,
    ServerErrorInternalError = 0x0500,
    ServerErrorOperationNotSupported = 0x0501,
    ServerErrorServiceUnavailable = 0x0503,
}

/// <summary>Wert-Kennungen (Tags) der IPP-Attribute.</summary>
public enum IppValueTag : byte
{
    /// <summary>
    /// Lowest value tag: the reader treats any tag byte below 0x10 as a delimiter.
    /// </summary>
    Unsupported = 0x10,
    Unknown = 0x12,
    NoValue = 0x13,
    Integer = 0x21,
    Boolean = 0x22,
    Enum = 0x23,
    OctetString = 0x30,
    DateTime = 0x31,
    Resolution = 0x32,
    RangeOfInteger = 0x33,
    BeginCollection = 0x34,
    TextWithLanguage = 0x35,
    NameWithLanguage = 0x36,
    EndCollection = 0x37,
    TextWithoutLanguage = 0x41,
    NameWithoutLanguage = 0x42,
    Keyword = 0x44,
    Uri = 0x45,
    UriScheme = 0x46,
    Charset = 0x47,
    NaturalLanguage = 0x48,
    MimeMediaType = 0x49,
    MemberAttrName = 0x4A
}
