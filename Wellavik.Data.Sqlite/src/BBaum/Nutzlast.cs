using System.Globalization;
using Wellavik.Data.Sqlite.Datei;

namespace Wellavik.Data.Sqlite.BBaum;

/// <summary>Die Nutzlast einer Zelle: die im Blatt abgelegten Bytes, fortgesetzt durch die Overflow-Kette.</summary>
/// <remarks><see cref="Bereich"/> zeigt bei einem reinen Blatteintrag direkt in den Puffer des Blattes. Braucht der Wert Overflow-Seiten, wird sein Inhalt in einen eigenen Puffer zusammengesetzt, der beim nächsten Zugriff überschrieben wird. Der gemietete Puffer für die Overflow-Seiten wird in <see cref="Dispose"/> zurückgegeben.</remarks>
internal sealed class Nutzlast : IDisposable
{
    private Seitenleser? _leser;
    private byte[] _seite = [];
    private int _lokalBeginn;
    private int _lokal;
    private uint _ersteOverflow;
    private uint _zellseite;
    private int _inhaltJeSeite;
    private long _overflowseiten;
    private long _ovIndex = -1;
    private byte[]? _ovPuffer;
    private uint _ovNummer;
    private uint _ovNaechste;
    private byte[] _zusammen = [];

    /// <summary>Die Gesamtzahl der Bytes.</summary>
    internal long Laenge { get; private set; }

    /// <summary>Wie viele Overflow-Seiten die Nutzlast braucht.</summary>
    internal long Overflowseiten => _overflowseiten;

    /// <summary>Die erste Overflow-Seite, 0 wenn die Nutzlast ganz im Blatt steht.</summary>
    internal uint ErsteOverflowseite => _ersteOverflow;

    /// <summary>Stellt die Nutzlast der Zelle zusammen. <paramref name="zellseite"/> ist die Seite der Zelle.</summary>
    internal void Setze(Seitenleser leser, byte[] seite, uint zellseite, in Zelle zelle)
    {
        _leser = leser;
        _seite = seite;
        _zellseite = zellseite;
        _lokalBeginn = zelle.LokalBeginn;
        _lokal = zelle.LokalLaenge;
        _ersteOverflow = zelle.ErsteOverflowseite;
        // Die vier Byte vor dem Inhalt jeder Overflow-Seite zeigen auf die nächste.
        _inhaltJeSeite = leser.Nutzbar - 4;
        Laenge = zelle.Gesamt;
        // A new cell invalidates the cached chain position, so the next overflow access starts
        // again from the first page.
        _ovIndex = -1;
        _overflowseiten = 0;
        if (Laenge > _lokal)
        {
            // This rounds up. With 4096 usable bytes each page carries 4092, so 10000 bytes with
            // 1000 local need ceil(9000 / 4092) = 3 pages.
            _overflowseiten = (Laenge - _lokal + _inhaltJeSeite - 1) / _inhaltJeSeite;
            // Ein Wert braucht höchstens so viele Overflow-Seiten, wie die Datei überhaupt hat; eine zu lange Kette wird schon hier abgelehnt, statt beim Lesen.
            if (_overflowseiten > leser.Deckel)
                throw Dateifehler.Korrupt(zellseite, string.Create(CultureInfo.InvariantCulture, $"die Nutzlast von {Laenge} Byte bräuchte {_overflowseiten} Overflow-Seiten, die Datei hat nur {leser.Deckel} Seiten."));
        }
    }

    /// <summary><paramref name="laenge"/> Byte ab <paramref name="von"/>, ohne zu kopieren, wenn sie ganz im Blatt stehen; sonst zusammengesetzt in einen eigenen Puffer, der beim nächsten Aufruf überschrieben sein darf.</summary>
    internal ReadOnlySpan<byte> Bereich(long von, long laenge)
    {
        PruefeBereich(von, laenge);
        // When the range lies entirely in the leaf, the result is a view into the page buffer with
        // no copy.
        if (von + laenge <= _lokal)
            return _seite.AsSpan(_lokalBeginn + (int)von, (int)laenge);
        // Der Puffer wird nur vergrößert, wenn er voll ist.
        for (long geschrieben = 0; geschrieben < laenge;)
        {
            if (_zusammen.Length == geschrieben)
                Array.Resize(ref _zusammen, (int)Math.Min(laenge, Math.Max(4096, _zusammen.Length * 2L)));
            var anzahl = (int)Math.Min(laenge - geschrieben, _zusammen.Length - geschrieben);
            // A range that starts in the leaf but ends in overflow is copied whole, so the result
            // is contiguous.
            Lies(von + geschrieben, _zusammen.AsSpan((int)geschrieben, anzahl));
            geschrieben += anzahl;
        }
        return _zusammen.AsSpan(0, (int)laenge);
    }

    /// <summary>Kopiert die Bytes ab <paramref name="von"/>; der Puffer muss sie aufnehmen.</summary>
    internal void Lies(long von, Span<byte> ziel)
    {
        PruefeBereich(von, ziel.Length);
        while (!ziel.IsEmpty)
        {
            if (von < _lokal)
            {
                var anzahl = (int)Math.Min(ziel.Length, _lokal - von);
                _seite.AsSpan(_lokalBeginn + (int)von, anzahl).CopyTo(ziel);
                ziel = ziel[anzahl..];
                von += anzahl;
            }
            else
            {
                // With 1000 local bytes and 4092 per page, offset 5100 is 4100 past the leaf: page
                // 1, offset 8.
                var index = (von - _lokal) / _inhaltJeSeite;
                var innen = (int)((von - _lokal) % _inhaltJeSeite);
                var inhalt = Overflowseite(index);
                var anzahl = Math.Min(ziel.Length, _inhaltJeSeite - innen);
                // The content starts after the four-byte pointer to the next page.
                inhalt.Slice(4 + innen, anzahl).CopyTo(ziel);
                ziel = ziel[anzahl..];
                von += anzahl;
            }
        }
    }

    /// <summary>Geht die ganze Overflow-Kette ab. <paramref name="besuch"/> bekommt je Overflow-Seite deren Nummer und die Seite, die auf sie zeigt (für die erste die Seite der Zelle).</summary>
    internal void PruefeKette(Action<uint, uint>? besuch = null)
    {
        var von = _zellseite;
        for (long i = 0; i < _overflowseiten; i++)
        {
            // Loading every page also runs the checks on chain length and on self-pointers.
            Overflowseite(i);
            besuch?.Invoke(_ovNummer, von);
            von = _ovNummer;
        }
    }

    public void Dispose()
    {
        if (_ovPuffer is not null)
        {
            // Setting it to null afterwards stops a second Dispose from returning the array twice.
            System.Buffers.ArrayPool<byte>.Shared.Return(_ovPuffer);
            _ovPuffer = null;
        }
    }

    private void PruefeBereich(long von, long laenge)
    {
        if (von < 0 || laenge < 0 || von + laenge > Laenge)
            throw Dateifehler.Korrupt(_zellseite, string.Create(CultureInfo.InvariantCulture, $"Bereich {von}+{laenge} liegt ausserhalb der Nutzlast von {Laenge} Byte."));
    }

    /// <summary>Die <paramref name="index"/>-te Overflow-Seite (von 0 an gezählt) in ganzer Seitenlänge, mit dem Zeiger auf die nächste in den ersten vier Byte.</summary>
    private ReadOnlySpan<byte> Overflowseite(long index)
    {
        // The chain links only forwards. A step back, or the first access after Setze, therefore
        // restarts at the first overflow page.
        if (index < _ovIndex || _ovIndex < 0)
        {
            _ovIndex = -1;
            _ovNaechste = _ersteOverflow;
            // The cell's page stands in as the predecessor of the first overflow page, both for
            // errors and for the read below.
            _ovNummer = _zellseite;
        }
        // Rent may hand out a longer array, so only the first Seitengroesse bytes are used.
        _ovPuffer ??= System.Buffers.ArrayPool<byte>.Shared.Rent(_leser!.Seitengroesse);
        // The walk stops at index, which is below _overflowseiten. A cycle in the chain therefore
        // cannot make it run forever.
        while (_ovIndex < index)
        {
            var naechste = _ovNaechste;
            if (naechste == 0)
                // Die Kette ist kürzer als die Länge der Nutzlast verlangt.
                throw Dateifehler.Korrupt(_ovNummer, string.Create(CultureInfo.InvariantCulture, $"die Overflow-Kette endet nach {_ovIndex + 1} von {_overflowseiten} Seiten."));
            // Only a page that points at itself is caught here. Longer cycles end when the
            // expected length is reached.
            if (naechste == _ovNummer)
                throw Dateifehler.Korrupt(_ovNummer, "die Overflow-Seite zeigt auf sich selbst.");
            _leser!.LiesUngecacht(naechste, _ovNummer, _ovPuffer);
            _ovIndex++;
            _ovNummer = naechste;
            _ovNaechste = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(_ovPuffer);
            // On the last expected page the next pointer must be 0.
            if (_ovIndex == _overflowseiten - 1 && _ovNaechste != 0)
                // Die Kette darf nicht länger sein, als die Länge der Nutzlast verlangt.
                throw Dateifehler.Korrupt(_ovNummer, string.Create(CultureInfo.InvariantCulture, $"die Overflow-Kette ist länger als die {_overflowseiten} Seiten, die die Nutzlast verlangt (Zeiger auf {_ovNaechste})."));
        }
        return _ovPuffer.AsSpan(0, _leser!.Seitengroesse);
    }
}
