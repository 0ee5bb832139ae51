using AlnoTo.Layout;

namespace AlnoTo.Layout.Pdf;

/// <summary>Die Gruppen-Eigenschaft einer Ebene, die die Ebenenordnung des Builders liest.</summary>
internal static class PdfLayerGruppen
{
    extension(PdfLayer layer)
    {
        /// <summary>
        /// <see cref="PdfLayer"/> traegt keine Gruppen-Kennung, daher ist keine Ebene eine Gruppe:
        /// jede bekommt ihre eigene OCG.
        /// </summary>
        public bool IsGroup => false;
    }
}
