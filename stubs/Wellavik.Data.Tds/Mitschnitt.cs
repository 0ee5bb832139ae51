// Steht für den Protokollteil des TDS-Treibers Wellavik.Data.Tds, soweit SqlClient ihn nicht zeigt: den
// Programmnamen aus LOGINACK und die Benutzertypen und UDT-Namen der Spaltenbeschreibungen. SqlClient
// spricht mit einem Vermittler auf Loopback in diesem Prozess; der Vermittler spricht mit dem Server,
// verschlüsselt wie der Verbindungstext es verlangt, und liest die Antworten mit, bevor er sie weitergibt.
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.SqlClient;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

internal sealed class Mitschnitt : IDisposable
{
    private readonly TcpListener _lauscher = new(IPAddress.Loopback, 0);
    private readonly List<TdsSpalte[]> _mengen = [];
    private readonly SqlConnectionStringBuilder _ziel;
    private readonly TcpClient _server;
    private TcpClient? _client;

    private Mitschnitt(SqlConnectionStringBuilder ziel, TcpClient server)
    {
        _ziel = ziel;
        _server = server;
        _lauscher.Start();
        _ = Task.Run(LaufeAsync);
    }

    /// <summary>Startet den Vermittler zum Server des Verbindungstexts; null, wenn der Server nicht zu erreichen
    /// ist (dann meldet SqlClient selbst, warum).</summary>
    public static async Task<Mitschnitt?> StarteAsync(string verbindungstext, CancellationToken abbruch)
    {
        var ziel = new SqlConnectionStringBuilder(verbindungstext);
        var (rechner, port) = Datenort(ziel.DataSource);
        var server = new TcpClient();
        try
        {
            using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
            frist.CancelAfter(TimeSpan.FromSeconds(Math.Max(ziel.ConnectTimeout, 1)));
            await server.ConnectAsync(rechner, port, frist.Token).ConfigureAwait(false);
            return new Mitschnitt(ziel, server);
        }
        catch (Exception fehler) when (fehler is SocketException or OperationCanceledException or FormatException)
        {
            server.Dispose();
            return null;
        }
    }

    /// <summary>Der Verbindungstext, mit dem SqlClient den Vermittler erreicht.</summary>
    public string Innen
    {
        get
        {
            var innen = new SqlConnectionStringBuilder(_ziel.ConnectionString)
            {
                DataSource = "127.0.0.1," + ((IPEndPoint)_lauscher.LocalEndpoint).Port,
                Encrypt = SqlConnectionEncryptOption.Optional,
                Pooling = false,
                MultipleActiveResultSets = false,
            };
            return innen.ConnectionString;
        }
    }

    /// <summary>Warum der Vermittler den Server nicht erreichte, falls er es nicht tat.</summary>
    public string? Fehler { get; private set; }

    /// <summary>Der Programmname aus der Anmeldebestätigung.</summary>
    public string? ServerProgramm { get; private set; }

    /// <summary>Wie viele Spaltenbeschreibungen bisher kamen.</summary>
    public int Anzahl { get { lock (_mengen) return _mengen.Count; } }

    /// <summary>Die Spaltenbeschreibung Nummer <paramref name="nummer"/>, falls sie gelesen wurde.</summary>
    public TdsSpalte[]? Menge(int nummer) { lock (_mengen) return nummer < _mengen.Count ? _mengen[nummer] : null; }

    private async Task LaufeAsync()
    {
        try
        {
            _client = await _lauscher.AcceptTcpClientAsync().ConfigureAwait(false);
            _lauscher.Stop();
            var client = _client.GetStream();
            var rechner = Datenort(_ziel.DataSource).Rechner;
            Stream server = _server.GetStream();

            // PRELOGIN: der Server bekommt die Verschlüsselung, die der Verbindungstext verlangt;
            // SqlClient hört, dass der Vermittler keine kann.
            var vorspann = await Nachricht.LiesAsync(client).ConfigureAwait(false);
            var verlangt = _ziel.Encrypt == SqlConnectionEncryptOption.Optional ? (byte)0 : (byte)1;
            Setze(vorspann.Inhalt, 1, verlangt);
            await Nachricht.SchreibeAsync(server, 0x12, vorspann.Inhalt).ConfigureAwait(false);
            var antwort = await Nachricht.LiesAsync(server).ConfigureAwait(false);
            var gewaehrt = Lies(antwort.Inhalt, 1) ?? 2;
            if (verlangt == 1 && gewaehrt == 2)
                throw new IOException("Der Server kann keine Verschlüsselung.");
            Setze(antwort.Inhalt, 1, 2);
            await Nachricht.SchreibeAsync(client, 0x04, antwort.Inhalt).ConfigureAwait(false);

            var roh = server;
            if (gewaehrt != 2)
            {
                var huelle = new Vorspannhuelle(server);
                var tls = new SslStream(huelle);
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = string.IsNullOrEmpty(_ziel.HostNameInCertificate) ? rechner : _ziel.HostNameInCertificate,
                    RemoteCertificateValidationCallback = (_, _, _, fehler) => _ziel.TrustServerCertificate || fehler == SslPolicyErrors.None,
                }).ConfigureAwait(false);
                huelle.Verpackt = false;
                server = tls;
            }
            var anmeldung = await Nachricht.LiesAsync(client).ConfigureAwait(false);
            await Nachricht.SchreibeAsync(server, anmeldung.Art, anmeldung.Inhalt, anmeldung.Groesse).ConfigureAwait(false);
            // ENCRYPT_OFF: nur die Anmeldung geht verschlüsselt.
            if (gewaehrt == 0) server = roh;

            var hin = client.CopyToAsync(server);
            var her = HerAsync(server, client);
            await Task.WhenAny(hin, her).ConfigureAwait(false);
        }
        catch (Exception fehler) when (fehler is IOException or SocketException or ObjectDisposedException or System.Security.Authentication.AuthenticationException)
        {
            Fehler ??= ServerProgramm is null ? fehler.Message : null;
        }
        finally
        {
            _client?.Dispose();
            _server.Dispose();
        }
    }

    /// <summary>Gibt die Antworten des Servers paketweise weiter, nachdem ihre Token gelesen wurden.</summary>
    private async Task HerAsync(Stream server, Stream client)
    {
        var leser = new Tokenleser(this);
        var kopf = new byte[8];
        while (true)
        {
            await server.ReadExactlyAsync(kopf).ConfigureAwait(false);
            var inhalt = new byte[BinaryPrimitives.ReadUInt16BigEndian(kopf.AsSpan(2)) - 8];
            await server.ReadExactlyAsync(inhalt).ConfigureAwait(false);
            if (kopf[0] == 0x04) leser.Nimm(inhalt, (kopf[1] & 1) != 0);
            await client.WriteAsync(kopf).ConfigureAwait(false);
            await client.WriteAsync(inhalt).ConfigureAwait(false);
        }
    }

    private static (string Rechner, int Port) Datenort(string quelle)
    {
        var text = quelle.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) ? quelle[4..] : quelle;
        var komma = text.LastIndexOf(',');
        return komma < 0 ? (text, 1433) : (text[..komma].Trim(), int.Parse(text[(komma + 1)..].Trim(), System.Globalization.CultureInfo.InvariantCulture));
    }

    private static byte? Lies(byte[] vorspann, byte art)
    {
        for (var i = 0; i < vorspann.Length && vorspann[i] != 0xFF; i += 5)
            if (vorspann[i] == art) return vorspann[BinaryPrimitives.ReadUInt16BigEndian(vorspann.AsSpan(i + 1))];
        return null;
    }

    private static void Setze(byte[] vorspann, byte art, byte wert)
    {
        for (var i = 0; i < vorspann.Length && vorspann[i] != 0xFF; i += 5)
            if (vorspann[i] == art) vorspann[BinaryPrimitives.ReadUInt16BigEndian(vorspann.AsSpan(i + 1))] = wert;
    }

    public void Dispose()
    {
        _lauscher.Stop();
        _client?.Dispose();
        _server.Dispose();
    }

    /// <summary>Liest die Token der Antworten mit: LOGINACK und COLMETADATA; die Zeilen nur, um über sie hinwegzukommen.</summary>
    private sealed class Tokenleser(Mitschnitt mitschnitt)
    {
        private byte[] _puffer = [];
        private bool _aufgegeben;
        private TdsSpalte[] _spalten = [];
        private byte[][] _typen = [];

        public void Nimm(byte[] inhalt, bool ende)
        {
            if (!_aufgegeben)
            {
                _puffer = [.. _puffer, .. inhalt];
                var stelle = 0;
                try
                {
                    while (stelle < _puffer.Length)
                    {
                        var lauf = new Lauf(_puffer, stelle);
                        if (!Token(ref lauf)) break;
                        stelle = lauf.Stelle;
                    }
                }
                catch (NotSupportedException)
                {
                    _aufgegeben = true;
                }
                _puffer = _puffer[stelle..];
            }
            if (ende)
            {
                _puffer = [];
                _aufgegeben = false;
            }
        }

        /// <summary>Ein ganzes Token; false, wenn es noch nicht ganz da ist.</summary>
        private bool Token(ref Lauf l)
        {
            if (!l.Hat(1)) return false;
            var token = l.B();
            switch (token)
            {
                case 0x81:
                {
                    if (!l.Hat(2)) return false;
                    var anzahl = l.U16();
                    if (anzahl == 0xFFFF) return true;
                    var spalten = new TdsSpalte[anzahl];
                    var typen = new byte[anzahl][];
                    for (var i = 0; i < anzahl; i++)
                    {
                        if (!l.Hat(6)) return false;
                        var benutzertyp = l.U32();
                        l.U16();
                        if (Typinfo(ref l, out var typ, out var udt) is false) return false;
                        if (typ[0] is 0x22 or 0x23 or 0x63)
                        {
                            if (!l.Hat(1)) return false;
                            for (int teile = l.B(); teile > 0; teile--) if (!l.UsText(out _)) return false;
                        }
                        if (!l.BText(out _)) return false;
                        typen[i] = typ;
                        spalten[i] = new TdsSpalte
                        {
                            Art = typ[0] switch { 0xE7 => TdsArt.NVarChar, 0x68 or 0x32 => TdsArt.Bit, 0xF0 => TdsArt.Udt, _ => TdsArt.Sonstige },
                            Benutzertyp = benutzertyp,
                            UdtName = udt?.Name,
                            WellavikTyp = udt?.Klasse is { } klasse && klasse[(klasse.IndexOf(',') + 1)..].Trim().StartsWith("Wellavik.", StringComparison.Ordinal),
                        };
                    }
                    _spalten = spalten;
                    _typen = typen;
                    lock (mitschnitt._mengen) mitschnitt._mengen.Add(spalten);
                    return true;
                }
                case 0xD1:
                    foreach (var typ in _typen) if (!Wert(ref l, typ)) return false;
                    return true;
                case 0xD2:
                {
                    var bitmap = (_typen.Length + 7) / 8;
                    if (!l.Hat(bitmap)) return false;
                    var nullen = l.Bytes(bitmap);
                    for (var i = 0; i < _typen.Length; i++)
                        if ((nullen[i / 8] & (1 << (i % 8))) == 0 && !Wert(ref l, _typen[i])) return false;
                    return true;
                }
                case 0xAD:
                {
                    if (!l.Hat(2)) return false;
                    var laenge = l.U16();
                    if (!l.Hat(laenge)) return false;
                    var ack = new Lauf(l.Bytes(laenge), 5);
                    ack.BText(out var programm);
                    mitschnitt.ServerProgramm = programm;
                    return true;
                }
                case 0xA5 or 0xA4 or 0xA9 or 0xAA or 0xAB or 0xE3 or 0xED:
                {
                    if (!l.Hat(2)) return false;
                    var laenge = l.U16();
                    if (!l.Hat(laenge)) return false;
                    l.Stelle += laenge;
                    return true;
                }
                case 0xFD or 0xFE or 0xFF:
                    if (!l.Hat(12)) return false;
                    l.Stelle += 12;
                    return true;
                case 0x79:
                    if (!l.Hat(4)) return false;
                    l.Stelle += 4;
                    return true;
                case 0xE4 or 0xEE:
                {
                    if (!l.Hat(4)) return false;
                    var laenge = (int)l.U32();
                    if (!l.Hat(laenge)) return false;
                    l.Stelle += laenge;
                    return true;
                }
                case 0xAE:
                    while (true)
                    {
                        if (!l.Hat(1)) return false;
                        if (l.B() == 0xFF) return true;
                        if (!l.Hat(4)) return false;
                        var laenge = (int)l.U32();
                        if (!l.Hat(laenge)) return false;
                        l.Stelle += laenge;
                    }
                case 0xAC:
                {
                    if (!l.Hat(2)) return false;
                    l.U16();
                    if (!l.BText(out _) || !l.Hat(7)) return false;
                    l.Stelle += 7;
                    return Typinfo(ref l, out var typ, out _) && Wert(ref l, typ);
                }
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>TYPE_INFO; die Typbytes gehen als Beschreibung zurück (Art, Länge), beim UDT auch seine Namen.</summary>
        private static bool Typinfo(ref Lauf l, out byte[] typ, out (string Name, string Klasse)? udt)
        {
            typ = [];
            udt = null;
            if (!l.Hat(1)) return false;
            var art = l.B();
            int laenge;
            switch (art)
            {
                case 0x1F or 0x30 or 0x32 or 0x34 or 0x38 or 0x3A or 0x3B or 0x3C or 0x3D or 0x3E or 0x7A or 0x7F:
                    typ = [art]; return true;
                case 0x24 or 0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x29 or 0x2A or 0x2B or 0x2F or 0x27 or 0x2D or 0x25:
                    if (!l.Hat(1)) return false;
                    typ = [art, l.B()]; return true;
                case 0x28:
                    typ = [art]; return true;
                case 0x6A or 0x6C or 0x37 or 0x3F:
                    if (!l.Hat(3)) return false;
                    typ = [art, l.B()]; l.Stelle += 2; return true;
                case 0xE7 or 0xEF or 0xA7 or 0xAF:
                    if (!l.Hat(7)) return false;
                    laenge = l.U16(); l.Stelle += 5;
                    typ = [art, (byte)(laenge == 0xFFFF ? 1 : 0)]; return true;
                case 0xA5 or 0xAD:
                    if (!l.Hat(2)) return false;
                    typ = [art, (byte)(l.U16() == 0xFFFF ? 1 : 0)]; return true;
                case 0x23 or 0x63:
                    if (!l.Hat(9)) return false;
                    l.Stelle += 9; typ = [art]; return true;
                case 0x22 or 0x62:
                    if (!l.Hat(4)) return false;
                    l.Stelle += 4; typ = [art]; return true;
                case 0xF1:
                    if (!l.Hat(1)) return false;
                    if (l.B() != 0 && (!l.BText(out _) || !l.BText(out _) || !l.UsText(out _))) return false;
                    typ = [art, 1]; return true;
                case 0xF4:
                    typ = [art, 1]; return true;
                case 0xF0:
                {
                    if (!l.Hat(2)) return false;
                    l.U16();
                    if (!l.BText(out _) || !l.BText(out _) || !l.BText(out var name) || !l.UsText(out var klasse)) return false;
                    udt = (name, klasse);
                    typ = [art, 1]; return true;
                }
                default:
                    throw new NotSupportedException();
            }
        }

        private static bool Wert(ref Lauf l, byte[] typ)
        {
            int laenge;
            switch (typ[0])
            {
                case 0x1F: return true;
                case 0x30 or 0x32: laenge = 1; break;
                case 0x34: laenge = 2; break;
                case 0x38 or 0x3A or 0x3B or 0x7A: laenge = 4; break;
                case 0x3C or 0x3D or 0x3E or 0x7F: laenge = 8; break;
                case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD when typ[1] == 0:
                    if (!l.Hat(2)) return false;
                    laenge = l.U16();
                    if (laenge == 0xFFFF) return true;
                    break;
                case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD or 0xF0 or 0xF1 or 0xF4:
                {
                    if (!l.Hat(8)) return false;
                    if (l.U64() == ulong.MaxValue) return true;
                    while (true)
                    {
                        if (!l.Hat(4)) return false;
                        var stueck = (int)l.U32();
                        if (stueck == 0) return true;
                        if (!l.Hat(stueck)) return false;
                        l.Stelle += stueck;
                    }
                }
                case 0x23 or 0x63 or 0x22:
                    if (!l.Hat(1)) return false;
                    var zeiger = l.B();
                    if (zeiger == 0) return true;
                    if (!l.Hat(zeiger + 12)) return false;
                    l.Stelle += zeiger + 8;
                    laenge = (int)l.U32();
                    break;
                case 0x62:
                    if (!l.Hat(4)) return false;
                    laenge = (int)l.U32();
                    break;
                default:
                    if (!l.Hat(1)) return false;
                    laenge = l.B();
                    break;
            }
            if (!l.Hat(laenge)) return false;
            l.Stelle += laenge;
            return true;
        }
    }

    private struct Lauf(byte[] daten, int stelle)
    {
        public int Stelle = stelle;
        public readonly bool Hat(int n) => Stelle + n <= daten.Length;
        public byte B() => daten[Stelle++];
        public ushort U16() { var w = BinaryPrimitives.ReadUInt16LittleEndian(daten.AsSpan(Stelle)); Stelle += 2; return w; }
        public uint U32() { var w = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(Stelle)); Stelle += 4; return w; }
        public ulong U64() { var w = BinaryPrimitives.ReadUInt64LittleEndian(daten.AsSpan(Stelle)); Stelle += 8; return w; }
        public byte[] Bytes(int n) { var b = daten.AsSpan(Stelle, n).ToArray(); Stelle += n; return b; }

        public bool BText(out string text) => Text(Hat(1) ? B() : -1, out text);
        public bool UsText(out string text) => Text(Hat(2) ? U16() : -1, out text);

        private bool Text(int zeichen, out string text)
        {
            text = string.Empty;
            if (zeichen < 0 || !Hat(zeichen * 2)) return false;
            text = Encoding.Unicode.GetString(daten, Stelle, zeichen * 2);
            Stelle += zeichen * 2;
            return true;
        }
    }

    /// <summary>Ganze TDS-Nachrichten lesen und schreiben.</summary>
    private static class Nachricht
    {
        public static async Task<(byte Art, byte[] Inhalt, int Groesse)> LiesAsync(Stream strom)
        {
            var kopf = new byte[8];
            using var inhalt = new MemoryStream();
            var groesse = 0;
            while (true)
            {
                await strom.ReadExactlyAsync(kopf).ConfigureAwait(false);
                var laenge = BinaryPrimitives.ReadUInt16BigEndian(kopf.AsSpan(2));
                groesse = Math.Max(groesse, laenge);
                var teil = new byte[laenge - 8];
                await strom.ReadExactlyAsync(teil).ConfigureAwait(false);
                inhalt.Write(teil);
                if ((kopf[1] & 1) != 0) return (kopf[0], inhalt.ToArray(), groesse);
            }
        }

        public static async Task SchreibeAsync(Stream strom, byte art, byte[] inhalt, int groesse = 4096)
        {
            var stueck = Math.Max(groesse, 512) - 8;
            var stelle = 0;
            byte nummer = 1;
            do
            {
                var n = Math.Min(stueck, inhalt.Length - stelle);
                var paket = new byte[n + 8];
                paket[0] = art;
                paket[1] = (byte)(stelle + n == inhalt.Length ? 1 : 0);
                BinaryPrimitives.WriteUInt16BigEndian(paket.AsSpan(2), (ushort)paket.Length);
                paket[6] = nummer++;
                inhalt.AsSpan(stelle, n).CopyTo(paket.AsSpan(8));
                await strom.WriteAsync(paket).ConfigureAwait(false);
                stelle += n;
            } while (stelle < inhalt.Length);
            await strom.FlushAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Trägt während des TLS-Handschlags die TLS-Sätze in PRELOGIN-Paketen; danach geht alles unverpackt durch.</summary>
    private sealed class Vorspannhuelle(Stream innen) : Stream
    {
        public bool Verpackt { get; set; } = true;
        private byte[] _rest = [];
        private int _stelle;

        public override async ValueTask<int> ReadAsync(Memory<byte> puffer, CancellationToken abbruch = default)
        {
            if (!Verpackt) return await innen.ReadAsync(puffer, abbruch).ConfigureAwait(false);
            if (puffer.Length == 0) return 0;
            if (_stelle >= _rest.Length)
            {
                var kopf = new byte[8];
                await innen.ReadExactlyAsync(kopf, abbruch).ConfigureAwait(false);
                _rest = new byte[BinaryPrimitives.ReadUInt16BigEndian(kopf.AsSpan(2)) - 8];
                _stelle = 0;
                await innen.ReadExactlyAsync(_rest, abbruch).ConfigureAwait(false);
            }
            var n = Math.Min(puffer.Length, _rest.Length - _stelle);
            _rest.AsMemory(_stelle, n).CopyTo(puffer);
            _stelle += n;
            return n;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> daten, CancellationToken abbruch = default)
        {
            if (!Verpackt) { await innen.WriteAsync(daten, abbruch).ConfigureAwait(false); return; }
            var paket = new byte[daten.Length + 8];
            paket[0] = 0x12;
            paket[1] = 1;
            BinaryPrimitives.WriteUInt16BigEndian(paket.AsSpan(2), (ushort)paket.Length);
            daten.CopyTo(paket.AsMemory(8));
            await innen.WriteAsync(paket, abbruch).ConfigureAwait(false);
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
}
