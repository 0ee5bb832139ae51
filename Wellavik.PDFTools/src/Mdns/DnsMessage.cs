using System;
using System.Collections.Generic;
using System.Net;

namespace Wellavik.PDFTools.Mdns;

/// <summary>
/// Eine DNS-Nachricht: Kopf und die vier Sektionen in Drahtreihenfolge.
/// </summary>
public sealed record DnsMessage(
    DnsMessageHeader Header,
    IReadOnlyList<DnsQuestion> Questions,
    IReadOnlyList<DnsResourceRecord> Answers,
    IReadOnlyList<DnsResourceRecord> Authority,
    IReadOnlyList<DnsResourceRecord> Additional);

/// <summary>
/// Der Kopf einer DNS-Nachricht ohne die Sektionszaehler (die ergeben sich aus den Listen).
/// </summary>
public sealed record DnsMessageHeader(
    ushort Id,
    bool IsResponse,
    byte Opcode,
    bool AuthoritativeAnswer,
    bool Truncated,
    bool RecursionDesired,
    bool RecursionAvailable,
    byte ResponseCode);

/// <summary>
/// Eine Frage; in mDNS bittet das oberste Klassenbit um eine Unicast-Antwort.
/// </summary>
public sealed record DnsQuestion(
    DnsName Name,
    DnsRecordType Type,
    DnsRecordClass Class,
    bool UnicastResponseRequested);

/// <summary>
/// Ein Datensatz; in mDNS ist das oberste Klassenbit das Cache-Flush-Zeichen. Der Typ folgt
/// aus den Nutzdaten.
/// </summary>
public sealed record DnsResourceRecord(
    DnsName Name,
    DnsRecordClass Class,
    bool CacheFlush,
    uint Ttl,
    DnsRecordData Data)
{
    /// <summary>Der Typ des Datensatzes, wie ihn die Nutzdaten tragen.</summary>
    public DnsRecordType Type => Data.Type;
}

/// <summary>Die Nutzdaten eines Datensatzes.</summary>
public abstract record DnsRecordData
{
    /// <summary>Der Typ, zu dem diese Nutzdaten gehoeren.</summary>
    public abstract DnsRecordType Type { get; }
}

/// <summary>PTR: Verweis auf einen anderen Namen.</summary>
public sealed record DnsPtrData(DnsName Target) : DnsRecordData
{
    public override DnsRecordType Type => DnsRecordType.PTR;
}

/// <summary>SRV: Dienstort mit Vorrang, Gewicht, Port und Zielrechner.</summary>
public sealed record DnsSrvData(ushort Priority, ushort Weight, ushort Port, DnsName Target) : DnsRecordData
{
    public override DnsRecordType Type => DnsRecordType.SRV;
}

/// <summary>TXT: die Zeichenketten in Reihenfolge.</summary>
public sealed record DnsTxtData(IReadOnlyList<string> Entries) : DnsRecordData
{
    public override DnsRecordType Type => DnsRecordType.TXT;
}

/// <summary>A: eine IPv4-Adresse.</summary>
public sealed record DnsAData(IPAddress Address) : DnsRecordData
{
    public override DnsRecordType Type => DnsRecordType.A;
}

/// <summary>AAAA: eine IPv6-Adresse.</summary>
public sealed record DnsAaaaData(IPAddress Address) : DnsRecordData
{
    public override DnsRecordType Type => DnsRecordType.AAAA;
}

/// <summary>Nutzdaten eines Typs, den dieser Leser nicht zerlegt, als rohe Bytes.</summary>
public sealed record DnsRawData(DnsRecordType RecordType, ReadOnlyMemory<byte> Bytes) : DnsRecordData
{
    public override DnsRecordType Type => RecordType;
}
