using System.Globalization;

namespace AlnoTo.JsonRpc;

/// <summary>Die Art des Inhalts, den <see cref="NachrichtenLeser.Lies"/> geliefert hat.</summary>
public enum LeseArt
{
    /// <summary>Eine vollständig gelesene Nachricht.</summary>
    Nachricht,

    /// <summary>Der Strom ist am Ende; keine weitere Nachricht kommt.</summary>
    Ende,

    /// <summary>Die Nachricht war nicht herstellbar; der Strom wurde aber bis zu ihrem Ende gelesen.</summary>
    Fehler,
}

/// <summary>Das Ergebnis des Lesens einer Nachricht.</summary>
/// <param name="Art">Was geliefert wurde.</param>
/// <param name="Inhalt">Bei <see cref="LeseArt.Nachricht"/> der Inhalt der Nachricht.</param>
/// <param name="Fehler">Bei <see cref="LeseArt.Fehler"/> eine Erklärung ohne Inhalt aus der Nachricht.</param>
public readonly record struct Gelesen(LeseArt Art, byte[] Inhalt, string Fehler)
{
    /// <summary>Das Ende des Stroms.</summary>
    public static Gelesen Ende => new(LeseArt.Ende, null, null);

    /// <summary>Eine Nachricht, die nicht herzustellen war.</summary>
    public static Gelesen Mit(string fehler) => new(LeseArt.Fehler, null, fehler);
}

/// <summary>Das Lesen der Nachrichten — Kopfzeilen nach der Spezifikation, dann ihr Inhalt.</summary>
public sealed class NachrichtenLeser
{
    private const int MaxKopfzeile = 1024;
    private const int MaxKopfzeilen = 16;
    private const int MaxNachricht = 16 * 1024 * 1024;

    private readonly Stream _ein;
    private readonly byte[] _puffer;
    private readonly byte[] _zeile;
    private int _anfang, _ende;

    /// <summary>Ein Leser aus einem Strom.</summary>
    public NachrichtenLeser(Stream ein)
    {
        _ein = ein;
        _puffer = new byte[65536];
        _zeile = new byte[MaxKopfzeile + 1];
    }

    /// <summary>Die nächste Nachricht des Stroms; ohne Ende des Stroms blockiert das.</summary>
    public Gelesen Lies()
    {
        int laenge = -1;
        long groesse = -1, nochKeine = -1;
        string fehler = null;
        int anzahl = 0;

        while (true)
        {
            var zeilenErgebnis = LiesZeile(out int zeile);
            if (zeilenErgebnis == ZeilenErgebnis.Ende) return Gelesen.Ende;
            if (zeilenErgebnis is ZeilenErgebnis.ZuLang or ZeilenErgebnis.ZuLangFertig)
            {
                fehler ??= $"Eine Kopfzeile ist länger als {MaxKopfzeile} Bytes.";
                if (zeilenErgebnis == ZeilenErgebnis.ZuLang && !UeberspringeZeile()) return Gelesen.Ende;
                anzahl++;
                continue;
            }
            if (zeile == 0) { if (anzahl != 0) break; continue; }
            if (++anzahl > MaxKopfzeilen) fehler ??= $"Mehr als {MaxKopfzeilen} Kopfzeilen.";

            var kopfzeile = _zeile.AsSpan(0, zeile);
            int doppelpunkt = kopfzeile.IndexOf((byte)':');
            if (doppelpunkt < 0) { fehler ??= "Eine Kopfzeile hat keinen Doppelpunkt."; continue; }
            if (!IstContentLength(kopfzeile[..doppelpunkt])) continue;
            if (!LiesZahl(kopfzeile[(doppelpunkt + 1)..], out long wert))
            { fehler ??= "Content-Length ist keine Zahl."; continue; }
            if (nochKeine >= 0 && nochKeine != wert)
                fehler ??= "Content-Length ist widersprüchlich (mehrere verschiedene Werte).";
            nochKeine = wert;
            if (wert > MaxNachricht) groesse = wert; else laenge = (int)wert;
        }

        if (groesse >= 0)
            return Verwirf(groesse)
                ? Gelesen.Mit($"Die Nachricht hat {groesse} Bytes, erlaubt sind {MaxNachricht}.")
                : Gelesen.Ende;
        if (fehler != null)
            return (laenge < 0 || Verwirf(laenge)) ? Gelesen.Mit(fehler) : Gelesen.Ende;
        if (laenge < 0) return Gelesen.Mit("Content-Length fehlt.");

        var inhalt = new byte[laenge];
        int gelesen = 0;
        while (gelesen < laenge)
        {
            if (_anfang == _ende && !Fuelle()) return Gelesen.Ende;
            int kopie = Math.Min(laenge - gelesen, _ende - _anfang);
            Buffer.BlockCopy(_puffer, _anfang, inhalt, gelesen, kopie);
            _anfang += kopie;
            gelesen += kopie;
        }
        return new Gelesen(LeseArt.Nachricht, inhalt, null);
    }

    private enum ZeilenErgebnis { Zeile, ZuLang, ZuLangFertig, Ende }

    // Die nächste Zeile ohne CR LF; eine Zeile über der Kopfzeilengrenze wird als zu lang gemeldet.
    private ZeilenErgebnis LiesZeile(out int laenge)
    {
        laenge = 0;
        while (true)
        {
            if (_anfang == _ende && !Fuelle()) return ZeilenErgebnis.Ende;
            byte zeichen = _puffer[_anfang++];
            if (zeichen == (byte)'\n')
            {
                if (laenge > 0 && _zeile[laenge - 1] == (byte)'\r') laenge--;
                return laenge <= MaxKopfzeile ? ZeilenErgebnis.Zeile : ZeilenErgebnis.ZuLangFertig;
            }
            if (laenge >= _zeile.Length) return ZeilenErgebnis.ZuLang;
            _zeile[laenge++] = zeichen;
        }
    }

    private bool UeberspringeZeile()
    {
        do
        {
            if (_anfang == _ende && !Fuelle()) return false;
        }
        while (_puffer[_anfang++] != (byte)'\n');
        return true;
    }

    // Überliest die angemeldete Länge, damit der Strom bei der nächsten Nachricht steht.
    private bool Verwirf(long laenge)
    {
        while (laenge > 0)
        {
            if (_anfang == _ende && !Fuelle()) return false;
            int stueck = (int)Math.Min(laenge, _ende - _anfang);
            _anfang += stueck;
            laenge -= stueck;
        }
        return true;
    }

    private bool Fuelle()
    {
        int n;
        try { n = _ein.Read(_puffer); }
        catch (Exception) { return false; }
        _anfang = 0;
        _ende = Math.Max(0, n);
        return n > 0;
    }

    // Der Name wird ohne Rücksicht auf Groß- und Kleinschreibung verglichen.
    private static bool IstContentLength(ReadOnlySpan<byte> name)
    {
        name = name.Trim(" \t"u8);
        if (name.Length != "content-length".Length) return false;
        for (int i = 0; i < name.Length; i++)
        {
            byte ch = name[i];
            if (ch is >= (byte)'A' and <= (byte)'Z') ch += 32;
            if (ch != "content-length"[i]) return false;
        }
        return true;
    }

    private static bool LiesZahl(ReadOnlySpan<byte> text, out long wert)
    {
        wert = 0;
        text = text.Trim(" \t"u8);
        if (text.Length == 0 || text.Length > 18) return false;
        foreach (byte ch in text)
        {
            if (ch is < (byte)'0' or > (byte)'9') return false;
            wert = wert * 10 + (ch - '0');
        }
        return true;
    }
}

/// <summary>Das Schreiben einer Nachricht als Inhalt mit Kopfzeile.</summary>
public sealed class NachrichtenSchreiber
{
    private readonly Stream _aus;
    private readonly object _sperre = new();

    /// <summary>Ein Schreiber in einen Strom.</summary>
    public NachrichtenSchreiber(Stream aus) => _aus = aus;

    /// <summary>Ob der Strom weg ist; was danach geschrieben wird, geht verloren.</summary>
    public bool Getrennt { get; private set; }

    /// <summary>Schreibt eine Nachricht und leert den Strom; weg kommt als <see cref="Getrennt"/>.</summary>
    public void Schreibe(ReadOnlySpan<byte> inhalt)
    {
        var kopfzeile = new byte[48];
        "Content-Length: "u8.CopyTo(kopfzeile);
        inhalt.Length.TryFormat(kopfzeile.AsSpan(16), out int zahl, default, CultureInfo.InvariantCulture);
        int laenge = 16 + zahl;
        "\r\n\r\n"u8.CopyTo(kopfzeile.AsSpan(laenge));
        laenge += 4;

        lock (_sperre)
        {
            if (Getrennt) return;
            try { _aus.Write(kopfzeile.AsSpan(0, laenge)); _aus.Write(inhalt); _aus.Flush(); }
            catch (Exception) { Getrennt = true; }
        }
    }
}
