using Wellavik.Data.Sqlite.Schema;
using System;
using System.Threading;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Die Anweisungen eines SQL-Textes, eine nach der anderen in ihrer Reihenfolge.
/// Jede Anweisung mit Ausgabe liefert eine Ergebnismenge; Anweisungen ohne Ausgabe werden
/// ausgeführt und übersprungen. <paramref name="parameter"/> setzt die Bindungsstellen
/// für jede Anweisung erneut.</summary>
internal sealed class Anweisungslauf( Sitzung sitzung, Parser parser, Kontext k,
    Func<Parser, Wert[]>? parameter = null )
{
    private readonly Sitzung _sitzung = sitzung;
    private readonly Parser _parser = parser;
    private readonly Kontext _kontext = k;
    private readonly Func<Parser, Wert[]>? _parameter = parameter;

    /// <summary>Die zuletzt gelesene Anweisung.</summary>
    internal Anweisung? Letzte { get; private set; }

    /// <summary>Die nächste Ergebnismenge, übersprungen die Anweisungen ohne Ausgabe;
    /// <c>null</c> am Ende des Textes.</summary>
    internal Ergebnismenge? NaechsteMenge()
    {
        while( !_parser.Ende )
        {
            // Cancellation is checked once before each statement is read.
            _kontext.Abbruch?.Pruefe();
            Anweisung a = _parser.NaechsteAnweisung();
            // This is set before the statement runs, so after an exception it names the statement
            // that failed.
            Letzte = a;
            if( _parameter is not null )
                _kontext.Parameter = _parameter( _parser );
            if( a is Auswahl auswahl )
                return Ergebnismenge.Auswahl( _sitzung, auswahl, _kontext, false );
            if( a is Planerklaerung erklaerung )
                return Ergebnismenge.Auswahl( _sitzung, erklaerung.Auswahl, _kontext, true );
            if( a is Transaktionsanweisung t )
            {
                // Transaction statements go through the session and never yield a result set.
                _sitzung.Fuehre( t, _kontext.Abbruch?.Token ?? CancellationToken.None );
                continue;
            }
            // ATTACH und DETACH sind in einer laufenden Transaktion nicht erlaubt.
            if( ( a is Anhaengen or Loesen ) && _sitzung.InTransaktion )
                throw new SqliteException( a is Anhaengen
                    ? "ATTACH geht nicht in einer laufenden Transaktion."
                    : "DETACH geht nicht in einer laufenden Transaktion.",
                    Sqlitecode.Error, null, a.Start + 1 );
            Ergebnis v = Ausfuehrer.Fuehre( _sitzung.Verbund, a, _kontext );
            // A statement without result columns is executed and skipped. An empty text returns
            // null at once.
            if( v.Spalten.Length > 0 )
                return Ergebnismenge.Fest( v );
        }
        return null;
    }
}
