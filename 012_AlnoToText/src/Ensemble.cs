using System.Collections.ObjectModel;

namespace AlnoTo.Text;

/// <summary>
/// Schreibgeschuetzte Liste ueber die uebergebenen Eintraege.
/// </summary>
internal sealed class Ensemble<T>(IList<T> eintraege) : ReadOnlyCollection<T>(eintraege);
