// Steht für den Massenlader des Treibers Wellavik.Data.MySql: LOAD DATA LOCAL INFILE über den
// MySqlBulkLoader von MySqlConnector. Dessen EscapeCharacter ist ein char und kennt kein leeres
// ESCAPED BY; ein leeres wird hier durch verdoppelte Rückwärtsschrägstriche im Strom erreicht.
namespace Wellavik.Data.MySql;

/// <summary>Lädt eine Datei des Clients mit <c>LOAD DATA LOCAL INFILE</c> in eine Tabelle.</summary>
public sealed class MySqlBulkLoader(MySqlConnection verbindung)
{
    public string TableName { get; set; } = string.Empty;
    public string FieldTerminator { get; set; } = "\t";
    public string LineTerminator { get; set; } = "\n";
    public char FieldQuotationCharacter { get; set; }
    public string EscapeCharacter { get; set; } = "\\";
    public int NumberOfLinesToSkip { get; set; }
    public string? CharacterSet { get; set; }
    public int Timeout { get; set; }
    public string FileName { get; set; } = string.Empty;
    public List<string> Columns { get; } = [];
    public List<string> Expressions { get; } = [];

    /// <summary>Lädt die Datei und gibt die Zahl der eingefügten Zeilen zurück.</summary>
    public async Task<int> LoadAsync(CancellationToken abbruch)
    {
        var leer = EscapeCharacter.Length == 0;
        await using var datei = File.OpenRead(FileName);
        var lader = new MySqlConnector.MySqlBulkLoader(verbindung.Innen)
        {
            TableName = TableName,
            FieldTerminator = FieldTerminator,
            LineTerminator = LineTerminator,
            FieldQuotationCharacter = FieldQuotationCharacter,
            // Mit '\' als Fluchtzeichen liest der Server einen verdoppelten '\' als den einen.
            EscapeCharacter = leer ? '\\' : EscapeCharacter[0],
            NumberOfLinesToSkip = NumberOfLinesToSkip,
            CharacterSet = CharacterSet,
            Timeout = Timeout,
            Local = true,
            SourceStream = leer ? new Verdoppler(datei) : datei,
        };
        lader.Columns.AddRange(Columns);
        lader.Expressions.AddRange(Expressions);
        try
        {
            return await lader.LoadAsync(abbruch).ConfigureAwait(false);
        }
        catch (MySqlConnector.MySqlException fehler)
        {
            throw new MySqlException(fehler);
        }
    }

    /// <summary>Liest einen Strom und verdoppelt jeden Rückwärtsschrägstrich (0x5C, in UTF-8 nie Teil eines Mehrbytezeichens).</summary>
    private sealed class Verdoppler(Stream innen) : Stream
    {
        private readonly byte[] _puffer = new byte[32768];
        private int _anfang, _ende;
        private bool _zweiter;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var n = 0;
            while (n < count)
            {
                if (_zweiter)
                {
                    buffer[offset + n++] = (byte)'\\';
                    _zweiter = false;
                    continue;
                }
                if (_anfang == _ende)
                {
                    if (n > 0) break;
                    _anfang = 0;
                    _ende = innen.Read(_puffer, 0, _puffer.Length);
                    if (_ende == 0) break;
                }
                var b = _puffer[_anfang++];
                buffer[offset + n++] = b;
                _zweiter = b == (byte)'\\';
            }
            return n;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
