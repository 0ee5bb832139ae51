using System;
using System.Linq;

namespace AlnoTo.Licensing;

/// <summary>
/// Lizenz-Anfrage: benennt eine Maschine, fuer die eine Lizenz ausgestellt werden soll.
/// </summary>
public sealed record LicenseRequest(string MachineId, string MachineName)
{
 #region Eigenschaften und Methoden

 /// <summary>
 /// Anfrage für die Maschine, auf der dieser Prozess ausgefuehrt wird.
 /// </summary>
 public static LicenseRequest ForThisMachine()
 {
  string machineName;
  // Environment.MachineName throws InvalidOperationException when the name cannot be read. An
  // empty name still gives a usable request, because the machine ID alone identifies the machine.
  try { machineName = Environment.MachineName; } catch (InvalidOperationException) { machineName = string.Empty; }
  return new LicenseRequest(MachineFingerprint.Current(), machineName);
 }

 /// <summary>
 /// Text in der Form, die der Autor einliest: Kennzeile, Maschinenname und Maschinen-ID.
 /// </summary>
 public override string ToString() => "Wellavik.PDFTools Lizenz-Anfrage\nMaschine: " + MachineName + "\nMaschinen-ID: " + MachineId;

 /// <summary>
 /// Liest eine Anfrage wieder ein. Akzeptiert die von <see cref="ToString"/> erzeugte Form
 /// und -- nachsichtig -- auch eine Datei, die nur die blanke Maschinen-ID enthaelt.
 /// </summary>
 public static bool TryParse(string? text, out LicenseRequest? request)
 {
  request = null;
  if (string.IsNullOrWhiteSpace(text)) return false;

  string? machineId = null;
  var machineName = string.Empty;
  // Trim also removes a trailing '\r', so files with CRLF line endings parse the same way. If a
  // key appears more than once, the last line wins.
  foreach (var raw in text.Split('\n'))
  {
   var line = raw.Trim();
   if (TryTakeAfter(line, "Maschinen-ID:", out var value)) machineId = value;
   else if (TryTakeAfter(line, "Maschine:", out value)) machineName = value;
  }

  // Nachsichtig: eine Datei, die nur die blanke Maschinen-ID enthaelt
  if (machineId == null)
  {
   var single = text.Trim();
   // The bare-ID form is accepted only when the whole trimmed text is a single hex line of 4 to
   // 128 characters.
   if (!single.Contains('\n') && LooksLikeFingerprint(single)) machineId = single;
  }
  // A "Maschinen-ID:" line with nothing after it leaves an empty ID, which is rejected.
  if (string.IsNullOrEmpty(machineId)) return false;

  request = new LicenseRequest(machineId, machineName);
  return true;
 }

 #endregion

 #region Hilfsmethoden

 private static bool TryTakeAfter(string line, string prefix, out string value)
 {
  value = string.Empty;
  if (!line.StartsWith(prefix, StringComparison.Ordinal)) return false;
  value = line[prefix.Length..].Trim();
  return true;
 }

 private static bool LooksLikeFingerprint(string s) =>
  s.Length is >= 4 and <= 128 && s.All(Uri.IsHexDigit);

 #endregion
}
