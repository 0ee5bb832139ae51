/*
 * Maps editable PDF form fields between FormFieldFrame and the dto's Field entry. Conversion in
 * both directions and the check are done by shared helpers, which get the report together with the
 * part and path or item name so they can record problems themselves.
 */
using System.Text.Json;

using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;
using Wellavik.PDFTools.Layout;

namespace Wellavik.PDFTools.DocumentFormat;

internal static partial class KdocFachrahmenarten
{
    /// <summary>Das editierbare PDF-Formularfeld (<see cref="FormFieldFrame"/>).</summary>
    private sealed class FormularfeldArt : KdocObjektart
    {
        public override string Name => "formField";
        public override bool Erkennt(LayoutObject quelle)
            => quelle is FormFieldFrame;
        public override bool AusLayout(LayoutObject quelle, KdocObject dto, KdocAusLayout kontext)
        {
            // AusLayout returns true in every case; anything ToField finds wrong is only written
            // to the report.
            dto.Field = KdocFachrahmenUmwandlung.ToField((FormFieldFrame)quelle, kontext.Report, kontext.Part, kontext.Path);
            return true;
        }
        public override void Schreibe(Utf8JsonWriter writer, KdocObject obj)
            => KdocFachrahmenJson.WriteField(writer, obj.Field ?? new());
        public override void Lies(KdocJson node, KdocObject obj, int tiefe)
            => obj.Field = KdocFachrahmenJson.ReadField(node);
        public override LayoutObject? ZuLayout(KdocObject dto, KdocZuLayout kontext)
            => KdocFachrahmenUmwandlung.FromField(dto.Field ?? new(), kontext.Report, kontext.Part, kontext.ItemName);
        /// <summary>
        /// Only a radio group sizes itself, and a missing Field counts as not sizing itself.
        /// </summary>
        public override bool BestimmtGroesseSelbst(KdocObject dto)
            => dto.Field?.Kind == FormFieldKind.RadioGroup;
        public override void Pruefe(KdocObject obj, KdocPruefKontext kontext)
            => KdocFachrahmenPruefung.ValidateField(kontext.Report, kontext.Part, kontext.Path, obj.Field, kontext.Context);
    }
}
