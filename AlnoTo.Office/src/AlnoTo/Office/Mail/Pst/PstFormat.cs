/*
 * Three PST format variants, with implicit values zero, one and two.
 */
namespace AlnoTo.Office.Mail.Pst
{
  public enum PstFormat { Ansi, Unicode, Unicode4K }
}
