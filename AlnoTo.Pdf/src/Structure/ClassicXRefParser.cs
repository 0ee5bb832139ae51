/*
 * Parses one classic cross-reference section that starts at a given byte offset and fills the
 * supplied XRefTable in place. After checking for the xref keyword, it loops over subsections,
 * each headed by a start number and a count, and reads count entries of three tokens each,
 * assigning consecutive object numbers from start. The loop ends only when it sees the trailer
 * keyword, at which point it parses the following dictionary and returns it, or when malformed
 * input throws PdfSyntaxException, which leaves any entries already added in the table.
 */
using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Syntax;
using Resources;

namespace AlnoTo.Pdf.Structure;

/// <summary>Parser für klassische XRef-Tabellen (PDF-Abschnitt 7.5.4).</summary>
public static class ClassicXRefParser
    {
/// <summary>Parst einen <c>xref</c>-Abschnitt ab dem Offset und übernimmt die Einträge in die <see cref="XRefTable"/>.</summary>
/// <returns>Der Trailer-Dictionary des Abschnitts.</returns>
public static PdfDictionary Parse( ReadOnlyMemory<byte> data, int offset, XRefTable table )
    {
    ArgumentNullException.ThrowIfNull( table );

    // The Position setter throws ArgumentOutOfRangeException for an offset outside 0..data length.
    var tokenizer = new PdfTokenizer( data ) { Position = offset };
    PdfToken first = tokenizer.ReadToken();
    if ( first.Type != PdfTokenType.Keyword || first.Text != StringTable.KwXref() )
        {
        throw new PdfSyntaxException( StringTable.PdfXref_ExpectedXrefKeywordAt(), first.Position );
        }

    // Subsections: [start count] ... bis "trailer".
    while ( true )
        {
        // Peeking lets the loop decide between trailer and a new subsection without consuming the
        // token; anything else, including EndOfInput, throws below.
        PdfToken token = tokenizer.PeekToken();
        if ( token.Type == PdfTokenType.Keyword && token.Text == StringTable.KwTrailer() )
            {
            tokenizer.ReadToken();
            // The trailer parser starts right after the trailer keyword and uses a fixed nesting
            // depth of 64, not the load options.
            var trailerParser = new PdfParser( data, 64 ) { Position = tokenizer.Position };
            if ( trailerParser.ParseObject() is not PdfDictionary trailer )
                {
                throw new PdfSyntaxException( StringTable.PdfXref_TrailerNotDictionary(), token.Position );
                }
            return trailer;
            }

        if ( token.Type != PdfTokenType.Integer )
            {
            throw new PdfSyntaxException( StringTable.PdfXref_UnexpectedInXref(), token.Position );
            }
        // The peek has already shown this token is an integer, since PeekToken restores the
        // position and the same token is read again.
        PdfToken startToken = tokenizer.ReadToken();
        PdfToken countToken = tokenizer.ReadToken();
        if ( countToken.Type != PdfTokenType.Integer )
            {
            throw new PdfSyntaxException( StringTable.PdfXref_MissingXrefCount(), countToken.Position );
            }
        long start = startToken.Integer;
        long count = countToken.Integer;
        // Using long avoids overflow: start 2147483600 with count 100 exceeds int.MaxValue and is
        // rejected, which keeps the (int) cast of start + i below in range.
        if ( start < 0 || count < 0 || start + count > int.MaxValue )
            {
            throw new PdfSyntaxException( StringTable.PdfXref_InvalidXrefSubsectionRange(), startToken.Position );
            }

        // Entries are read as tokens rather than fixed 20-byte slices, so any whitespace layout
        // between fields is accepted.
        for ( long i = 0; i < count; i++ )
            {
            // Einträge: "nnnnnnnnnn ggggg n|f" (20 Bytes), mit Whitespace getrennt.
            PdfToken entryOffset = tokenizer.ReadToken();
            PdfToken entryGen = tokenizer.ReadToken();
            PdfToken entryType = tokenizer.ReadToken();
            if ( entryOffset.Type != PdfTokenType.Integer || entryGen.Type != PdfTokenType.Integer || entryType.Type != PdfTokenType.Keyword )
                {
                throw new PdfSyntaxException( StringTable.PdfXref_InvalidEntry(), entryOffset.Position );
                }
            long generation = entryGen.Integer;
            // Generations must fit 0..65535.
            if ( generation < 0 || generation > ushort.MaxValue )
                {
                throw new PdfSyntaxException( StringTable.PdfXref_InvalidGeneration(), entryGen.Position );
                }
            // For a subsection "10 3", the entries become objects 10, 11 and 12.
            var number = (int)( start + i );
            // Only the two StringTable markers are accepted: an in-use entry keeps its offset
            // unchecked (ObjectResolver.LoadObject rejects out-of-range offsets later), a free
            // entry drops offset and generation, and any other keyword throws with its text in the
            // message.
            XRefEntry entry = entryType.Text switch
                {
                    var kind when kind == StringTable.XrefIn() => XRefEntry.Normal( entryOffset.Integer, (int)entryGen.Integer ),
                    var kind when kind == StringTable.XrefFr() => XRefEntry.Free,
                    _ => throw new PdfSyntaxException( StringTable.PdfXref_InvalidEntryTypePrefix() + entryType.Text + StringTable.PdfXref_InvalidEntryTypeSuffix(), entryType.Position )
                    };
            table.Add( number, entry );
            }
        }
    }
}
