using System.Globalization;

namespace AlnoTo.Rechnung;

/// <summary>
/// Culture-invariant formatting helpers for invoice values. Amounts use the Swiss convention of
/// an apostrophe as thousands separator (e.g. "CHF 1'200.00"); quantities and rates keep up to three decimals.
/// </summary>
public static class InvoiceFormatting
{
 /// <summary>The culture-neutral thousands separator used by default.</summary>
 public const string SwissGroupSeparator = "'";

 public static string Amount(decimal value, string groupSeparator = SwissGroupSeparator)
 {
  // The sign is removed before grouping so the minus never counts as a digit. A value that rounds
  // to zero keeps its sign, so -0.001 gives "-0.00".
  bool negative = value < 0;
  string text = Math.Abs(value).ToString("F2", CultureInfo.InvariantCulture);
  if (!string.IsNullOrEmpty(groupSeparator))
  {
   int point = text.IndexOf('.', StringComparison.Ordinal);
   string whole = text[..point];
   // Inserts from the right so earlier indices stay valid: 1234567.5 becomes "1'234'567.50".
   for (int i = whole.Length - 3; i > 0; i -= 3)
   {
    whole = whole[..i] + groupSeparator + whole[i..];
   }
   text = whole + text[point..];
  }
  return negative ? "-" + text : text;
 }

 public static string Quantity(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);

 public static string Percent(decimal percent) => percent.ToString("0.###", CultureInfo.InvariantCulture) + "%";

 public static string Date(DateOnly date) => date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
}
