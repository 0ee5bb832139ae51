using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AlnoTo.Licensing;

/// <summary>
/// Das Lizenzwesen: die angemeldeten Produkte, die Tokens aus allen Quellen und die Durchsetzung.
///
/// <para>
/// Die Durchsetzung schaltet <b>Merkmale</b>, keine Tarifstufen. Eine Ausgabe ist bloß ein
/// Paket von Merkmalen und Limits: ein Token nennt die Ausgaben und/oder die Merkmale, die es
/// freigibt, und kann einzelne Merkmale sperren. Liegt kein Token vor, gilt die niedrigste
/// Ausgabe des Produkts.
/// </para>
///
/// <para>
/// Die nutzende Anwendung fragt <see cref="Licenses.Allows(string)"/>,
/// <see cref="Licenses.Require(string)"/> oder <see cref="Licenses.Limit(string)"/>.
/// </para>
/// </summary>
public static class Licenses
{
 #region öffentliche Felder

 /// <summary>
 /// Gilt die Lizenzierung eines Produkts standardmäßig als erzwungen?
 /// </summary>
 public static readonly bool EnforcedByDefault = false;

 /// <summary>
 /// Durchsetzung laut Build, sofern kein Testzustand gesetzt ist.
 /// </summary>
 public static readonly bool ActiveByBuild = false;

 #endregion

 #region Eigenschaften und Methoden

 /// <summary>
 /// Registering the same Id again replaces the earlier product. Ids are compared ordinally, so case
 /// matters.
 /// </summary>
 private static readonly ConcurrentDictionary<string, LicenseProduct> s_products = new(StringComparer.Ordinal);
 /// <summary>
 /// Test state flows with the async context, so parallel tests do not see each other's state.
 /// </summary>
 private static readonly AsyncLocal<TestState?> s_test = new();
 /// <summary>
 /// The license file is read once, on the first token query. Its tokens are then kept for the life
 /// of the process.
 /// </summary>
 private static readonly Lazy<IReadOnlyList<LicenseToken>> s_tokens = new(LicenseFile.LoadValidTokens);
 /// <summary>
 /// Sources are never cached. Every query calls each one again, in registration order.
 /// </summary>
 private static readonly ConcurrentQueue<Func<IReadOnlyList<LicenseToken>>> s_sources = new();

 private sealed record TestState(bool Active, IReadOnlyList<LicenseToken> Tokens, bool IncludeSources);

 /// <summary>
 /// Durchsetzung aktiv? Im Test einschaltbar (siehe <see cref="ForTesting(bool, LicenseToken[])"/>).
 /// </summary>
 public static bool Active => s_test.Value?.Active ?? ActiveByBuild;

 /// <summary>
 /// Die angemeldeten Produkte.
 /// </summary>
 public static IReadOnlyCollection<LicenseProduct> Products =>
  s_products.Values.ToList();

 #endregion

 #region Hilfsmethoden

 private static IReadOnlyList<LicenseToken> Tokens()
 {
  var test = s_test.Value;
  var basis = test?.Tokens ?? s_tokens.Value;
  // When there is nothing to merge, the base list is returned without copying it.
  if (test is { IncludeSources: false } || s_sources.IsEmpty) return basis;
  var alle = new List<LicenseToken>(basis);
  foreach (var quelle in s_sources)
   try { alle.AddRange(quelle()); } catch { /* eine fehlerhafte Quelle darf das Freischalten nicht sperren */ }
  return alle;
 }

 /// <summary>
 /// A token that names no editions, null or empty, grants no edition of any product.
 /// </summary>
 private static IEnumerable<LicenseEdition> Ausgaben(LicenseToken token, LicenseProduct produkt) =>
  token.Editions is { Count: > 0 } namen
   ? produkt.Editions.Where(a => namen.Contains(a.Id))
   : [];

 /// <summary>
 /// Die wirksame Ausgabe: ohne Durchsetzung die höchste des Produkts; sonst die höchste,
 /// die ein Token freigibt, ersatzweise die niedrigste.
 /// </summary>
 private static LicenseEdition? WirksameAusgabe(LicenseProduct produkt)
 {
  // MaxBy returns null when the product has no editions.
  if (!Active) return produkt.Editions.MaxBy(a => a.Rank);
  // If no token names an edition of this product, the lowest rank applies. With ranks 1, 2 and 3
  // and a token naming rank 2, the result is rank 2. With no such token, it is rank 1.
  return Tokens().SelectMany(t => Ausgaben(t, produkt)).MaxBy(a => a.Rank) ?? KleinsteAusgabe(produkt);
 }

 /// <summary>
 /// Die Ausgabe mit dem niedrigsten Rang. Greift, wenn zu einem Produkt keine Lizenz mit
 /// passender Ausgabe vorliegt.
 /// </summary>
 private static LicenseEdition? KleinsteAusgabe(LicenseProduct produkt) =>
  produkt.Editions.MinBy(a => a.Rank);

 private static LicenseProduct? Produkt(string id) =>
  s_products.TryGetValue(id, out var produkt) ? produkt : null;

 #endregion

 #region öffentliche Methoden

 /// <summary>
 /// Meldet ein Produkt an.
 /// </summary>
 /// <param name="product">
 /// Das Produkt.
 /// </param>
 /// <exception cref="ArgumentNullException">
 /// product is null.
 /// </exception>
 public static void Register(LicenseProduct product)
 {
  ArgumentNullException.ThrowIfNull(product);
  s_products[product.Id] = product;
 }

 /// <summary>
 /// Registriert eine weitere Token-Quelle zusätzlich zur Lizenzdatei. Ausgewertet wird sie
 /// erst bei einer Abfrage; wirft sie dabei, wird sie übergangen.
 /// </summary>
 /// <param name="source">
 /// Die zusätzliche Quelle.
 /// </param>
 /// <exception cref="ArgumentNullException">
 /// source is null.
 /// </exception>
 public static void RegisterTokenSource(Func<IReadOnlyList<LicenseToken>> source)
 {
  ArgumentNullException.ThrowIfNull(source);
  s_sources.Enqueue(source);
 }

 /// <summary>
 /// Gilt das Produkt als lizenziert? Wahr, solange die Lizenzierung nicht standardmäßig
 /// erzwungen wird oder ein Produktname angegeben ist.
 /// </summary>
 public static bool IsProductLicensed(string productName) =>
  !EnforcedByDefault || !string.IsNullOrWhiteSpace(productName);

 /// <summary>
 /// Ist das Feature freigeschaltet? Ohne aktive Durchsetzung ist jedes Feature frei.
 /// </summary>
 /// <param name="feature">
 /// Die punktgetrennte Feature-Kennung.
 /// </param>
 /// <exception cref="ArgumentNullException">
 /// feature is null.
 /// </exception>
 public static bool Allows(string feature)
 {
  ArgumentNullException.ThrowIfNull(feature);
  if (!Active) return true;

  var merkmal = FeatureIds.Normalize(feature);

  // Features, die das Produkt als in jeder Ausgabe enthalten fuehrt, sind stets frei.
  var produkt = Produkt(FeatureIds.ProductOf(merkmal));
  var definition = produkt?.Features.FirstOrDefault(f => f.Id == merkmal);
  // These features are granted even when no token is present.
  if (definition is { Requirement: LicenseRequirement.Free }) return true;

  var tokens = Tokens();
  // With no tokens, only the lowest edition's features are open. A feature of an unregistered
  // product stays locked.
  if (tokens.Count == 0)
  {
   return produkt is not null && KleinsteAusgabe(produkt) is { } kleinste
    && Enthaelt(kleinste, merkmal);
  }

  foreach (var token in tokens)
  {
   // A block applies only to its own token: it skips that token, and another token can still grant
   // the feature.
   if (token.BlockedFeatures is { } sperren && sperren.Any(s => FeatureIds.Covers(s, merkmal))) continue;
   var decktAb = token.Features.Any(f => FeatureIds.Covers(f, merkmal))
    || (produkt is not null && Ausgaben(token, produkt).Any(a => Enthaelt(a, merkmal)));
   if (decktAb) return true;
  }
  return false;
 }

 /// <summary>
 /// Erzwingt das Merkmal; verwehrt sich mit LicenseRequiredException, solange es nicht
 /// freigeschaltet ist.
 /// </summary>
 /// <param name="feature">
 /// Die Feature-Kennung.
 /// </param>
 /// <exception cref="ArgumentNullException">
 /// feature is null.
 /// </exception>
 public static void Require(string feature)
 {
  // The exception carries the normalized ID, NoLicense status and no request path.
  if (!Allows(feature)) throw new LicenseRequiredException(FeatureIds.Normalize(feature));
 }

 /// <summary>
 /// Liefert den Wert eines Limits: den höchsten, den ein Token nennt; sonst den der wirksamen
 /// Ausgabe; sonst unbegrenzt (<see cref="long.MaxValue"/>). Ohne Durchsetzung stets unbegrenzt.
 /// </summary>
 /// <param name="limit">
 /// Die Limit-Kennung.
 /// </param>
 /// <exception cref="ArgumentNullException">
 /// limit is null.
 /// </exception>
 public static long Limit(string limit)
 {
  ArgumentNullException.ThrowIfNull(limit);
  if (!Active) return long.MaxValue;

  var grenze = FeatureIds.Normalize(limit);
  // A limit named by any token beats the edition's value, even when it is lower. Tokens giving 5
  // and 20 yield 20. A token giving 5 with an edition giving 100 yields 5.
  long? hoechste = null;
  foreach (var token in Tokens())
   if (token.Limits?.TryGetValue(grenze, out var wert) == true)
    hoechste = Math.Max(hoechste ?? 0, wert);
  if (hoechste is { } eigene) return eigene;

  // The edition's value is used only when no token names the limit.
  var produkt = Produkt(FeatureIds.ProductOf(grenze));
  if (produkt is not null && WirksameAusgabe(produkt) is { } ausgabe && ausgabe.Limits.TryGetValue(grenze, out var aus))
   return aus;
  // An unregistered product, or a limit its edition does not list, counts as unlimited.
  return long.MaxValue;
 }

 /// <summary>
 /// Die wirksame Ausgabe eines angemeldeten Produkts.
 /// </summary>
 /// <param name="product">
 /// Das Produkt.
 /// </param>
 /// <exception cref="ArgumentNullException">
 /// product is null.
 /// </exception>
 /// <exception cref="InvalidOperationException">
 /// product is not registered or has no editions.
 /// </exception>
 public static LicenseEdition Edition(string product)
 {
  ArgumentNullException.ThrowIfNull(product);
  var ergebnis = Produkt(product) ?? throw new InvalidOperationException("Das Produkt '" + product + "' ist beim Lizenzmanager nicht angemeldet.");
  return WirksameAusgabe(ergebnis) ?? throw new InvalidOperationException("Das Produkt '" + product + "' kennt keine Ausgaben.");
 }

 /// <summary>
 /// Das Lizenzwesen, so wie es gälte (für Diagnose).
 /// </summary>
 public static LicensingState Describe()
 {
  var editions = new Dictionary<string, string>(StringComparer.Ordinal);
  foreach (var produkt in s_products.Values)
   if (WirksameAusgabe(produkt) is { } ausgabe) editions[produkt.Id] = ausgabe.Id;
  // Editions are filled even without enforcement, using each product's highest edition. Products
  // without editions are left out.
  return new LicensingState(Active, Active ? Tokens() : [], editions);
 }

 #endregion
 #region Testhilfe

 /// <summary>
 /// Temporäre Durchsetzung für Tests: schaltet sie und legt einen festen Tokenstand unter
 /// (Dispose stellt alles wieder her; AsyncLocal, deshalb nebenläufig ungefährlich).
 /// </summary>
 internal static IDisposable ForTesting(bool active, params LicenseToken[] tokens) =>
  ForTesting(active, includeSources: false, tokens);

 /// <summary>
 /// Testhilfe mit wählbarer Einbeziehung registrierter Quellen.
 /// </summary>
 internal static IDisposable ForTesting(bool active, bool includeSources, params LicenseToken[] tokens)
 {
  // The prior state is captured and restored on Dispose, so nested scopes unwind correctly when
  // disposed in reverse order.
  var vorher = s_test.Value;
  s_test.Value = new TestState(active, tokens, includeSources);
  return new Ende(() => s_test.Value = vorher);
 }

 private sealed class Ende(Action aktion) : IDisposable { public void Dispose() => aktion(); }

 /// <summary>
 /// Enthält die Ausgabe ein Feature, das dieses Merkmal abdeckt?
 /// </summary>
 private static bool Enthaelt(LicenseEdition ausgabe, string merkmal) =>
  ausgabe.Features.Any(f => FeatureIds.Covers(f, merkmal));

 #endregion
}
