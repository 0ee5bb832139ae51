/*
 * Holds an ordered list of PDF objects that can only be appended to and is read through
 * IReadOnlyList. The constructor copies the given items into its own list, and an index outside
 * 0..Count-1 throws from that list.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;


namespace AlnoTo.Pdf.Objects ;


public sealed class PdfArray : PdfObject, IReadOnlyList<PdfObject>
{
   public PdfArray() { }

   public PdfArray( IEnumerable<PdfObject> items )
   {
      elements.AddRange( items );
   }


   public int Count => elements.Count;

   public PdfObject this[ int index ] => elements[ index ];

   public void Add( PdfObject item ) => elements.Add( item );

   public IEnumerator<PdfObject> GetEnumerator() => elements.GetEnumerator();

   IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();


   readonly List<PdfObject> elements = new List<PdfObject>();
}
