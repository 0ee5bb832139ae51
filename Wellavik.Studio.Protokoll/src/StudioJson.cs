using System.Text.Json.Serialization;

namespace Wellavik.Studio.Protokoll;

/// <summary>Der JSON-Vertrag zwischen Studio.IDE und dem Host: eine Eigenschaft je Typ, den die RPC-Aufrufe nennen.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
[JsonSerializable(typeof(LadenParameter))]
[JsonSerializable(typeof(Ergebnis))]
[JsonSerializable(typeof(AktivierenParameter))]
[JsonSerializable(typeof(BefehlParameter))]
[JsonSerializable(typeof(KinderParameter))]
[JsonSerializable(typeof(KinderErgebnis))]
[JsonSerializable(typeof(ListeParameter))]
[JsonSerializable(typeof(AufgabenErgebnis))]
[JsonSerializable(typeof(StartprofilErgebnis))]
[JsonSerializable(typeof(DebugAdapterParameter))]
[JsonSerializable(typeof(DebugAdapterErgebnis))]
[JsonSerializable(typeof(InhaltParameter))]
[JsonSerializable(typeof(InhaltErgebnis))]
[JsonSerializable(typeof(DatenParameter))]
[JsonSerializable(typeof(EreignisParameter))]
[JsonSerializable(typeof(InstanzParameter))]
[JsonSerializable(typeof(ArbeitsbereichParameter))]
[JsonSerializable(typeof(SprachMeldungParameter))]
[JsonSerializable(typeof(SprachZustandParameter))]
[JsonSerializable(typeof(SprachFrageParameter))]
[JsonSerializable(typeof(SprachStartParameter))]
[JsonSerializable(typeof(AusgabeParameter))]
[JsonSerializable(typeof(MeldungParameter))]
[JsonSerializable(typeof(TextErgebnis))]
[JsonSerializable(typeof(JsonErgebnis))]
[JsonSerializable(typeof(BaumGeaendertParameter))]
[JsonSerializable(typeof(StatusParameter))]
[JsonSerializable(typeof(FrageParameter))]
[JsonSerializable(typeof(OeffnenParameter))]
[JsonSerializable(typeof(KontextParameter))]
[JsonSerializable(typeof(EinstellungParameter))]
public sealed partial class StudioJson : JsonSerializerContext;
