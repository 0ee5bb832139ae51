using App.Vp8Codec;

namespace AlnoTo.Imaging;

/// <summary>
/// Implementiert den binären MQ-Arithmetikcodierer für binäre Entscheidungsbits. Die
/// Wahrscheinlichkeitsschätzung folgt der Zustandstabelle mit 47 Zuständen. Nach einem 0xFF-Byte
/// werden nur sieben Bits ausgegeben, und der Stream wird mit dem SETBITS-Verfahren abgeschlossen.
/// </summary>
public sealed class MqEncoder
{
    /// <summary>
    /// Byte 0 is a placeholder that ByteOut may inspect or carry into before any real byte exists.
    /// Finish never returns it.
    /// </summary>
    private readonly List<byte> data = [0];
    private int bp = 0;
    private uint cRegister = 0;
    private bool flushed = false;
    private uint aRegister = 0x8000;
    /// <summary>
    /// The first byte leaves C after 12 shifts rather than 8.
    /// </summary>
    private int ct = 12;

    /// <summary>
    /// Erstellt einen neuen MQ-Encoder mit einem Anfangsstatus von (A=0x8000, C=0, ct=12). Das erste
    /// Byte im internen Puffer ist 0 und wird von <see cref="Finish"/> nicht ausgegeben.
    /// </summary>
    public MqEncoder()
    {
    }

    /// <summary>
    /// Gibt eine exakte Kopie des inneren Zustands zurück, mit der das Codieren unabhängig
    /// fortgesetzt werden kann.
    /// </summary>
    /// <returns>Einen neuen MQ-Encoder mit demselben Zustand.</returns>
    /// <exception cref="InvalidOperationException">
    /// Wirft eine <see cref="InvalidOperationException"/>, wenn der Encoder bereits finalisiert wurde.
    /// </exception>
    public MqEncoder Snapshot()
    {
        if (flushed)
        {
            throw new InvalidOperationException("Der MQ-Encoder wurde bereits finalisiert.");
        }

        MqEncoder snapshot = new();
        snapshot.data.Clear();
        snapshot.data.AddRange(data);
        snapshot.bp = bp;
        snapshot.aRegister = aRegister;
        snapshot.cRegister = cRegister;
        snapshot.ct = ct;
        return snapshot;
    }

    /// <summary>
    /// Codiert ein binäres Entscheidungsbit <paramref name="decision"/> anhand des Kontextes
    /// <paramref name="context"/> in <paramref name="contexts"/>. Jeder Kontext speichert den Index
    /// in der Zustandstabelle; das niederwertigste Bit ist das MPS.
    /// </summary>
    /// <param name="contexts">Das int-Array mit den Zustandsindizes der Kontexte.</param>
    /// <param name="context">Der Index des Kontextes in <paramref name="contexts"/>.</param>
    /// <param name="decision">Der zu codierende Wert (0 oder 1), der mit dem MPS-Bit des Kontextes
    /// verglichen wird.</param>
    /// <exception cref="InvalidOperationException">
    /// Wirft eine <see cref="InvalidOperationException"/>, wenn der Encoder bereits finalisiert wurde.
    /// </exception>
    public void Encode(int[] contexts, int context, int decision)
    {
        if (flushed)
        {
            throw new InvalidOperationException("Der MQ-Encoder wurde bereits finalisiert.");
        }

        // A context holds a state index: table entry × 2 plus the MPS bit.
        int state = contexts[context];
        int mps = state & 1;
        uint qe = StateTable.Qe[state];

        // MPS-Entscheidung: Die Entscheidung stimmt mit dem erwarteten MPS überein.
        if (decision == mps)
        {
            aRegister -= qe;
            // While A stays at or above 0x8000 there is no renormalisation and no context change.
            if ((aRegister & 0x8000) == 0)
            {
                // Das MSB von A ist 0, daher ist eine Renormierung nötig.
                if (aRegister < qe)
                {
                    aRegister = qe;
                }
                else
                {
                    cRegister += qe;
                }

                // Kontext aktualisieren durch NMPS.
                contexts[context] = StateTable.NextIndexMps[state];
                Renormalize();
            }
            else
            {
                cRegister += qe;
            }
        }
        else
        {
            // LPS-Entscheidung: Die Entscheidung weicht vom erwarteten MPS ab.
            aRegister -= qe;
            // Mirrors the exchange for the LPS. The context always moves via NLPS, and
            // renormalisation always follows.
            if (aRegister < qe)
            {
                cRegister += qe;
            }
            else
            {
                aRegister = qe;
            }

            // Kontext aktualisieren durch NLPS.
            contexts[context] = StateTable.NextIndexLps[state];
            Renormalize();
        }
    }

    /// <summary>
    /// Finalisiert den MQ-Stream mit dem SETBITS-Verfahren und gibt die codierten Bytes zurück.
    /// Nach der Ausführung werden keine weiteren Symbole codiert.
    /// </summary>
    /// <returns>Die finalisierten MQ-codierten Bytes.</returns>
    public byte[] Finish()
    {
        if (!flushed)
        {
            // SETBITS und Ausgabe der verbleibenden Bytes.
            uint temp = cRegister + aRegister;
            // Sets the low 16 bits of C but keeps C below C + A, so the final value stays inside
            // the last interval.
            cRegister |= 0xFFFF;
            if (cRegister >= temp)
            {
                cRegister -= 0x8000;
            }

            cRegister <<= ct;
            ByteOut();
            cRegister <<= ct;
            ByteOut();

            // A trailing 0xFF is not counted and so never appears in the output.
            if (data[bp] != 0xFF)
            {
                bp++;
            }

            flushed = true;
        }

        // Ergebnis ohne das erste Byte des internen Puffers zurückgeben.
        int length = bp - 1;
        if (length <= 0)
        {
            return [];
        }

        byte[] output = new byte[length];
        data.CopyTo(1, output, 0, length);
        return output;
    }

    /// <summary>
    /// Verdoppelt A und C, bis das MSB von A gesetzt ist, und gibt dabei Bytes aus, sobald der
    /// Bitzähler abgelaufen ist.
    /// </summary>
    private void Renormalize()
    {
        do
        {
            aRegister <<= 1;
            cRegister <<= 1;
            ct--;
            if (ct == 0)
            {
                ByteOut();
            }
        } while ((aRegister & 0x8000) == 0);
    }

    /// <summary>
    /// Gibt ein Byte aus C aus. Ein Übertrag wird auf das zuletzt geschriebene Byte addiert; nach
    /// einem 0xFF-Byte werden nur sieben Bits übertragen.
    /// </summary>
    private void ByteOut()
    {
        // Nach 0xFF werden nur sieben Bits geschrieben.
        if (data[bp] == 0xFF)
        {
            AppendByte((byte)(cRegister >> 20));
            cRegister &= 0xFFFFF;
            ct = 7;
        }
        // Übertrag: Bit 27 von C vor der Übertragung prüfen.
        else if ((cRegister & 0x08000000) == 0x08000000)
        {
            data[bp]++;
            if (data[bp] == 0xFF)
            {
                cRegister &= 0x7FFFFFF;
                AppendByte((byte)(cRegister >> 20));
                cRegister &= 0xFFFFF;
                ct = 7;
            }
            else
            {
                AppendByte((byte)(cRegister >> 19));
                cRegister &= 0x7FFFF;
                ct = 8;
            }
        }
        else
        {
            AppendByte((byte)(cRegister >> 19));
            cRegister &= 0x7FFFF;
            ct = 8;
        }
    }

    private void AppendByte(byte value)
    {
        bp++;
        if (data.Count <= bp)
        {
            data.Add(value);
        }
        else
        {
            data[bp] = value;
        }
    }
}
