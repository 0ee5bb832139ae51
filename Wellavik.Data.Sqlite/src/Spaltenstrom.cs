using Wellavik.Data.Sqlite.Sql;

namespace Wellavik.Data.Sqlite;

/// <summary>
/// Ein nur lesender Strom über einem grossen Text- oder BLOB-Wert der aktuellen Zeile, der in Teilen
/// aus der Datei gelesen wird, statt ihn ganz in den Speicher zu holen.
/// </summary>
internal sealed class Spaltenstrom(Ergebnismenge menge, int spalte, long laenge) : Stream
{
    private long _stelle;

    public override bool CanRead => true;

    public override bool CanSeek => true;

    public override bool CanWrite => false;

    public override long Length => laenge;

    public override long Position
    {
        get => _stelle;
        set => _stelle = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        if (_stelle >= laenge)
            return 0;
        int n = (int)Math.Min(buffer.Length, laenge - _stelle);
        int gelesen = menge.LiesTeil(spalte, _stelle, buffer[..n]);
        _stelle += gelesen;
        return gelesen;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        Position = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _stelle + offset,
            _ => laenge + offset,
        };
        return _stelle;
    }

    public override void Flush()
    {
    }

    public override void SetLength(long value) => throw new NotSupportedException("Der Strom ist nur lesbar.");

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException("Der Strom ist nur lesbar.");
}
