using AlnoTo.JsonRpc;
using Wellavik.Studio.Erweiterung;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Host;

internal sealed partial class HostDienst
{
    /// <summary>
    /// ansicht/inhalt: öffnet eine Instanz der KXAML-Ansicht — die Fabrik der Erweiterung liefert einen neuen Anbieter,
    /// der seine Daten füllt; jede spätere Änderung der Daten geht als ansicht/daten an Studio.IDE. Eine schon offene
    /// Instanz liefert ihren Stand.
    /// </summary>
    private InhaltErgebnis Inhalt(InhaltParameter p)
    {
        if (_instanzen.TryGetValue(p.Instanz, out var offen))
            return new InhaltErgebnis(offen.Anbieter.Kxaml, offen.Daten.AlsJson());
        if (!KxamlAnsichten.TryGetValue(p.Ansicht, out var ansicht))
            throw new JsonRpcFehler(-32602, $"Die Ansicht „{p.Ansicht}“ ist im Host nicht angemeldet.");

        var anbieter = ansicht.Fabrik();
        var daten = new AnsichtsDaten(p.Instanz, (pfad, wert) =>
            _rpc.Melde("ansicht/daten", new DatenParameter(p.Instanz, pfad, wert), StudioJson.Default.DatenParameter));
        anbieter.Fuelle(daten, p.Argument ?? "");
        offen = _instanzen.GetOrAdd(p.Instanz, new OffeneAnsicht(anbieter, daten, ansicht.Kontext));
        return new InhaltErgebnis(offen.Anbieter.Kxaml, offen.Daten.AlsJson());
    }

    /// <summary>ansicht/geschlossen: vergisst die Instanz und sagt es ihrem Anbieter.</summary>
    private void AnsichtGeschlossen(InstanzParameter p)
    {
        if (_instanzen.TryRemove(p.Instanz, out var offen))
            Rufe(offen.Kontext, "BeimSchliessen", offen.Anbieter.BeimSchliessen);
    }
}
