using System.Collections.ObjectModel;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>Schreibgeschützte Sicht auf eine Liste.</summary>
internal sealed class ListReadOnlyList<T>(List<T> liste) : ReadOnlyCollection<T>(liste);

/// <summary>Schreibgeschützte Sicht auf ein Array.</summary>
internal sealed class ArrayReadOnlyList<T>(T[] feld) : ReadOnlyCollection<T>(feld);

/// <summary>Schreibgeschützte Liste mit genau einem Eintrag.</summary>
internal sealed class SingleItemList<T>(T eintrag) : ReadOnlyCollection<T>(new[] { eintrag });
