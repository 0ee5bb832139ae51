/*
 * Builds an XMP metadata packet as UTF-8 bytes from document information values. BuildPacket
 * checks the producer and has BuildXmpBody write the XML into a string with an XmlWriter. It then
 * wraps that text in xpacket begin and end instructions. Each optional identification vocabulary
 * has its prefix declared and its element written only when the matching version or part argument
 * is non-null. Two helpers write the language-alternative and list-shaped values, and a formatter
 * produces the date strings.
 */
using System.Globalization;
using System.Text;
using System.Xml;


namespace AlnoTo.Pdf.Pages ;


public static class XmpMetadataBuilder
{
   public const string PdfXIdNamespace = "http://www.npes.org/pdfx/ns/id/";

   public const string PdfAIdNamespace = "http://www.aiim.org/pdfa/ns/id/";

   public const string PdfUaIdNamespace = "http://www.aiim.org/pdfua/ns/id/";

   public const string PdfVtIdNamespace = "http://www.npes.org/pdfvt/ns/id/";


   public static byte[] BuildPacket( string? title, string? author, string? subject,
      string? creator, string producer, DateTimeOffset created, DateTimeOffset modified,
      string? pdfXVersion = null, string? keywords = null,
      string? pdfAPart = null, string? pdfAConformance = null,
      string? pdfUaPart = null, string? pdfVtVersion = null )
   {
      // Producer and both dates are always written, so only producer must be non-null; a null
      // title, author, subject, creator, keyword or identifier argument just leaves its element
      // out.
      ArgumentNullException.ThrowIfNull( producer );

      string body = BuildXmpBody( title, author, subject, creator, producer, created, modified, pdfXVersion, keywords,
         pdfAPart, pdfAConformance, pdfUaPart, pdfVtVersion );
      StringBuilder sb = new StringBuilder();
      sb.Append( "<?xpacket begin=\"\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>" );
      sb.Append( body );
      sb.Append( "<?xpacket end=\"w\"?>" );
      // Encoding.GetBytes emits no byte order mark, so the bytes start with the xpacket
      // instruction itself.
      return Encoding.UTF8.GetBytes( sb.ToString() );
   }



   static string BuildXmpBody( string? title, string? author, string? subject,
      string? creator, string producer, DateTimeOffset created, DateTimeOffset modified, string? pdfXVersion, string? keywords,
      string? pdfAPart, string? pdfAConformance, string? pdfUaPart, string? pdfVtVersion )
   {
      // The XML declaration is left out so that the packet's first text is the xpacket instruction
      // added by BuildPacket. Indent affects layout only.
      XmlWriterSettings settings = new XmlWriterSettings {
         OmitXmlDeclaration = true,
         Indent = true,
         Encoding = Encoding.UTF8
      };

      StringBuilder output = new StringBuilder();
      // Disposing the writer at the end of this block flushes it into output, which must happen
      // before output is read below.
      using ( XmlWriter writer = XmlWriter.Create( output, settings ) )
      {
         // x:xmpmeta > rdf:RDF > rdf:Description(shared for every declared vocabulary).

         writer.WriteStartElement( "x", "xmpmeta", "adobe:ns:meta/" );
         writer.WriteStartElement( "rdf", "RDF", "http://www.w3.org/1999/02/22-rdf-syntax-ns#" );

         writer.WriteStartElement( "rdf", "Description", "http://www.w3.org/1999/02/22-rdf-syntax-ns#" );
         writer.WriteAttributeString( "rdf", "about", "http://www.w3.org/1999/02/22-rdf-syntax-ns#", "" );
         // Declaring the prefixes as xmlns attributes on rdf:Description lets the child elements
         // reuse them instead of each carrying its own declaration.
         writer.WriteAttributeString( "xmlns", "dc", null, "http://purl.org/dc/elements/1.1/" );
         writer.WriteAttributeString( "xmlns", "xmp", null, "http://ns.adobe.com/xap/1.0/" );
         writer.WriteAttributeString( "xmlns", "pdf", null, "http://ns.adobe.com/pdf/1.3/" );

         // Each identification prefix is declared under the same condition that later writes its
         // element, so no declaration goes unused.
         if ( pdfXVersion != null )
            writer.WriteAttributeString( "xmlns", "pdfx", null, PdfXIdNamespace );

         if ( pdfAPart != null )
            writer.WriteAttributeString( "xmlns", "pdfaid", null, PdfAIdNamespace );

         if ( pdfUaPart != null )
            writer.WriteAttributeString( "xmlns", "pdfuaid", null, PdfUaIdNamespace );

         if ( pdfVtVersion != null )
            writer.WriteAttributeString( "xmlns", "pdfvtid", null, PdfVtIdNamespace );

         if ( title != null )
            WriteAltElement( writer, "dc", "http://purl.org/dc/elements/1.1/", "title", title ); // rdf: Alt

         if ( author != null )
            WriteBagElement( writer, "dc", "http://purl.org/dc/elements/1.1/", "creator", author ); // rdf: Seq

         if ( subject != null )
            WriteAltElement( writer, "dc", "http://purl.org/dc/elements/1.1/", "description", subject ); // rdf: Alt

         if ( creator != null )
            writer.WriteElementString( "xmp", "CreatorTool", "http://ns.adobe.com/xap/1.0/", creator ); // Normal

         if ( keywords != null )
            writer.WriteElementString( "pdf", "Keywords", "http://ns.adobe.com/pdf/1.3/", keywords ); // Normal

         writer.WriteElementString( "pdf", "Producer", "http://ns.adobe.com/pdf/1.3/", producer ); // Normal

         writer.WriteElementString( "xmp", "CreateDate", "http://ns.adobe.com/xap/1.0/", FormatXmpDate( created ) ); // Normal

         writer.WriteElementString( "xmp", "ModifyDate", "http://ns.adobe.com/xap/1.0/", FormatXmpDate( modified ) ); // Normal

         if ( pdfXVersion != null )
         {
            writer.WriteElementString( "pdfx", "GTS_PDFXVersion", PdfXIdNamespace, pdfXVersion );
         }

         if ( pdfAPart != null )
         {
            // pdfaid part is Integer and conformance Text as required by the
            // PDF/A identification schema.
            writer.WriteElementString( "pdfaid", "part", PdfAIdNamespace, pdfAPart );
            // Conformance is written only inside this branch, so a conformance value given without
            // pdfAPart is dropped.
            if ( pdfAConformance != null )
               writer.WriteElementString( "pdfaid", "conformance", PdfAIdNamespace, pdfAConformance );
         }

         if ( pdfUaPart != null )
         {
            writer.WriteElementString( "pdfuaid", "part", PdfUaIdNamespace, pdfUaPart );
         }

         if ( pdfVtVersion != null )
         {
            writer.WriteElementString( "pdfvtid", "PDFVTVersion", PdfVtIdNamespace, pdfVtVersion );
         }

         // Closes rdf:Description, rdf:RDF and x:xmpmeta, innermost first.
         writer.WriteEndElement();
         writer.WriteEndElement();
         writer.WriteEndElement();
      }

      return output.ToString();
   }


   /// <summary>
   /// Prefix p, local name n, namespace ns and value v produce p:n &gt; rdf:Alt &gt; a single
   /// rdf:li with xml:lang "x-default" that contains v. WriteString escapes characters such as &lt;
   /// and &amp;.
   /// </summary>
   static void WriteAltElement( XmlWriter w, string p, string ns, string n, string v )
   {
      w.WriteStartElement( p, n, ns );
      w.WriteStartElement( "rdf", "Alt", "http://www.w3.org/1999/02/22-rdf-syntax-ns#" );
      w.WriteStartElement( "rdf", "li", "http://www.w3.org/1999/02/22-rdf-syntax-ns#" );
      w.WriteAttributeString( "xml", "lang", "http://www.w3.org/XML/1998/namespace", "x-default" );
      w.WriteString( v );
      w.WriteEndElement();
      w.WriteEndElement();
      w.WriteEndElement();
   }


   /// <summary>
   /// Wraps v as the only rdf:li of an rdf:Seq inside p:n, so an author string becomes a one-item
   /// ordered list and is not split on any separator.
   /// </summary>
   static void WriteBagElement( XmlWriter w, string p, string ns, string n, string v )
   {
      w.WriteStartElement( p, n, ns );
      w.WriteStartElement( "rdf", "Seq", "http://www.w3.org/1999/02/22-rdf-syntax-ns#" );
      w.WriteElementString( "rdf", "li", "http://www.w3.org/1999/02/22-rdf-syntax-ns#", v );
      w.WriteEndElement();
      w.WriteEndElement();
   }


   /// <summary>
   /// Keeps the value's own offset with a colon, 24-hour hours and whole seconds. An offset of +2
   /// hours ends in "+02:00", and UTC ends in "+00:00" rather than "Z"; T is not a format specifier
   /// and is copied as is.
   /// </summary>
   static string FormatXmpDate( DateTimeOffset value ) => value.ToString( "yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture );
}
