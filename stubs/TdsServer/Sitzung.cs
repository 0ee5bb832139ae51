// Steht für einen TDS-Server: eine Sitzung vom PRELOGIN bis zum Ende; das SQL führt SQLite aus.
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Wellavik.TdsServer;

internal sealed partial class Sitzung(Stream netz, Einstellungen einstellungen)
{
    private const string Datenbank = "melsano";
    private readonly Paketstrom _pakete = new(netz);
    private SqliteConnection? _sqlite;
    private SqliteTransaction? _transaktion;
    private ulong _transaktionen;
    private string? _massenziel;

    /// <summary>Legt die Datei an und schaltet sie auf WAL, damit mehrere Sitzungen sie teilen.</summary>
    public static void Vorbereite(Einstellungen einstellungen)
    {
        using var verbindung = new SqliteConnection($"Data Source={einstellungen.Datei}");
        verbindung.Open();
        using var befehl = verbindung.CreateCommand();
        befehl.CommandText = "PRAGMA journal_mode=WAL";
        befehl.ExecuteNonQuery();
    }

    public async Task LaufeAsync()
    {
        if (await _pakete.LiesAsync() is not { Art: Paketstrom.Vorspann } vorspann) return;
        var verschluesselung = Verschluesselung(vorspann.Inhalt);
        // Der Treiber will: 0 nur die Anmeldung, 1 oder 3 alles verschlüsselt, 2 nichts.
        var antwort = verschluesselung switch { 2 => (byte)2, 0 => (byte)0, _ => (byte)1 };
        await _pakete.SchreibeAsync(Paketstrom.Antwort, Vorspannantwort(antwort));
        SslStream? tls = null;
        if (antwort != 2)
        {
            var huelle = new Vorspannstrom(netz);
            tls = new SslStream(huelle);
            // TLS 1.2 wie bei TDS 7.x üblich; mit 1.3 geraten manche Treiber nach dem Handschlag aus dem Tritt.
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = einstellungen.Zertifikat, EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 });
            huelle.Verpackt = false;
            _pakete.Strom = tls;
        }
        if (await _pakete.LiesAsync() is not { Art: Paketstrom.Anmeldung } anmeldung) return;
        // Nur die Anmeldung verschlüsselt: danach geht es ohne TLS weiter.
        if (antwort == 0) _pakete.Strom = netz;
        if (!await AnmeldenAsync(anmeldung.Inhalt)) return;

        try
        {
            while (await _pakete.LiesAsync() is { } nachricht)
            {
                var ein = new Eingang(nachricht.Inhalt);
                var aus = new Antwort();
                switch (nachricht.Art)
                {
                    case Paketstrom.SqlBatch:
                        ein.Kopfteile();
                        Stapel(ein.Utf16((nachricht.Inhalt.Length - ein.Stelle) / 2), aus);
                        break;
                    case Paketstrom.Rpc:
                        ein.Kopfteile();
                        Aufruf(ein, aus);
                        break;
                    case Paketstrom.Transaktion:
                        ein.Kopfteile();
                        Transaktion(ein, aus);
                        break;
                    case Paketstrom.Massenlast:
                        Massenlast(ein, aus);
                        break;
                    case Paketstrom.Abbruch:
                        aus.Fertig(Antwort.Abgebrochen, 0, 0);
                        break;
                    default:
                        aus.Meldung(true, 50000, 1, 16, $"Die Nachrichtenart {nachricht.Art} wird nicht verstanden.", einstellungen.Programm, 1);
                        aus.Fertig(Antwort.Fehlerstand, 0, 0);
                        break;
                }
                await _pakete.SchreibeAsync(Paketstrom.Antwort, aus.Inhalt);
            }
        }
        finally
        {
            _transaktion?.Dispose();
            _sqlite?.Dispose();
            tls?.Dispose();
        }
    }

    private static byte Verschluesselung(byte[] vorspann)
    {
        for (var i = 0; vorspann[i] != 0xFF; i += 5)
            if (vorspann[i] == 1) return vorspann[BinaryPrimitives.ReadUInt16BigEndian(vorspann.AsSpan(i + 1))];
        return 2;
    }

    private static byte[] Vorspannantwort(byte verschluesselung)
    {
        // VERSION, ENCRYPTION, INSTOPT, THREADID, MARS, Ende; die Werte folgen dem Kopf.
        (byte Art, byte[] Wert)[] teile = [(0, [16, 0, 0x07, 0xD0, 0, 0]), (1, [verschluesselung]), (2, [0]), (3, []), (4, [0])];
        var kopf = teile.Length * 5 + 1;
        var aus = new List<byte>();
        var stelle = kopf;
        foreach (var (art, wert) in teile)
        {
            aus.Add(art); aus.Add((byte)(stelle >> 8)); aus.Add((byte)stelle); aus.Add(0); aus.Add((byte)wert.Length);
            stelle += wert.Length;
        }
        aus.Add(0xFF);
        foreach (var (_, wert) in teile) aus.AddRange(wert);
        return [.. aus];
    }

    private async Task<bool> AnmeldenAsync(byte[] login)
    {
        var fassung = BinaryPrimitives.ReadUInt32LittleEndian(login.AsSpan(4));
        var paketgroesse = BinaryPrimitives.ReadInt32LittleEndian(login.AsSpan(8));
        string Feld(int stelle)
        {
            var anfang = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(stelle));
            var zeichen = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(stelle + 2));
            return Encoding.Unicode.GetString(login, anfang, zeichen * 2);
        }
        var benutzer = Feld(40);
        // Das Kennwort steht mit vertauschten Halbbytes und XOR 0xA5 darin.
        var anfang = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(44));
        var kennwortBytes = login.AsSpan(anfang, BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(46)) * 2).ToArray();
        for (var i = 0; i < kennwortBytes.Length; i++)
        {
            var b = (byte)(kennwortBytes[i] ^ 0xA5);
            kennwortBytes[i] = (byte)((b << 4) | (b >> 4));
        }
        var kennwort = Encoding.Unicode.GetString(kennwortBytes);
        var datenbank = Feld(68);
        var aus = new Antwort();
        // Only the one user and password from the settings are accepted here, whereas SQL Server
        // checks them against its own logins; a failed check ends the session after error 18456.
        if (benutzer != einstellungen.Benutzer || kennwort != einstellungen.Kennwort)
        {
            aus.Meldung(true, 18456, 1, 14, $"Login failed for user '{benutzer}'.", einstellungen.Programm, 1);
            aus.Fertig(Antwort.Fehlerstand, 0, 0);
            await _pakete.SchreibeAsync(Paketstrom.Antwort, aus.Inhalt);
            return false;
        }
        _sqlite = new SqliteConnection($"Data Source={einstellungen.Datei};Default Timeout=30;Pooling=False");
        _sqlite.Open();
        // Only ProductVersion and ProductName get an answer; any other property name gives null in
        // this stub, while SQL Server answers many more properties.
        _sqlite.CreateFunction("SERVERPROPERTY", (string name) => name.Equals("ProductVersion", StringComparison.OrdinalIgnoreCase) ? einstellungen.Fassung
            : name.Equals("ProductName", StringComparison.OrdinalIgnoreCase) ? einstellungen.Programm : null);
        var tds = Math.Min(fassung, 0x74000004u);
        if (paketgroesse is >= 512 and <= 32767) _pakete.Paketgroesse = paketgroesse;
        // The database named in the login is only echoed back, and every session works on the same
        // SQLite file. SQL Server would switch to that database, or refuse the login if it does
        // not exist.
        aus.Umgebung(1, datenbank.Length > 0 ? datenbank : Datenbank, "master");
        aus.Sortierfolge();
        aus.Umgebung(2, "us_english", string.Empty);
        aus.Umgebung(4, _pakete.Paketgroesse.ToString(CultureInfo.InvariantCulture), "4096");
        aus.Anmeldebestaetigung(tds, einstellungen.Programm, einstellungen.Ksql ? (byte)1 : (byte)16);
        aus.Fertig(0, 0, 0);
        await _pakete.SchreibeAsync(Paketstrom.Antwort, aus.Inhalt);
        return true;
    }

    [GeneratedRegex(@"^\s*SET\s+(?!TRANSACTION\b)\w+\s+[^\s;]+\s*;?\s*", RegexOptions.IgnoreCase)]
    private static partial Regex Sitzungsoption();

    [GeneratedRegex(@"^\s*SET\s+TRANSACTION\s+READ\s+ONLY\s*;?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex NurLesen();

    [GeneratedRegex(@"^\s*insert\s+bulk\s+(?<ziel>\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex Massenkopf();

    [GeneratedRegex(@"^\s*SELECT\s+@@TRANCOUNT\b.*\bsp_tablecollations_100\s+N'(?<ziel>[^']+)'", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Massenfrage();

    /// <summary>Ein SQL-Stapel.</summary>
    private void Stapel(string sql, Antwort aus)
    {
        // Sitzungsoptionen (SET TEXTSIZE, SET ANSI_NULLS ...) kennt SQLite nicht; sie gelten als gesetzt.
        while (Sitzungsoption().Match(sql) is { Success: true } option) sql = sql[option.Length..];
        if (NurLesen().IsMatch(sql))
        {
            Fuehre("PRAGMA query_only = 1", []);
            aus.Fertig(0, 0, 0);
            return;
        }
        if (Massenfrage().Match(sql) is { Success: true } frage)
        {
            Massenbeschreibung(Name(frage.Groups["ziel"].Value), aus);
            return;
        }
        if (Massenkopf().Match(sql) is { Success: true } kopf)
        {
            // Only the table name is kept from INSERT BULK. The column list and any WITH options
            // are ignored, whereas SQL Server applies options such as CHECK_CONSTRAINTS or
            // KEEP_NULLS.
            _massenziel = Name(kopf.Groups["ziel"].Value);
            aus.Fertig(0, 0, 0);
            return;
        }
        if (sql.Trim().Length == 0)
        {
            aus.Fertig(0, 0, 0);
            return;
        }
        Ergebnisse(sql, [], aus, false);
    }

    /// <summary>Ein Tabellenname ohne Klammern und ohne Schema (SQLite kennt nur main).</summary>
    private static string Name(string text)
    {
        // Schema and database parts are dropped, so dbo.T and other.T reach the same table, unlike
        // SQL Server, which resolves the schema.
        var teile = text.Split('.').Select(t => t.Trim('[', ']', '"')).ToArray();
        return teile[^1];
    }

    private void Fuehre(string sql, IReadOnlyList<SqliteParameter> parameter)
    {
        using var befehl = _sqlite!.CreateCommand();
        befehl.CommandText = sql;
        befehl.Transaction = _transaktion;
        befehl.Parameters.AddRange(parameter);
        befehl.ExecuteNonQuery();
    }

    /// <summary>Führt SQL aus und schreibt seine Ergebnismengen; ein Fehler von SQLite wird ein TDS-Fehler.</summary>
    private void Ergebnisse(string sql, IReadOnlyList<SqliteParameter> parameter, Antwort aus, bool prozedur, bool mehr = false)
    {
        var folgt = mehr ? Antwort.Mehr : (ushort)0;
        var endtoken = prozedur ? (byte)0xFE : (byte)0xFD;
        try
        {
            using var befehl = _sqlite!.CreateCommand();
            befehl.CommandText = sql;
            befehl.Transaction = _transaktion;
            befehl.Parameters.AddRange(parameter);
            using var leser = befehl.ExecuteReader();
            do
            {
                if (leser.FieldCount == 0) continue;
                var zeilen = new List<object?[]>();
                while (leser.Read())
                {
                    var zeile = new object?[leser.FieldCount];
                    for (var i = 0; i < zeile.Length; i++) zeile[i] = leser.IsDBNull(i) ? null : leser.GetValue(i);
                    zeilen.Add(zeile);
                }
                var spalten = Typen.Spalten(_sqlite, leser, zeilen, einstellungen.Ksql);
                aus.Spaltenbeschreibung(spalten);
                var typen = spalten.Select(s => s.Typ).ToList();
                foreach (var zeile in zeilen) aus.Zeile(typen, Typen.Wandle(typen, zeile));
                aus.Fertig(Antwort.Mehr | Antwort.Zaehlung, 0xC1, zeilen.Count, prozedur ? (byte)0xFF : (byte)0xFD);
            } while (leser.NextResult());
            var betroffen = leser.RecordsAffected;
            if (prozedur) { aus.Rueckgabe(0); }
            aus.Fertig((ushort)(folgt | (betroffen >= 0 ? Antwort.Zaehlung : 0)), betroffen >= 0 ? (ushort)0xC3 : (ushort)0, Math.Max(betroffen, 0), endtoken);
        }
        catch (SqliteException fehler)
        {
            var (nummer, zeile) = Fehlernummer(fehler, sql);
            aus.Meldung(true, nummer, 1, 16, Text(fehler), einstellungen.Programm, zeile);
            if (prozedur) aus.Rueckgabe(-6);
            aus.Fertig((ushort)(Antwort.Fehlerstand | folgt), 0, 0, endtoken);
        }
    }

    /// <summary>Der Fehlertext ohne SQLites Vorsatz.</summary>
    private static string Text(SqliteException fehler) => Regex.Match(fehler.Message, @"^SQLite Error \d+: '(?<t>.*)'\.$", RegexOptions.Singleline) is { Success: true } m ? m.Groups["t"].Value : fehler.Message;

    [GeneratedRegex("near \"(?<wort>[^\"]*)\": syntax error")]
    private static partial Regex Syntaxfehler();

    /// <summary>Die Fehlernummer, die SQL Server für die Art des Fehlers meldet, und die Zeile des Stapels.</summary>
    private static (int Nummer, int Zeile) Fehlernummer(SqliteException fehler, string sql)
    {
        var text = fehler.Message;
        var zeile = 1;
        if (Syntaxfehler().Match(text) is { Success: true } syntax && sql.IndexOf(syntax.Groups["wort"].Value, StringComparison.Ordinal) is var stelle and >= 0)
            zeile = 1 + sql.AsSpan(0, stelle).Count('\n');
        var nummer = text switch
        {
            _ when text.Contains("no such table", StringComparison.Ordinal) => 208,
            _ when text.Contains("no such column", StringComparison.Ordinal) => 207,
            _ when text.Contains("syntax error", StringComparison.Ordinal) || text.Contains("incomplete input", StringComparison.Ordinal) => 102,
            _ when text.Contains("UNIQUE constraint", StringComparison.Ordinal) => 2627,
            _ when text.Contains("NOT NULL constraint", StringComparison.Ordinal) => 515,
            _ when text.Contains("already exists", StringComparison.Ordinal) => 2714,
            _ when text.Contains("readonly", StringComparison.Ordinal) || text.Contains("query_only", StringComparison.Ordinal) => 3906,
            _ => 50000,
        };
        return (nummer, zeile);
    }

    /// <summary>RPC-Aufrufe (sp_executesql mit seinen Parametern); mehrere in einer Nachricht trennt 0xFF.</summary>
    private void Aufruf(Eingang ein, Antwort aus)
    {
        while (true)
        {
            var laenge = ein.U16();
            var name = laenge == 0xFFFF ? (ein.U16() == 10 ? "sp_executesql" : "?") : ein.Utf16(laenge);
            ein.U16();
            var werte = new List<(string Name, object? Wert)>();
            while (!ein.Ende && ein.Naechstes is not (0xFF or 0x80))
            {
                var pname = ein.BText();
                ein.B();
                var typ = ein.Typinfo();
                werte.Add((pname, ein.Wert(typ)));
            }
            var weiter = !ein.Ende && ein.B() is 0xFF or 0x80;
            // Only sp_executesql is run. Any other procedure, given by name or by id, gets error
            // 2812 here, including system procedures that SQL Server provides.
            if (!name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || werte.Count == 0 || werte[0].Wert is not string sql)
            {
                aus.Meldung(true, 2812, 62, 16, $"Could not find stored procedure '{name}'.", einstellungen.Programm, 1);
                aus.Fertig((ushort)(Antwort.Fehlerstand | (weiter ? Antwort.Mehr : 0)), 0, 0, 0xFE);
            }
            else
            {
                // The first two values, the statement and its parameter declaration, are skipped.
                // Parameter types therefore come from the values that were sent, whereas
                // sp_executesql types them by that declaration.
                var parameter = werte.Skip(2).Select(w => new SqliteParameter(w.Name, w.Wert ?? DBNull.Value)).ToList();
                Ergebnisse(sql, parameter, aus, true, weiter);
            }
            if (!weiter) return;
        }
    }

    /// <summary>Ein Transaktionsauftrag (TM_BEGIN_XACT 5, TM_COMMIT_XACT 7, TM_ROLLBACK_XACT 8).</summary>
    private void Transaktion(Eingang ein, Antwort aus)
    {
        var art = ein.U16();
        var kennung = new byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(kennung, _transaktionen);
        switch (art)
        {
            // A second begin while a transaction is open falls to the default case and gets error
            // 3902, whereas SQL Server nests it and raises @@TRANCOUNT. Any isolation level in the
            // request is not read.
            case 5 when _transaktion is null:
                _transaktion = _sqlite!.BeginTransaction();
                BinaryPrimitives.WriteUInt64LittleEndian(kennung, ++_transaktionen);
                aus.UmgebungBytes(8, kennung, []);
                break;
            case 7 or 8 when _transaktion is not null:
                if (art == 7) _transaktion.Commit(); else _transaktion.Rollback();
                _transaktion.Dispose();
                _transaktion = null;
                Fuehre("PRAGMA query_only = 0", []);
                aus.UmgebungBytes(art == 7 ? (byte)9 : (byte)10, [], kennung);
                break;
            default:
                aus.Meldung(true, 3902, 1, 16, "The transaction request has no corresponding BEGIN TRANSACTION.", einstellungen.Programm, 1);
                aus.Fertig(Antwort.Fehlerstand, 0, 0);
                return;
        }
        aus.Fertig(0, 0, 0);
    }

    /// <summary>Was der Massenkopierer vor dem Laden fragt: @@TRANCOUNT, die Spalten der Zieltabelle ohne Zeilen, ihre Sortierfolgen und ihre Decknamen.</summary>
    private void Massenbeschreibung(string tabelle, Antwort aus)
    {
        aus.Spaltenbeschreibung([(string.Empty, new Spaltentyp(Spaltentyp.IntN, 4))]);
        // @@TRANCOUNT is only ever reported as 0 or 1 here.
        aus.Zeile([new Spaltentyp(Spaltentyp.IntN, 4)], [_transaktion is null ? 0 : 1]);
        aus.Fertig(Antwort.Mehr | Antwort.Zaehlung, 0xC1, 1);
        var spalten = Typen.Tabellenspalten(_sqlite!, tabelle, einstellungen.Ksql);
        if (spalten.Count == 0)
        {
            aus.Meldung(true, 208, 1, 16, $"Invalid object name '{tabelle}'.", einstellungen.Programm, 1);
            aus.Fertig(Antwort.Fehlerstand, 0, 0);
            return;
        }
        aus.Spaltenbeschreibung(spalten);
        aus.Fertig(Antwort.Mehr, 0xC1, 0);
        var kollation = new Spaltentyp(Spaltentyp.VarBinary, 5);
        var text = new Spaltentyp(Spaltentyp.NVarChar, 256);
        aus.Spaltenbeschreibung([("colid", new Spaltentyp(Spaltentyp.IntN, 4)), ("name", text), ("tds_collation_100", kollation), ("collation_name", text)]);
        for (var i = 0; i < spalten.Count; i++)
        {
            var zeichen = spalten[i].Typ.Tds == Spaltentyp.NVarChar;
            // Every text column reports the same fixed collation, whatever SQLite compares with;
            // SQL Server reports each column's own collation.
            aus.Zeile([new Spaltentyp(Spaltentyp.IntN, 4), text, kollation, text],
                [i + 1, spalten[i].Name, zeichen ? new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 } : null, zeichen ? "SQL_Latin1_General_CP1_CI_AS" : null]);
        }
        aus.Fertig(Antwort.Mehr | Antwort.Zaehlung, 0xC1, spalten.Count);
        // Die Spalten mit anderem Namen (Graph-Tabellen): hier keine.
        aus.Spaltenbeschreibung([("Canonical_Column_Name", new Spaltentyp(Spaltentyp.NVarChar, 256)), ("Aliased_Column_Name", new Spaltentyp(Spaltentyp.NVarChar, 256))]);
        aus.Fertig(Antwort.Zaehlung, 0xC1, 0);
    }

    /// <summary>Die Massenlast: Spaltenbeschreibung und Zeilen des Treibers gehen als INSERT in die Zieltabelle.</summary>
    private void Massenlast(Eingang ein, Antwort aus)
    {
        var spalten = new List<(string Name, Spaltentyp Typ)>();
        long zeilen = 0;
        try
        {
            using var transaktion = _transaktion is null ? _sqlite!.BeginTransaction() : null;
            SqliteCommand? befehl = null;
            while (!ein.Ende)
            {
                switch (ein.B())
                {
                    case 0x81:
                        var anzahl = ein.U16();
                        for (var i = 0; i < anzahl; i++)
                        {
                            ein.U32();
                            ein.U16();
                            var typ = ein.Typinfo();
                            spalten.Add((ein.BText(), typ));
                        }
                        befehl = _sqlite!.CreateCommand();
                        befehl.Transaction = _transaktion ?? transaktion;
                        befehl.CommandText = $"INSERT INTO \"{_massenziel}\" ({string.Join(", ", spalten.Select(s => "\"" + s.Name + "\""))}) VALUES ({string.Join(", ", spalten.Select((_, i) => "@p" + i))})";
                        for (var i = 0; i < spalten.Count; i++) befehl.Parameters.Add(new SqliteParameter("@p" + i, DBNull.Value));
                        break;
                    case 0xD1:
                        for (var i = 0; i < spalten.Count; i++) befehl!.Parameters[i].Value = ein.Wert(spalten[i].Typ) ?? DBNull.Value;
                        zeilen += befehl!.ExecuteNonQuery();
                        break;
                    case 0xFD:
                        ein.Stelle += 12;
                        break;
                    default:
                        throw new InvalidDataException("Unbekanntes Token in der Massenlast.");
                }
            }
            transaktion?.Commit();
            befehl?.Dispose();
            aus.Fertig(Antwort.Zaehlung, 0, zeilen);
        }
        catch (SqliteException fehler)
        {
            aus.Meldung(true, Fehlernummer(fehler, string.Empty).Nummer, 1, 16, Text(fehler), einstellungen.Programm, 1);
            aus.Fertig(Antwort.Fehlerstand, 0, 0);
        }
    }
}
