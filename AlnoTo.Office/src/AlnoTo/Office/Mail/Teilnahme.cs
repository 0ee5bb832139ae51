/*
 * Three participation states, with implicit values zero, one and two in declaration order.
 */
namespace AlnoTo.Office.Mail
{
  public enum Teilnahme { Zugesagt, Vorbehalt, Abgesagt }
}
