/*
 * Maps name keys to PDF objects, compared ordinally so case matters. Reading a missing key gives
 * null instead of throwing, and assigning null removes the entry, so a stored value is never null.
 * Assigning to an existing key replaces its value.
 */
namespace AlnoTo.Pdf.Objects;

using System.Diagnostics.CodeAnalysis;


public sealed class PdfDictionary : PdfObject
{
   public PdfDictionary() { }


   public int Count => entries.Count;

   public IEnumerable<KeyValuePair<string, PdfObject>> Entries => entries;

   public PdfObject? this[ string key ]
   {
      get => entries.TryGetValue( key, out PdfObject? v ) ? v : null;
      set
      {
         if ( value == null )
            entries.Remove( key );
         else entries[key ] = value;
      }
   }

   public bool ContainsKey( string key ) => entries.ContainsKey( key );

   public bool TryGetValue( string key, [MaybeNullWhen( false )] out PdfObject value ) => entries.TryGetValue( key, out value );

   public bool Remove( string key ) => entries.Remove( key );

   readonly Dictionary<string, PdfObject> entries = new Dictionary<string, PdfObject>( StringComparer.Ordinal );
}
