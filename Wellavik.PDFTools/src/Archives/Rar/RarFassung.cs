/*
 * Names the two RAR format generations, RAR 4 and RAR 5.
 */
namespace Wellavik.PDFTools.Archives.Rar;

/// <summary>RAR-Formatfassungen.</summary>
public enum RarFassung
{
    Rar4,

    Rar5,
}
