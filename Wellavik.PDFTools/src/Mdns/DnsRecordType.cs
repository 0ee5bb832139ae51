namespace Wellavik.PDFTools.Mdns;

/// <summary>
/// DNS record types (the subset relevant for mDNS).
/// </summary>
public enum DnsRecordType : ushort
{
    /// <summary>
    /// Values are the DNS wire TYPE codes; Any is the query-only type 255.
    /// </summary>
    A = 0x0001,
    PTR = 0x000C,
    TXT = 0x0010,
    AAAA = 0x001C,
    SRV = 0x0021,
    Any = 0x00FF,
}
