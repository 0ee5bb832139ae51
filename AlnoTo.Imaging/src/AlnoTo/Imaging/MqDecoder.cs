using App.Vp8Codec;

namespace AlnoTo.Imaging;

/// <summary>
/// Implementiert den binären MQ-Decoder zur Entropiedecodierung. Der Decoder nutzt dieselbe
/// Zustandstabelle mit Qe-Werten und NMPS/NLPS-Übergängen wie der Encoder.
/// </summary>
public sealed class MqDecoder
{
    /// <summary>
    /// LiestNurNochErfundeneDaten becomes true after nine consecutive ByteIn calls that supplied
    /// fill instead of stream bytes.
    /// </summary>
    private const int byte_in_count_threshold = 8;

    private readonly ReadOnlyMemory<byte> data;
    private int bp;
    private uint aRegister;
    private uint cRegister;
    private int ct;
    private int byteInCount;

    /// <summary>
    /// Zeigt an, ob der Decoder mehr als acht Mal hintereinander Füllbits statt Nutzdaten gelesen
    /// hat, was auf das Ende des Datenstroms hindeutet.
    /// </summary>
    public bool LiestNurNochErfundeneDaten => byteInCount > byte_in_count_threshold;

    /// <summary>
    /// Erstellt einen neuen MQ-Decoder über den gegebenen Bytes und führt die Initialisierung
    /// (INITDEC) aus. Bytes außerhalb der Daten werden als 0xFF gelesen.
    /// </summary>
    /// <param name="data">Der nur lesende Speicherbereich mit MQ-codierten Nutzdaten.</param>
    public MqDecoder(ReadOnlyMemory<byte> data)
    {
        this.data = data;
        // The first byte goes into bits 16 to 23, then the next byte follows, then seven more
        // shifts. An empty buffer reads as all 0xFF.
        cRegister = GetByte(0) << 16;
        ByteIn();
        cRegister <<= 7;
        ct -= 7;
        aRegister = 0x8000;
    }

    /// <summary>
    /// Decodiert ein binäres Entscheidungsbit anhand eines Kontextes aus <paramref name="contexts"/>
    /// und aktualisiert den Zustand des Kontextes.
    /// </summary>
    /// <param name="contexts">Das int-Array mit den Zustandsindizes der Kontexte.</param>
    /// <param name="context">Der Index des Kontextes in <paramref name="contexts"/>.</param>
    /// <returns>Das decodierte Entscheidungsbit (0 oder 1).</returns>
    public int Decode(int[] contexts, int context)
    {
        int state = contexts[context];
        int mps = state & 1;
        uint qe = StateTable.Qe[state];

        aRegister -= qe;

        int d;
        // Only the upper 16 bits of C are compared with Qe.
        if ((cRegister >> 16) < qe)
        {
            // LPS_EXCHANGE
            if (aRegister < qe)
            {
                aRegister = qe;
                d = mps;
                contexts[context] = StateTable.NextIndexMps[state];
            }
            else
            {
                aRegister = qe;
                d = 1 - mps;
                contexts[context] = StateTable.NextIndexLps[state];
            }
            Renormalize();
        }
        else
        {
            cRegister -= qe << 16;
            // Without renormalisation the MPS is returned and the context stays unchanged.
            if ((aRegister & 0x8000) == 0)
            {
                // MPS_EXCHANGE
                if (aRegister < qe)
                {
                    d = 1 - mps;
                    contexts[context] = StateTable.NextIndexLps[state];
                }
                else
                {
                    d = mps;
                    contexts[context] = StateTable.NextIndexMps[state];
                }
                Renormalize();
            }
            else
            {
                d = mps;
            }
        }

        return d;
    }

    private void Renormalize()
    {
        // RENORMD: A und C verdoppeln, bis das MSB von A gesetzt ist.
        do
        {
            // A byte is fetched before the shift that would run out of bits.
            if (ct == 0)
            {
                ByteIn();
            }
            aRegister <<= 1;
            cRegister <<= 1;
            ct--;
        } while ((aRegister & 0x8000) == 0);
    }

    private void ByteIn()
    {
        uint next = GetByte(bp + 1);
        if (GetByte(bp) == 0xFF)
        {
            // A byte above 0x8F after 0xFF is a marker or the end of data. bp stays put and 1-bits
            // are fed in instead.
            if (next > 0x8F)
            {
                cRegister += 0xFF00;
                ct = 8;
                byteInCount++;
            }
            else
            {
                bp++;
                // The byte after a 0xFF carries only seven bits, hence a shift of 9 instead of 8.
                cRegister += next << 9;
                ct = 7;
                byteInCount = 0;
            }
        }
        else
        {
            bp++;
            cRegister += next << 8;
            ct = 8;
            byteInCount = 0;
        }
    }

    private uint GetByte(int index)
    {
        ReadOnlySpan<byte> bytes = data.Span;
        if (index < 0 || index >= bytes.Length)
        {
            // Reads before the start or past the end return 0xFF.
            return 0xFF;
        }

        return bytes[index];
    }
}
