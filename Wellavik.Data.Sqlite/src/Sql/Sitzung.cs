using System;
using System.Collections.Generic;
using System.Threading;
using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>
/// Eine Sitzung auf einem Datenbankverbund.
/// </summary>
/// <remarks>
/// Die Sitzung hält zwischen BEGIN und COMMIT oder ROLLBACK den Lesestand der Transaktion und die
/// Sicherungspunkte.
/// </remarks>
internal sealed class Sitzung : IDisposable
{
    private readonly List<string> _sicherungspunkte;
    /// <summary>
    /// This is true only while the transaction was opened implicitly by SAVEPOINT. BEGIN resets it.
    /// </summary>
    private bool _durchSicherungspunkt;

    public Sitzung(Datenbankverbund verbund)
    {
        _sicherungspunkte = new List<string>();
        Verbund = verbund;
    }

    internal Datenbankverbund Verbund { get; }

    internal Datenbankverbund.Lesestand? Transaktion { get; private set; }

    internal bool InTransaktion => Transaktion != null;

    /// <summary>BEGIN — einen Lesestand beginnen.</summary>
    internal void Beginne(CancellationToken abbruch = default)
    {
        // Transactions do not nest; savepoints are the nested form.
        if (Transaktion != null)
        {
            throw new SqliteException("In einer laufenden Transaktion lässt sich keine weitere beginnen.");
        }

        Transaktion = Verbund.BeginneLesestand(abbruch);
        _durchSicherungspunkt = false;
    }

    /// <summary>COMMIT / ROLLBACK — den Lesestand wieder freigeben.</summary>
    internal void Beende(bool commit)
    {
        if (Transaktion == null)
        {
            throw new SqliteException(commit
                ? "COMMIT geht nicht: es läuft keine Transaktion."
                : "ROLLBACK geht nicht: es läuft keine Transaktion.");
        }

        // COMMIT and ROLLBACK both just release the read state here. The commit flag only picks
        // the message.
        Transaktion.Dispose();
        Transaktion = null;
        // All savepoints end with the transaction, so a later RELEASE or ROLLBACK TO finds nothing
        // and throws.
        _sicherungspunkte.Clear();
    }

    internal void Fuehre(Transaktionsanweisung t, CancellationToken abbruch)
    {
        switch (t.Art)
        {
            case Transaktionsart.Beginn:
                Beginne(abbruch);
                break;

            case Transaktionsart.Commit:
                Beende(true);
                break;

            case Transaktionsart.Rollback:
                Beende(false);
                break;

            case Transaktionsart.Sicherungspunkt:
                if (Transaktion == null)
                {
                    Beginne(abbruch);

                    // Eine durch einen Sicherungspunkt begonnene Transaktion ist mit dessen
                    // Freigabe fertig.
                    _durchSicherungspunkt = true;
                }

                // Duplicate names are allowed. Finde searches from the newest, so the latest one
                // wins.
                _sicherungspunkte.Add(t.Name);
                break;

            case Transaktionsart.Freigabe:
                int f = Finde(t.Name);
                // RELEASE drops the named savepoint and every newer one: [a, b, c] released at b
                // leaves [a].
                _sicherungspunkte.RemoveRange(f, _sicherungspunkte.Count - f);
                if (_sicherungspunkte.Count == 0 && _durchSicherungspunkt)
                {
                    Beende(true);
                }

                break;

            case Transaktionsart.RollbackZu:
                int r = Finde(t.Name);
                // ROLLBACK TO keeps the named savepoint and drops only newer ones: [a, b, c] at b
                // leaves [a, b]. The transaction stays open.
                _sicherungspunkte.RemoveRange(r + 1, _sicherungspunkte.Count - r - 1);
                break;
        }
    }

    public void Dispose()
    {
        // The session also disposes the Datenbankverbund it was given.
        Transaktion?.Dispose();
        Transaktion = null;
        Verbund.Dispose();
    }

    private int Finde(string name)
    {
        // The search runs from the end so the newest savepoint with that name is found first.
        for (int i = _sicherungspunkte.Count - 1; i >= 0; i--)
        {
            if (Namen.Gleich(_sicherungspunkte[i], name))
            {
                return i;
            }
        }

        throw new SqliteException("Kein solcher Sicherungspunkt: " + name + ".");
    }
}

/// <summary>
/// Die Zeilen und Spaltennamen eines Ergebnisses — aus einer laufenden Abfrage oder fest
/// vorgegeben.
/// </summary>
internal sealed class Ergebnismenge : IDisposable
{
    private readonly Abfrage? _abfrage;
    private readonly List<Wert[]>? _fest;
    private readonly Datenbankverbund.Lesestand? _stand;
    private readonly bool _eigenerStand;
    private bool _vorgeholt;
    private bool _fertig;
    private int _stelle = -1;

    private Ergebnismenge(string[] namen, Abfrage? abfrage, List<Wert[]>? fest, Datenbankverbund.Lesestand? stand, bool eigenerStand)
    {
        Namen = namen;
        _abfrage = abfrage;
        _fest = fest;
        _stand = stand;
        _eigenerStand = eigenerStand;
    }

    internal string[] Namen { get; }

    internal Wert[]? Zeile { get; private set; }

    internal bool HatZeilen { get; private set; }

    internal Spaltenherkunft? Herkunft(int i)
    {
        return _abfrage?.Herkunft(i);
    }

    internal Affinitaetsart? Affinitaet(int i)
    {
        return _abfrage?.Affinitaet(i);
    }

    internal long Zeilennummer { get; private set; }

    internal Wert Hole(int i)
    {
        return _abfrage!.Hole(i);
    }

    internal int LiesTeil(int i, long versatz, Span<byte> ziel)
    {
        return _abfrage!.LiesTeil(i, versatz, ziel);
    }

    internal bool HatAlias(int i)
    {
        return _abfrage?.HatAlias(i) ?? false;
    }

    internal static Ergebnismenge Fest(Ergebnis e)
    {
        Ergebnismenge m = new(e.Spalten, null, e.Zeilen, null, false) { HatZeilen = e.Zeilen.Count > 0 };
        m.Zeile = m.HatZeilen ? e.Zeilen[0] : null;
        m._vorgeholt = m.HatZeilen;
        // Row 0 is already in Zeile, so the next advance starts at index 1. An empty list ends on
        // the first call to Naechste.
        m._stelle = 0;
        return m;
    }

    /// <summary>
    /// Eine Auswahl ausführen — mit dem Lesestand der Transaktion oder einem eigenen. Schlägt das
    /// Binden oder die erste Zeile fehl, nachdem sich der Stand geändert hat, wird die Abfrage
    /// erneut gebunden.
    /// </summary>
    internal static Ergebnismenge Auswahl(Sitzung s, Auswahl a, Kontext k, bool plan)
    {
        // Outside a transaction, the result set opens its own read state and must release it
        // itself.
        bool eigen = s.Transaktion == null;
        Datenbankverbund.Lesestand c = s.Transaktion ?? s.Verbund.BeginneLesestand(k.Abbruch?.Token ?? default);
        try
        {
            // A retry happens only when a SqliteException comes with a changed state, and there is
            // no limit on attempts. Any other failure goes to the outer handler.
            while (true)
            {
                // This is checked again on every attempt, and each attempt gets a fresh
                // environment from the current state.
                c.PruefeVorErgebnis();
                Umgebung u = new() { Verbund = s.Verbund, Offen = c.Offen(), Suchfolge = c.Suchfolge(), Abbruch = k.Abbruch };
                Abfrage? q = null;
                try
                {
                    q = Abfrage.Binde(a, u);
                    if (plan)
                    {
                        Ergebnismenge p = Fest(new Ergebnis(new[] { "id", "parent", "notused", "detail" }));
                        p._fest!.AddRange(q.Plan());
                        p.HatZeilen = p._fest.Count > 0;
                        p.Zeile = p.HatZeilen ? p._fest[0] : null;
                        p._vorgeholt = p.HatZeilen;
                        // A plan is materialized at once, so an own read state is no longer
                        // needed; the plan result holds none.
                        if (eigen)
                        {
                            c.Dispose();
                        }

                        return p;
                    }

                    q.Auslagern = true;
                    q.Starte(k, u);
                    Ergebnismenge e = new(q.Spaltennamen, q, null, c, eigen);
                    // The first row is fetched here, inside the retry, so an error on it can still
                    // lead to a new binding.
                    e.HatZeilen = q.Naechste();
                    e.Zeile = e.HatZeilen ? q.Zeile : null;
                    e._vorgeholt = e.HatZeilen;
                    if (!e.HatZeilen)
                    {
                        // With no rows, the post-result check runs here while the read state is
                        // still open, so a changed state can still lead to a new binding; ending
                        // then closes the query and releases an own read state.
                        c.PruefeNachErgebnis();
                        e.Beende(false);
                    }

                    return e;
                }
                catch (SqliteException) when (!c.Unveraendert)
                {
                    // Der Stand hat sich geändert — die Abfrage wird neu gebunden.
                    q?.Schliesse();
                }
            }
        }
        catch
        {
            // Any failure, including one where no retry applies, releases an own read state before
            // rethrowing.
            if (eigen)
            {
                c.Dispose();
            }

            throw;
        }
    }

    internal bool Naechste()
    {
        // This counts every call, including those that return false.
        Zeilennummer++;
        if (_fertig)
        {
            Zeile = null;
            return false;
        }

        // The first call hands out the pre-fetched row that is already in Zeile.
        if (_vorgeholt)
        {
            _vorgeholt = false;

            // Die vorgeholte erste Zeile ist nun geliefert.
            if (_stand != null)
            {
                // This is set when the pre-fetched row reaches the caller, not when it was
                // fetched.
                _stand.ZeilenGeliefert = true;
            }

            return true;
        }

        if (_fest != null)
        {
            if (++_stelle < _fest.Count)
            {
                Zeile = _fest[_stelle];
                return true;
            }

            _fertig = true;
            Zeile = null;
            return false;
        }

        bool naechste;
        // There is no re-binding here, because at least the pre-fetched row has already been
        // handed out. Beende(false) skips the post-result check, so the change error is what the
        // caller sees.
        try
        {
            naechste = _abfrage!.Naechste();
        }
        catch (SqliteException) when (_stand != null && !_stand.Unveraendert)
        {
            // Hat sich der Stand mitten im Lauf geändert, meldet der Lauf eine Änderung.
            Beende(false);
            throw Dateifehler.Geaendert();
        }

        if (naechste)
        {
            Zeile = _abfrage.Zeile;
            return true;
        }

        Zeile = null;

        // Der Lauf ist fertig — den Lesestand wieder freigeben.
        Beende();
        return false;
    }

    public void Dispose()
    {
        // Das Ergebnis wird weggeworfen — ohne die Prüfung nach dem Ergebnis.
        Beende(false);
    }

    private void Beende(bool pruefen = true)
    {
        // Ending is idempotent, so Dispose after a finished run does nothing.
        if (_fertig)
        {
            return;
        }

        // This is set before the check, so a throwing check is not run a second time.
        _fertig = true;
        try
        {
            // Die Prüfung läuft, bevor der Lesestand freigegeben wird.
            if (pruefen)
            {
                _stand?.PruefeNachErgebnis();
            }
        }
        finally
        {
            // This runs even if the check throws: the query is closed and an own read state is
            // released.
            _abfrage?.Schliesse();
            if (_eigenerStand)
            {
                _stand?.Dispose();
            }
        }
    }
}
