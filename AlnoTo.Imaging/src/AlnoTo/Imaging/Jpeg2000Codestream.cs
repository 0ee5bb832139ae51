/*
 * Lists five progression orders and four subbands, numbered from 0 in declaration order.
 */
namespace AlnoTo.Imaging;

public enum Jpeg2000ProgressionOrder
{
    Lrcp,
    Rlcp,
    Rpcl,
    Pcrl,
    Cprl,
}

public enum Jpeg2000Subband
{
    LL,
    HL,
    LH,
    HH,
}
