// Steht für einen TDS-Server (SQL Server oder einen MelsaNo/KSQL-Server): das Paket-Ein- und -Ausgeben
// des Protokolls und die TLS-Verhandlung in PRELOGIN-Paketen.
using System.Buffers.Binary;

namespace Wellavik.TdsServer;

/// <summary>Die TDS-Pakete einer Sitzung: liest und schreibt ganze Nachrichten.</summary>
internal sealed class Paketstrom(Stream strom)
{
    public const byte SqlBatch = 1, Rpc = 3, Antwort = 4, Abbruch = 6, Massenlast = 7, Transaktion = 14, Anmeldung = 16, Vorspann = 18;

    public Stream Strom { get; set; } = strom;
    public int Paketgroesse { get; set; } = 4096;

    /// <summary>Die nächste Nachricht (Art, Inhalt) oder null am Ende der Verbindung.</summary>
    public async Task<(byte Art, byte[] Inhalt)?> LiesAsync()
    {
        var kopf = new byte[8];
        using var inhalt = new MemoryStream();
        byte art = 0;
        while (true)
        {
            if (!await GanzAsync(kopf)) return null;
            art = kopf[0];
            var laenge = BinaryPrimitives.ReadUInt16BigEndian(kopf.AsSpan(2)) - 8;
            var teil = new byte[laenge];
            if (!await GanzAsync(teil)) return null;
            inhalt.Write(teil);
            // Only the end-of-message bit of the status is read, so a reset-connection bit is
            // ignored; SQL Server resets the session's state before it runs such a request.
            if ((kopf[1] & 1) != 0) return (art, inhalt.ToArray());
        }
    }

    private async Task<bool> GanzAsync(byte[] puffer)
    {
        var gelesen = 0;
        while (gelesen < puffer.Length)
        {
            var n = await Strom.ReadAsync(puffer.AsMemory(gelesen));
            if (n == 0) return false;
            gelesen += n;
        }
        return true;
    }

    /// <summary>Schreibt eine Nachricht in Paketen der ausgehandelten Größe.</summary>
    public async Task SchreibeAsync(byte art, ReadOnlyMemory<byte> inhalt)
    {
        var stueck = Paketgroesse - 8;
        byte nummer = 1;
        var stelle = 0;
        do
        {
            var n = Math.Min(stueck, inhalt.Length - stelle);
            var paket = new byte[n + 8];
            paket[0] = art;
            paket[1] = (byte)(stelle + n == inhalt.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(paket.AsSpan(2), (ushort)paket.Length);
            // The session id in bytes 4 and 5 stays zero; SQL Server fills in the session's id in
            // each packet it sends.
            paket[6] = nummer++;
            inhalt.Slice(stelle, n).CopyTo(paket.AsMemory(8));
            await Strom.WriteAsync(paket);
            stelle += n;
        } while (stelle < inhalt.Length);
        await Strom.FlushAsync();
    }
}

/// <summary>
/// Trägt während des TLS-Handschlags die TLS-Sätze in PRELOGIN-Paketen, wie TDS 7.x es will; danach
/// geht alles unverpackt durch.
/// </summary>
internal sealed class Vorspannstrom(Stream innen) : Stream
{
    public bool Verpackt { get; set; } = true;
    private byte[] _rest = [];
    private bool _roh;
    private int _stelle;

    public override async ValueTask<int> ReadAsync(Memory<byte> puffer, CancellationToken abbruch = default)
    {
        if (_roh) return await innen.ReadAsync(puffer, abbruch);
        if (puffer.Length == 0) return 0;
        if (_stelle >= _rest.Length)
        {
            var kopf = new byte[8];
            if (!await GanzAsync(kopf.AsMemory(0, 1), abbruch)) return 0;
            // Manche Treiber schicken ihre letzten Handschlag-Sätze und die Anmeldung in PRELOGIN-Paketen,
            // andere schon als bloße TLS-Sätze (die mit 0x14 bis 0x17 beginnen).
            if (kopf[0] != Paketstrom.Vorspann)
            {
                _roh = true;
                puffer.Span[0] = kopf[0];
                return 1;
            }
            if (!await GanzAsync(kopf.AsMemory(1), abbruch)) return 0;
            _rest = new byte[BinaryPrimitives.ReadUInt16BigEndian(kopf.AsSpan(2)) - 8];
            _stelle = 0;
            if (!await GanzAsync(_rest, abbruch)) return 0;
        }
        var n = Math.Min(puffer.Length, _rest.Length - _stelle);
        _rest.AsMemory(_stelle, n).CopyTo(puffer);
        _stelle += n;
        return n;
    }

    private async Task<bool> GanzAsync(Memory<byte> puffer, CancellationToken abbruch)
    {
        var gelesen = 0;
        while (gelesen < puffer.Length)
        {
            var n = await innen.ReadAsync(puffer[gelesen..], abbruch);
            if (n == 0) return false;
            gelesen += n;
        }
        return true;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> daten, CancellationToken abbruch = default)
    {
        if (!Verpackt) { await innen.WriteAsync(daten, abbruch); return; }
        var paket = new byte[daten.Length + 8];
        paket[0] = Paketstrom.Vorspann;
        paket[1] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(paket.AsSpan(2), (ushort)paket.Length);
        daten.CopyTo(paket.AsMemory(8));
        await innen.WriteAsync(paket, abbruch);
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken abbruch) => ReadAsync(buffer.AsMemory(offset, count), abbruch).AsTask();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken abbruch) => WriteAsync(buffer.AsMemory(offset, count), abbruch).AsTask();
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, default).GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count, default).GetAwaiter().GetResult();
    public override Task FlushAsync(CancellationToken abbruch) => innen.FlushAsync(abbruch);
    public override void Flush() => innen.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
