/*
 * Names three list kinds, Feld, Menge and Push, with the implicit values 0, 1 and 2.
 */
namespace Wellavik.Data.Zugaenge.Resp;

public enum RespListenart
{
    Feld,

    Menge,

    Push,
}
