using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace AlnoTo.JsonRpc;

/// <summary>Ein zweiseitiges JSON-RPC: die Gegenstelle fragt und meldet, der Dienst tut beides auch.</summary>
/// <remarks>
/// Eine eigene Schleife liest die Nachrichten, sobald <see cref="Starte"/> aufgerufen ist. Am Ende des
/// Stroms ist die Gegenstelle getrennt; was nicht fertig ist, endet mit <see cref="JsonRpcFehler.Getrennt"/>.
/// Ein unlesbarer Rahmen wird protokolliert und übergangen. Jede eingehende <b>Anfrage</b> wird in einer
/// eigenen Task behandelt, sonst könnte ein langlaufender Abruf das Lesen der <i>neuen</i> Antworten
/// aufhalten. Ein <c>$/cancelRequest</c> (mit dem Rohtext der <c>id</c>) bricht die noch laufende
/// Anfrage ab — einzeln, nicht alle zugleich; eine schon beantwortete Anfrage wird übergangen.
/// </remarks>
public sealed class RpcGegenstelle : IDisposable
{
    /// <summary>Die größte Zahl gleichzeitig laufender Anfragen der Gegenstelle; jede weitere wird
    /// mit einem Fehler beantwortet.</summary>
    public const int MaxOffeneAnfragen = 64;

    private readonly Stream _ein;
    private readonly Stream _aus;
    private readonly NachrichtenLeser _leser;
    private readonly NachrichtenSchreiber _schreiber;
    private readonly TextWriter _protokoll;
    private readonly ConcurrentDictionary<string, Func<JsonElement, CancellationToken, Task<byte[]>>> _anfragen = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Action<JsonElement>> _meldungen = new(StringComparer.Ordinal);
    private Action<string, JsonElement> _unbekannt;
    private readonly ConcurrentDictionary<long, TaskCompletionSource<byte[]>> _offen = new();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _laufend = new(StringComparer.Ordinal);
    private readonly TaskCompletionSource _beendet = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _naechsteId;
    private int _laufendZahl, _getrennt, _gestartet;

    /// <summary>Ein Paar auf zwei Strömen, über die Lebensdauer des aufrufenden Werkzeugs.</summary>
    public RpcGegenstelle(Stream ein, Stream aus, TextWriter protokoll = null)
    {
        _ein = ein ?? throw new ArgumentNullException(nameof(ein));
        _aus = aus ?? throw new ArgumentNullException(nameof(aus));
        _leser = new(ein);
        _schreiber = new(aus);
        _protokoll = protokoll;
    }

    /// <summary>Die Aufgabe, die fertig ist, sobald die Gegenstelle getrennt ist.</summary>
    public Task Beendet => _beendet.Task;

    /// <summary>Ob die Gegenstelle getrennt wurde.</summary>
    public bool IstGetrennt => Volatile.Read(ref _getrennt) != 0;

    /// <summary>Feuert einmal, sobald die Gegenstelle nicht mehr zu erreichen ist; nach der Abräumung.</summary>
    public event Action Getrennt;

    /// <summary>Die Behandlung einer Anfrage der Gegenstelle für eine Methode eintragen.</summary>
    /// <remarks>Die Parameter werden gelesen und der Rückgabewert als Inhalt der Antwort geschrieben; passen die Parameter nicht, wird mit einem Fehler geantwortet.</remarks>
    public void Behandle<TP, TE>(string methode, JsonTypeInfo<TP> parameter, JsonTypeInfo<TE> ergebnis, Func<TP, CancellationToken, Task<TE>> behandler)
    {
        ArgumentNullException.ThrowIfNull(methode);
        ArgumentNullException.ThrowIfNull(parameter);
        ArgumentNullException.ThrowIfNull(ergebnis);
        ArgumentNullException.ThrowIfNull(behandler);
        _anfragen[methode] = async (p, abbruch) =>
        {
            var wert = LiesParameter(p, parameter);
            return JsonSerializer.SerializeToUtf8Bytes(await behandler(wert, abbruch).ConfigureAwait(false), ergebnis);
        };
    }

    /// <summary>Die Behandlung einer Meldung der Gegenstelle für eine Methode eintragen.</summary>
    public void BeiMeldung<TP>(string methode, JsonTypeInfo<TP> parameter, Action<TP> behandler)
    {
        ArgumentNullException.ThrowIfNull(methode);
        ArgumentNullException.ThrowIfNull(parameter);
        ArgumentNullException.ThrowIfNull(behandler);
        _meldungen[methode] = p => behandler(LiesParameter(p, parameter));
    }

    /// <summary>Die Behandlung der Meldungen, für die keine eigene Behandlung eingetragen ist.</summary>
    public void BeiUnbekannterMeldung(Action<string, JsonElement> behandler)
    {
        ArgumentNullException.ThrowIfNull(behandler);
        _unbekannt = behandler;
    }

    /// <summary>Der Gegenstelle eine Anfrage stellen und ihre Antwort abwarten.</summary>
    public async Task<TE> FrageAsync<TP, TE>(string methode, TP wert, JsonTypeInfo<TP> parameter, JsonTypeInfo<TE> ergebnis, CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(methode);
        ArgumentNullException.ThrowIfNull(parameter);
        ArgumentNullException.ThrowIfNull(ergebnis);
        abbruch.ThrowIfCancellationRequested();
        if (IstGetrennt) throw GetrenntFehler();

        long id = Interlocked.Increment(ref _naechsteId);
        var antwort = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        _offen[id] = antwort;
        // Eine Trennung kann abgeräumt haben, ohne die erst danach eingetragene Antwort zu kennen.
        if (IstGetrennt && _offen.TryRemove(id, out _)) throw GetrenntFehler();
        Sende(w => { w.WriteNumber("id", id); w.WriteString("method", methode); w.WritePropertyName("params"); JsonSerializer.Serialize(w, wert, parameter); });

        byte[] rohAntwort;
        using (abbruch.Register(() =>
        {
            if (!_offen.TryRemove(id, out var offen)) return;
            offen.TrySetCanceled(abbruch);
            Sende(w => { w.WriteString("method", "$/cancelRequest"); w.WriteStartObject("params"); w.WriteNumber("id", id); w.WriteEndObject(); });
        }))
            rohAntwort = await antwort.Task.ConfigureAwait(false);

        return rohAntwort != null ? JsonSerializer.Deserialize(rohAntwort, ergebnis) : default;
    }

    /// <summary>Der Gegenstelle eine Meldung ohne Antwort senden; nach der Trennung geht sie verloren.</summary>
    public void Melde<TP>(string methode, TP wert, JsonTypeInfo<TP> parameter)
    {
        ArgumentNullException.ThrowIfNull(methode);
        ArgumentNullException.ThrowIfNull(parameter);
        if (IstGetrennt) return;
        Sende(w => { w.WriteString("method", methode); w.WritePropertyName("params"); JsonSerializer.Serialize(w, wert, parameter); });
    }

    /// <summary>Das Lesen auf einem eigenen Faden starten; ein weiterer Aufruf tut nichts.</summary>
    public void Starte()
    {
        if (Interlocked.Exchange(ref _gestartet, 1) != 0) return;
        Task.Factory.StartNew(Lesen, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>Die Ströme schließen; was dann noch zu fragen ist, kommt als <see cref="JsonRpcFehler.Getrennt"/>.</summary>
    public void Dispose()
    {
        Trenne();
        try { _ein.Dispose(); } catch (IOException) { }
        try { _aus.Dispose(); } catch (IOException) { }
    }

    private void Lesen()
    {
        while (!IstGetrennt)
        {
            var gelesen = _leser.Lies();
            if (gelesen.Art == LeseArt.Ende) break;
            if (gelesen.Art == LeseArt.Fehler) { Protokolliere($"Rahmen: {gelesen.Fehler}"); continue; }
            try { Verarbeite(gelesen.Inhalt); }
            catch (Exception fehler) { Protokolliere($"Nachricht: {fehler.GetType().Name}: {fehler.Message}"); }
        }
        Trenne();
    }

    private void Verarbeite(byte[] inhalt)
    {
        JsonDocument dokument;
        try { dokument = JsonDocument.Parse(inhalt, new JsonDocumentOptions { MaxDepth = 64 }); }
        catch (JsonException) { SendeFehler(null, JsonRpcFehler.ParseError, "Kein gültiges JSON (oder tiefer als " + 64 + " Stufen)."); return; }
        using (dokument)
        {
            var wurzel = dokument.RootElement;
            if (wurzel.ValueKind != JsonValueKind.Object) { SendeFehler(null, JsonRpcFehler.InvalidRequest, "Keine Nachricht nach JSON-RPC 2.0."); return; }
            bool hatMethode = wurzel.TryGetProperty("method", out var methode) && methode.ValueKind == JsonValueKind.String;
            bool hatId = wurzel.TryGetProperty("id", out var idElement)
                && idElement.ValueKind is JsonValueKind.Number or JsonValueKind.String;
            var id = hatId ? idElement.GetRawText() : null;
            if (!hatMethode)
            {
                if (hatId) Beantworte(wurzel, idElement);
                else SendeFehler(null, JsonRpcFehler.InvalidRequest, "Keine Nachricht nach JSON-RPC 2.0.");
                return;
            }
            string name = methode.GetString();
            var parameter = wurzel.TryGetProperty("params", out var p) ? p.Clone() : default;
            if (!hatId) Meldung(name, parameter);
            else Anfrage(id, name, parameter);
        }
    }

    // Die Antwort auf eine eigene offene Anfrage; ein Fehler nach JSON-RPC 2.0 behält seinen Code,
    // fehlt er, gilt der allgemeine.
    private void Beantworte(JsonElement wurzel, JsonElement idElement)
    {
        if (idElement.ValueKind != JsonValueKind.Number || !idElement.TryGetInt64(out long id) || !_offen.TryRemove(id, out var antwort)) return;
        if (wurzel.TryGetProperty("error", out var fehler) && fehler.ValueKind == JsonValueKind.Object)
        {
            int code = fehler.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out int n) ? n : JsonRpcFehler.InternalError;
            string text = fehler.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : "Fehler ohne Text.";
            antwort.TrySetException(new JsonRpcFehler(code, text));
            return;
        }
        antwort.TrySetResult(wurzel.TryGetProperty("result", out var r) ? Encoding.UTF8.GetBytes(r.GetRawText()) : null);
    }

    private void Meldung(string methode, JsonElement parameter)
    {
        if (methode == "$/cancelRequest")
        {
            if (parameter.ValueKind == JsonValueKind.Object && parameter.TryGetProperty("id", out var idElement)
                && _laufend.TryGetValue(idElement.GetRawText(), out var quelle))
            {
                try { quelle.Cancel(); } catch (ObjectDisposedException) { }
            }
            return;
        }
        var behandler = _meldungen.TryGetValue(methode, out var b) ? b : (_unbekannt != null ? p => _unbekannt(methode, p) : null);
        if (behandler == null) return;
        try { behandler(parameter); }
        catch (Exception fehler) { Protokolliere($"Meldung {methode}: {fehler.GetType().Name}: {fehler.Message}"); }
    }

    private void Anfrage(string id, string methode, JsonElement parameter)
    {
        if (!_anfragen.TryGetValue(methode, out var behandler))
        {
            SendeFehler(id, JsonRpcFehler.MethodNotFound, $"Unbekannte Methode „{methode}“.");
            return;
        }
        if (Interlocked.Increment(ref _laufendZahl) > MaxOffeneAnfragen)
        {
            Interlocked.Decrement(ref _laufendZahl);
            SendeFehler(id, JsonRpcFehler.InternalError, "Zu viele offene Anfragen.");
            return;
        }
        var cts = new CancellationTokenSource();
        _laufend[id] = cts;
        Task.Run(async () =>
        {
            try
            {
                var ergebnis = await behandler(parameter, cts.Token).ConfigureAwait(false);
                SendeErgebnis(id, ergebnis);
            }
            catch (JsonRpcFehler fehler) { SendeFehler(id, fehler.Code, fehler.Message); }
            // Nur der Abbruch dieser Anfrage selbst; die Antwort darauf ist ein „Abbruch", kein „Fehler".
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                SendeFehler(id, JsonRpcFehler.RequestCancelled, "Die Anfrage wurde abgebrochen.");
            }
            catch (Exception fehler) { SendeFehler(id, JsonRpcFehler.InternalError, $"{fehler.GetType().Name}: {fehler.Message}"); }
            finally { _laufend.TryRemove(id, out _); cts.Dispose(); Interlocked.Decrement(ref _laufendZahl); }
        });
    }

    private static T LiesParameter<T>(JsonElement p, JsonTypeInfo<T> info)
    {
        if (p.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return typeof(T) == typeof(JsonElement) ? (T)(object)p : throw new JsonRpcFehler(JsonRpcFehler.InvalidParams, "Die Parameter fehlen.");
        try { return JsonSerializer.Deserialize(p, info) ?? throw new JsonRpcFehler(JsonRpcFehler.InvalidParams, "Die Parameter fehlen."); }
        catch (JsonException fehler) { throw new JsonRpcFehler(JsonRpcFehler.InvalidParams, "Die Parameter passen nicht: " + fehler.Message); }
    }

    private void SendeErgebnis(string id, byte[] ergebnis) => Sende(w => { w.WritePropertyName("id"); w.WriteRawValue(id, true); w.WritePropertyName("result"); w.WriteRawValue(ergebnis, true); });

    private void SendeFehler(string id, int code, string text) => Sende(w =>
    {
        w.WritePropertyName("id");
        if (id == null) w.WriteNullValue(); else w.WriteRawValue(id, true);
        w.WriteStartObject("error"); w.WriteNumber("code", code); w.WriteString("message", text); w.WriteEndObject();
    });

    private void Sende(Action<Utf8JsonWriter> inhalt)
    {
        if (IstGetrennt) return;
        var puffer = new System.Buffers.ArrayBufferWriter<byte>();
        using (var w = new Utf8JsonWriter(puffer))
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            inhalt(w);
            w.WriteEndObject();
        }
        _schreiber.Schreibe(puffer.WrittenSpan);
        if (_schreiber.Getrennt) Trenne();
    }

    private void Trenne()
    {
        if (Interlocked.Exchange(ref _getrennt, 1) != 0) return;
        foreach (long id in _offen.Keys)
        {
            if (_offen.TryRemove(id, out var antwort)) antwort.TrySetException(GetrenntFehler());
        }
        foreach (var cts in _laufend.Values)
        {
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
        }
        try { Getrennt?.Invoke(); } catch (Exception fehler) { Protokolliere($"Getrennt: {fehler.Message}"); }
        _beendet.TrySetResult();
    }

    private static JsonRpcFehler GetrenntFehler() => new(JsonRpcFehler.Getrennt, "Die Gegenstelle ist getrennt.");

    private void Protokolliere(string text)
    {
        try { _protokoll?.WriteLine($"[jsonrpc] {text}"); }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }
}
