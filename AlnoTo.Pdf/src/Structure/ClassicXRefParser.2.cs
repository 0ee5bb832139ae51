/*
 * Reads a classic cross-reference section that starts at a given byte offset and adds its entries
 * to the supplied table. After the 'xref' keyword it reads subsections, each a start object number
 * and an entry count followed by that many offset, generation and flag triples. The loop ends only
 * when a 'trailer' keyword is peeked, and the dictionary after it is parsed and returned. Any
 * other token where a subsection header is expected, end of input included, throws.
 */
using System;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Syntax;

namespace AlnoTo.Pdf.Structure;

public static class ClassicXRefParser
{
    public static PdfDictionary Parse(ReadOnlyMemory<byte> data, int offset, XRefTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // The Position setter rejects an offset outside the data with ArgumentOutOfRangeException
        // before any token is read.
        PdfTokenizer tokenizer = new PdfTokenizer(data) { Position = offset };
        PdfToken head = tokenizer.ReadToken();
        if (head.Type != PdfTokenType.Keyword || head.Text != "xref")
        {
            throw new PdfSyntaxException("Erwartet wurde das Schluesselwort 'xref'.", head.Position);
        }

        while (true)
        {
            // Peeking leaves the tokenizer on the subsection header, so the start number is read
            // again by the ReadToken below.
            PdfToken next = tokenizer.PeekToken();
            if (next.Type == PdfTokenType.Keyword && next.Text == "trailer")
            {
                tokenizer.ReadToken();
                // The parser starts just past 'trailer' with a fixed nesting limit of 64, whatever
                // the load options say.
                PdfParser parser = new PdfParser(data, 64) { Position = tokenizer.Position };
                if (parser.ParseObject() is not PdfDictionary trailer)
                {
                    throw new PdfSyntaxException("Hinter 'trailer' steht kein Dictionary.", next.Position);
                }

                return trailer;
            }

            if (next.Type != PdfTokenType.Integer)
            {
                throw new PdfSyntaxException("Erwartet wurde eine Unterabschnitts-Startnummer.", next.Position);
            }

            PdfToken startToken = tokenizer.ReadToken();
            PdfToken countToken = tokenizer.ReadToken();
            if (countToken.Type != PdfTokenType.Integer)
            {
                throw new PdfSyntaxException("Erwartet wurde die Anzahl der Eintraege des Unterabschnitts.", countToken.Position);
            }

            long start = startToken.Integer;
            long count = countToken.Integer;
            // Capping start + count at int.MaxValue keeps the (int) cast of start + i in range;
            // for example, a header of '0 3' gives objects 0, 1 and 2.
            if (start < 0 || count < 0 || start + count > int.MaxValue)
            {
                throw new PdfSyntaxException("Unterabschnitt mit unzulaessigem Bereich.", startToken.Position);
            }

            for (long i = 0; i < count; i++)
            {
                PdfToken offsetToken = tokenizer.ReadToken();
                PdfToken genToken = tokenizer.ReadToken();
                PdfToken flagToken = tokenizer.ReadToken();

                if (offsetToken.Type != PdfTokenType.Integer || genToken.Type != PdfTokenType.Integer || flagToken.Type != PdfTokenType.Keyword)
                {
                    throw new PdfSyntaxException("Fehlerhafter xref-Eintrag.", offsetToken.Position);
                }

                if (genToken.Integer < 0 || genToken.Integer > ushort.MaxValue)
                {
                    throw new PdfSyntaxException("Generation ausserhalb des zulaessigen Bereichs.", genToken.Position);
                }

                int number = (int)(start + i);
                // For 'f' the offset and generation are read and the generation is range-checked,
                // but neither is stored; a number that repeats is handled by XRefTable.Add.
                XRefEntry entry = flagToken.Text switch
                {
                    "n" => XRefEntry.Normal(offsetToken.Integer, (int)genToken.Integer),
                    "f" => XRefEntry.Free,
                    _ => throw new PdfSyntaxException("Unbekannter xref-Eintragstyp '" + flagToken.Text + "'.", flagToken.Position),
                };
                table.Add(number, entry);
            }
        }
    }
}
