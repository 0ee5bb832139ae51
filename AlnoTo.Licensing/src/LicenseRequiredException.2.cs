using System;

namespace AlnoTo.Licensing;

/// <summary>
/// Ein lizenzpflichtiges Feature wird ohne Lizenz angefordert.
/// </summary>
public sealed class LicenseRequiredException : Exception
{
 #region Konstruktoren

 /// <summary>
 /// Feature fehlt in der aktuell geladenen Lizenz.
 /// </summary>
 public LicenseRequiredException(string feature)
  : base("Das Feature '" + feature + "' ist lizenzpflichtig und in der aktuell geladenen Lizenz nicht freigeschaltet.")
 {
  Feature = feature;
  // This constructor always reports NoLicense and leaves RequestPath null.
  Status = LicenseStatus.NoLicense;
 }

 /// <summary>
 /// Feature fehlt mit bekanntem Status; gegebenenfalls wurde eine Lizenz-Anfrage erzeugt.
 /// </summary>
 public LicenseRequiredException(string feature, LicenseStatus status, string? requestPath)
  : base($"Das Feature '{feature}' ist lizenzpflichtig ({status}). " + (requestPath == null
   ? "Es liegt keine gueltige Lizenz vor."
   : "Eine Lizenz-Anfrage wurde erzeugt: '" + requestPath + "'. Diese Datei dem Autor senden; das zurueckgegebene Lizenz-File ueberschreibt dieselbe Datei."))
 {
  Feature = feature;
  Status = status;
  // A null requestPath means no request file was written, and the message then says no valid
  // license exists.
  RequestPath = requestPath;
 }

 #endregion

 #region Eigenschaften und Methoden

 /// <summary>
 /// Angefordertes Feature.
 /// </summary>
 public string Feature { get; }

 /// <summary>
 /// Warum es fehlt.
 /// </summary>
 public LicenseStatus Status { get; }

 /// <summary>
 /// Lizenz-Anfrage, falls zu dem Produkt des Features eine angelegt wurde (sonst null).
 /// </summary>
 public string? RequestPath { get; }

 #endregion
}
