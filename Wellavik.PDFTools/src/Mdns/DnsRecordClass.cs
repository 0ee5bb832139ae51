namespace Wellavik.PDFTools.Mdns;

/// <summary>
/// DNS record class — mDNS uses Internet class only.
/// </summary>
public enum DnsRecordClass : ushort
{
    /// <summary>
    /// mDNS uses the class field's top bit as a flag, so mask it before comparing.
    /// </summary>
    Internet = 0x0001,
}
