/*
 * Routes JSON-RPC requests and notifications from Studio.IDE to extension code running in this
 * host, using handlers registered in the constructor. Extensions are first made known through
 * "host/laden" and then activated one at a time under a semaphore. Active extensions fill the
 * public dictionaries (commands, trees, tasks, launch profiles, debug adapters, views, language
 * handlers), and the handlers look entries up there by key. Exceptions from extension code become
 * error results, are written to that extension's output, or, for commands and tree children, are
 * raised as JSON-RPC errors.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using AlnoTo.JsonRpc;
using Wellavik.Studio.Erweiterung;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Host;

/// <summary>Verbindet die im Host laufenden Erweiterungen mit Studio.IDE</summary>
internal sealed partial class HostDienst
{
    /// <summary>
    /// Kept for the lifetime of the service and exposed read-only through the Rpc property.
    /// </summary>
    private readonly RpcGegenstelle _rpc;
    /// <summary>
    /// Load descriptions by extension id, filled by "host/laden". A later entry with the same Id
    /// replaces the earlier one. AktiviereAsync reads from here.
    /// </summary>
    private readonly ConcurrentDictionary<string, ZuLaden> _bekannt = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds an extension only after its AktiviereAsync finished without throwing. It is used for
    /// workspace broadcasts, error logging in SammleAsync and DeaktiviereAlleAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, (IErweiterung Erweiterung, HostKontext Kontext)> _aktiv = new(StringComparer.Ordinal);
    /// <summary>
    /// With a count of 1, activations run one after another, so the already-active check and the
    /// insert cannot interleave and load the same extension twice.
    /// </summary>
    private readonly SemaphoreSlim _aktivieren = new(1, 1);

    //B6C-2: Sprach-Dienste der Erweiterungen - der Host leitet für sie (der Anbieter ist der Host!)
    /// <summary>Kontexte je gemeldeter Sprache (ein Kontext kann mehrere Sprachen melden).</summary>
    public ConcurrentDictionary<string, HostKontext> SprachKontexte { get; } = new(StringComparer.Ordinal);

    /// <summary>Behandler für Meldungen vom Server, je (Sprache, Methode) - mehrere Abonnenten möglich.</summary>
    public ConcurrentDictionary<(string Sprache, string Methode), List<(HostKontext, Action<JsonElement?>)>> SprachBehandler { get; } = new();

    /// <summary>Offene Ansichten dieser Host-Instanz, je PaneInstanzId (KRX16: je isoliertem Host).</summary>
    private readonly ConcurrentDictionary<string, OffeneAnsicht> _instanzen = new(StringComparer.Ordinal);
    /// <summary>
    /// Bundles the provider, its data and the owning extension context of one open view, so that
    /// input and events can reach the right extension.
    /// </summary>
    private sealed record OffeneAnsicht(IKxamlAnbieter Anbieter, AnsichtsDaten Daten, HostKontext Kontext);

    /// <summary>Ansichten je Anzeige-ID - die Anbieter-Fabrik feuert je geöffneter Instanz.</summary>
    public ConcurrentDictionary<string, (Func<IKxamlAnbieter> Fabrik, HostKontext Kontext)> KxamlAnsichten { get; } = new(StringComparer.Ordinal);
    /// <summary>Befehle je Befehlsnummer.</summary>
    public ConcurrentDictionary<string, Func<IReadOnlyList<string>, Task>> Befehle { get; } = new(StringComparer.Ordinal);
    /// <summary>Bäume je Ansichts-Nummer.</summary>
    public ConcurrentDictionary<string, IBaumAnbieter> Baeume { get; } = new(StringComparer.Ordinal);
    /// <summary>Aufgaben-Anbieter je Erweiterung (Host-Seite) - die Aggregation über die Erweiterungen hinweg macht der Host.</summary>
    public ConcurrentDictionary<string, Func<CancellationToken, Task<IReadOnlyList<Aufgabe>>>> Aufgaben { get; } = new(StringComparer.Ordinal);
    /// <summary>Startprofil-Anbieter je Erweiterung.</summary>
    public ConcurrentDictionary<string, Func<CancellationToken, Task<IReadOnlyList<Startprofil>>>> Startprofile { get; } = new(StringComparer.Ordinal);
    /// <summary>Debug: Adapter-Anbieter je Debugger-Nummer.</summary>
    public ConcurrentDictionary<string, (string Erweiterung, Func<DebugKonfiguration, CancellationToken, Task<DebugAdapterStart>> Starte)> DebugAdapter { get; } = new(StringComparer.Ordinal);
    /// <summary>Der Arbeitsordner der aktuellen Instanz.</summary>
    public string? Arbeitsordner { get; private set; }

    public HostDienst(RpcGegenstelle rpc)
    {
        _rpc = rpc;

        // Only records the descriptions and the working folder; nothing is activated here.
        rpc.Behandle<LadenParameter, Ergebnis>("host/laden", StudioJson.Default.LadenParameter, StudioJson.Default.Ergebnis, (p, _) =>
        {
            foreach (var z in p.Erweiterungen) _bekannt[z.Id] = z;
            Arbeitsordner = p.Arbeitsordner;
            return Task.FromResult(Ergebnis.Gut);
        });

        rpc.Behandle<AktivierenParameter, Ergebnis>("host/aktivieren", StudioJson.Default.AktivierenParameter, StudioJson.Default.Ergebnis, (p, _) => AktiviereAsync(p.Id));

        rpc.Behandle<BefehlParameter, Ergebnis>("befehl/ausfuehren", StudioJson.Default.BefehlParameter, StudioJson.Default.Ergebnis, async (p, _) =>
        {
            // An unknown command id is reported with the JSON-RPC "invalid params" code -32602,
            // and null arguments are passed on as an empty list.
            if (!Befehle.TryGetValue(p.Befehl, out var f))
                throw new JsonRpcFehler(-32602, $"Der Befehl „{p.Befehl}“ ist im Host nicht angemeldet.");
            await f(p.Argumente ?? []).ConfigureAwait(false);
            return Ergebnis.Gut;
        });

        rpc.Behandle<KinderParameter, KinderErgebnis>("baum/kinder", StudioJson.Default.KinderParameter, StudioJson.Default.KinderErgebnis, async (p, abbruch) =>
        {
            // The tree provider is chosen by view id, and the request's cancellation token is
            // handed to KinderAsync.
            if (!Baeume.TryGetValue(p.Ansicht, out var b))
                throw new JsonRpcFehler(-32602, $"Die Ansicht „{p.Ansicht}“ hat keinen Anbieter.");
            return new KinderErgebnis(await b.KinderAsync(p.Knoten, abbruch).ConfigureAwait(false));
        });

        rpc.BeiMeldung<ArbeitsbereichParameter>("arbeitsbereich/geaendert", StudioJson.Default.ArbeitsbereichParameter, p =>
        {
            Arbeitsordner = p.Ordner;
            // Only extensions already in _aktiv receive the new folder; the property is updated
            // first, before the notifications go out.
            foreach (var (_, (_, kontext)) in _aktiv)
                kontext.MeldeArbeitsordner(p.Ordner);
        });

        // ========== B6B-1.5: aufgabenliste + startprofilliste - der Host aggregiert alle Erweiterungen ==========
        rpc.Behandle<ListeParameter, AufgabenErgebnis>("aufgaben/liste", StudioJson.Default.ListeParameter, StudioJson.Default.AufgabenErgebnis, async (p, abbruch) =>
            new AufgabenErgebnis(await SammleAsync(Aufgaben, p.Erweiterung, (id, a) => new AufgabenEintrag(id, a), abbruch).ConfigureAwait(false)));

        // Works like the task list above, collecting from Startprofile providers instead,
        // optionally filtered to one extension.
        rpc.Behandle<ListeParameter, StartprofilErgebnis>("startprofile/liste", StudioJson.Default.ListeParameter, StudioJson.Default.StartprofilErgebnis, async (p, abbruch) =>
            new StartprofilErgebnis(await SammleAsync(Startprofile, p.Erweiterung, (id, a) => new StartprofilEintrag(id, a), abbruch).ConfigureAwait(false)));

        // ========== B6C-1: Debug - Studio.IDE startet den Adapter, der Host holt ihn ==========
        rpc.Behandle<DebugAdapterParameter, DebugAdapterErgebnis>("debug/adapter", StudioJson.Default.DebugAdapterParameter, StudioJson.Default.DebugAdapterErgebnis, DebugAdapterAsync);

        // ========== B6A-2.1.1: Ansicht - der Host ist der Anbieter (hat eine Instanz, KRXWAAODES §3.4.1) ==========
        rpc.Behandle<InhaltParameter, InhaltErgebnis>("ansicht/inhalt", StudioJson.Default.InhaltParameter, StudioJson.Default.InhaltErgebnis, (p, _) => Task.FromResult(Inhalt(p)));
        rpc.BeiMeldung<DatenParameter>("ansicht/eingabe", StudioJson.Default.DatenParameter, p =>
        {
            // BeiEingabe runs only if the instance is open and Uebernimm accepts the value;
            // otherwise the input is dropped silently.
            if (!_instanzen.TryGetValue(p.Instanz, out var offen) || !offen.Daten.Uebernimm(p.Pfad, p.Wert)) return;
            Rufe(offen.Kontext, "BeiEingabe", () => offen.Anbieter.BeiEingabe(p.Pfad, offen.Daten));
        });
        rpc.BeiMeldung<EreignisParameter>("ansicht/ereignis", StudioJson.Default.EreignisParameter, p =>
        {
            if (_instanzen.TryGetValue(p.Instanz, out var offen))
                Rufe(offen.Kontext, "BeiEreignis", () => offen.Anbieter.BeiEreignis(p.Handler, p.Element, offen.Daten));
        });
        rpc.BeiMeldung<InstanzParameter>("ansicht/geschlossen", StudioJson.Default.InstanzParameter, AnsichtGeschlossen);

        // ========== B6C-2: Sprach-Dienste - Meldungen des Servers kommen über Studio.IDE zum Host ==========
        rpc.BeiMeldung<SprachMeldungParameter>("sprache/gemeldet", StudioJson.Default.SprachMeldungParameter, p =>
        {
            // With no subscriber for this (language, method) pair, the notification is ignored.
            if (!SprachBehandler.TryGetValue((p.Sprache, p.Methode), out var liste)) return;
            // ToArray takes a snapshot of the List before iterating. Each handler is then started
            // on the thread pool without being awaited, so a slow subscriber does not hold up the
            // notification loop.
            foreach (var (kontext, behandler) in liste.ToArray())
                _ = Task.Run(() => kontext.Rufe("Meldung " + p.Methode, () => behandler(p.Wert)));
        });
        // B6C-4: Zustand eines Sprach-Servers an die Erweiterung melden
        rpc.BeiMeldung<SprachZustandParameter>("sprache/zustand", StudioJson.Default.SprachZustandParameter, p =>
        {
            // The state goes to the context registered for the language and is delivered on the
            // thread pool without awaiting.
            if (SprachKontexte.TryGetValue(p.Sprache, out var kontext))
                _ = Task.Run(() => kontext.MeldeSprachZustand(p.Sprache, p.Zustand));
        });
    }

    /// <summary>Führt Code einer Erweiterung aus; ein Fehler wird in deren Ausgabe geschrieben statt den Host zu kippen.</summary>
    private static void Rufe(HostKontext kontext, string was, Action aktion)
    {
        // Any exception is caught and written to the extension's output under its own id. For
        // example, an InvalidOperationException "x" thrown in BeiEreignis is written as "Fehler in
        // BeiEreignis: InvalidOperationException: x".
        try { aktion(); }
        catch (Exception ex) { kontext.Schreibe(kontext.Id, $"Fehler in {was}: {ex.GetType().Name}: {ex.Message}"); }
    }

    // ========== Ansicht: der Host ist der Anbieter ==========

    /// <summary>Anzahl der offenen Ansichten dieser Host-Instanz.</summary>
    internal int OffeneAnsichten => _instanzen.Count;

    public RpcGegenstelle Rpc => _rpc;

    /// <summary>Führt eine Debug-Adapter-Anfrage von Studio.IDE aus.</summary>
    private async Task<DebugAdapterErgebnis> DebugAdapterAsync(DebugAdapterParameter p, CancellationToken abbruch)
    {
        // The debugger type must be registered and must also belong to the requesting extension; a
        // mismatch yields an error result, not an exception.
        if (!DebugAdapter.TryGetValue(p.Typ, out var eintrag) || eintrag.Erweiterung != p.Erweiterung)
            return new DebugAdapterErgebnis(null, $"Die Erweiterung „{p.Erweiterung}“ hat keinen Adapter für „{p.Typ}“ angemeldet.");
        try
        {
            var start = await eintrag.Starte(p.Konfiguration, abbruch).ConfigureAwait(false);
            // A null start from the provider is turned into an error text instead of a result
            // without an adapter.
            return start is null ? new DebugAdapterErgebnis(null, "Kein Debug-Adapter für „" + p.Typ + "“ gefunden.") : new DebugAdapterErgebnis(start, null);
        }
        catch (OperationCanceledException) when (abbruch.IsCancellationRequested) { throw; }
        catch (Exception e) { return new DebugAdapterErgebnis(null, e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>
    /// Awaits the providers one after another in ordinal key order, so with providers "b" and "a"
    /// and no filter, a's entries come first. A non-null nur restricts the call to that one id, and
    /// a null provider result counts as empty.
    /// </summary>
    private async Task<IReadOnlyList<TEintrag>> SammleAsync<T, TEintrag>(
        ConcurrentDictionary<string, Func<CancellationToken, Task<IReadOnlyList<T>>>> anbieter,
        string? nur, Func<string, T, TEintrag> eintrag, CancellationToken abbruch)
    {
        var liste = new List<TEintrag>();
        foreach (var (id, f) in anbieter.OrderBy(a => a.Key, StringComparer.Ordinal))
        {
            // The filter uses ordinal string equality, so an id that differs only in case matches
            // nothing and the list stays empty.
            if (nur is not null && nur != id) continue;
            try
            {
                var eintraege = await f(abbruch).ConfigureAwait(false);
                foreach (var a in eintraege ?? []) liste.Add(eintrag(id, a));
            }
            catch (OperationCanceledException) when (abbruch.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                // Ein defekter Anbieter kippt die Liste nicht um - aber er landet im Protokoll (PDF §1.7.1 verlangt „klare Fehlersignatur“)
                if (_aktiv.TryGetValue(id, out var k)) k.Kontext.Schreibe(id, $"Aufgaben/Startprofile: {e.GetType().Name}: {e.Message}");
            }
        }
        return liste;
    }

    // ========== Aktivieren/Deaktivieren ==========

    private async Task<Ergebnis> AktiviereAsync(string id)
    {
        // Waits without a cancellation token, so a request waits for every earlier activation to
        // finish.
        await _aktivieren.WaitAsync().ConfigureAwait(false);
        try
        {
            // Activating an already active extension succeeds without loading it again.
            if (_aktiv.ContainsKey(id)) return Ergebnis.Gut;
            if (!_bekannt.TryGetValue(id, out var zuladen))
                return new Ergebnis(false, $"Die Erweiterung „{id}“ ist dem Host unbekannt.");

            var erweiterung = ErweiterungsLader.Lade(zuladen);
            var kontext = new HostKontext(this, zuladen);
            // If AktiviereAsync throws, the catch turns the failure into an error result and the
            // extension is not recorded, so a later request tries again from scratch.
            await erweiterung.AktiviereAsync(kontext).ConfigureAwait(false);
            // Recorded only after successful activation; registrations made during AktiviereAsync
            // stay in the dictionaries even if the catch path is taken.
            _aktiv[id] = (erweiterung, kontext);
            return Ergebnis.Gut;
        }
        catch (Exception e) { return new Ergebnis(false, e.GetType().Name + ": " + e.Message); }
        finally { _aktivieren.Release(); }
    }

    public async Task DeaktiviereAlleAsync()
    {
        // Deactivates the extensions one after another. A failure is written to standard error and
        // the loop continues; _aktiv itself is not cleared.
        foreach (var (erweiterung, _) in _aktiv.Values)
        {
            try { await erweiterung.DeaktiviereAsync().ConfigureAwait(false); }
            catch (Exception e) { await Console.Error.WriteLineAsync("Deaktivieren: " + e.Message).ConfigureAwait(false); }
        }
    }
}
