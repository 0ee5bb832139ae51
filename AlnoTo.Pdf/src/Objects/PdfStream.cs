namespace AlnoTo.Pdf.Objects;


/// <summary>
/// PDF stream: a dictionary followed by <see cref="RawData"/>, bytes exactly as they
/// exist in the document (compressed if a filter is declared).
/// </summary>
public sealed class PdfStream : PdfObject
{
   PdfDictionary dict;

   ReadOnlyMemory<byte> data;


   /// <summary>
   /// Neither argument is checked. RawData stays undecoded so it matches any filter the dictionary
   /// declares.
   /// </summary>
   public PdfStream( PdfDictionary dictionary, ReadOnlyMemory<byte> rawData )
   {
      dict = dictionary;
      data = rawData;
   }



   public PdfDictionary Dictionary => dict;

   public ReadOnlyMemory<byte> RawData => data;
}
