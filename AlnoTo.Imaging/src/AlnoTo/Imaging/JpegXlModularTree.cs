/*
 * Reads the decision tree of the modular stream and checks it before use. Decode reads entropy
 * histograms for six contexts and decodes the nodes with an ANS reader in queue order, so each
 * branch's children come after every node already pending. It then checks the ANS end state and
 * runs Validate. Leaves keep their leaf number in LChild, and branches store the list indices of
 * their two children. Validate walks the tree depth first with an explicit stack, tracking for
 * each property the range still open on the current path.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Der Entscheidungsbaum zur Vorhersage-Auswahl beim modularen Datenstrom — aus dem Strom
/// gelesen und auf unmögliche Schwellwerte und zu große Tiefe geprüft.
/// </summary>
internal static class JpegXlModularTree
{
    /// <summary>Die Zahl der Entropie-Kontexte des Baum-Stroms.</summary>
    public const int NumTreeContexts = 6;

    // ----- ANS-Verläufe innerhalb des Baumes -----

    /// <summary>Der Schwellwert eines Asts.</summary>
    private const int SplitValContext = 0;

    /// <summary>Die geprüfte Eigenschaft eines Asts.</summary>
    private const int PropertyContext = 1;

    /// <summary>Der Vorhersager des Blatts.</summary>
    private const int PredictorContext = 2;

    /// <summary>Der Feinabzug des Blatts.</summary>
    private const int OffsetContext = 3;

    /// <summary>Der Faktor des Blatts (Stellenzahl).</summary>
    private const int MultiplierLogContext = 4;

    /// <summary>Der Faktor des Blatts (Binärstellen).</summary>
    private const int MultiplierBitsContext = 5;

    /// <summary>Die größte erlaubte Knotenzahl.</summary>
    private const int MaxTreeSize = 1 << 22;

    /// <summary>Die größte erlaubte Baumtiefe.</summary>
    private const int HeightLimit = 2048;

    /// <summary>
    /// Liest einen Entscheidungsbaum samt seiner Entropie-Kodierung und prüft ihn.
    /// </summary>
    public static System.Collections.Generic.List<JpegXlTreeNode> Decode(JpegXlBitReader leser, long groessenGrenze)
    {
        JpegXlAnsCode anstriche = JpegXlEntropy.ReadHistograms(leser, NumTreeContexts, false);
        // If the property context has a degenerate symbol above zero, every node read would be a
        // branch, so the tree could never end.
        if (anstriche.DegenerateSymbols.Length != 0
            && anstriche.DegenerateSymbols[anstriche.ContextMap[PropertyContext]] > 0)
        {
            throw new System.IO.InvalidDataException("JPEG XL: der Entscheidungsbaum waere unendlich.");
        }

        var ans = new JpegXlAnsReader(anstriche, leser, 0);
        System.Collections.Generic.List<JpegXlTreeNode> baum =
            DecodeNodes(leser, ans, System.Math.Min(groessenGrenze, MaxTreeSize));
        // The ANS end state is checked only after all nodes are read.
        if (!ans.CheckFinalState())
        {
            throw new System.IO.InvalidDataException("JPEG XL: der Endzustand des Baum-Stroms stimmt nicht.");
        }

        Validate(baum);
        return baum;
    }

    /// <summary>Die Knoten einzeln — der erste ist der Stamm, die Kinder folgen in Lesereihenfolge.</summary>
    private static System.Collections.Generic.List<JpegXlTreeNode> DecodeNodes(
        JpegXlBitReader leser, JpegXlAnsReader ans, long grenze)
    {
        var baum = new System.Collections.Generic.List<JpegXlTreeNode>();
        int blattZahl = 0;
        // bleibt counts the nodes still to read, starting with the root; each node removes one and
        // each branch adds two, so reading ends once every child has been read.
        int bleibt = 1;
        while (bleibt > 0)
        {
            // abgeschnittene Baumdaten: ein gefälschter Riesenbaum füllt sonst den Speicher mit Knoten
            if (!leser.AllReadsWithinBounds)
            {
                throw new System.IO.InvalidDataException("JPEG XL: der Baum-Strom ist zu kurz.");
            }

            // Checked before each node, so a stream claiming a huge tree stops early.
            if (baum.Count > grenze)
            {
                throw new System.IO.InvalidDataException(
                    $"JPEG XL: der Entscheidungsbaum hat mehr als {grenze} Knoten.");
            }

            bleibt--;
            // Raw property 0 marks a leaf; any other value v means property v - 1, so the largest
            // allowed property is 255.
            uint eigenschaftRoh = ans.ReadHybridUint(PropertyContext, leser);
            if (eigenschaftRoh > 256)
            {
                throw new System.IO.InvalidDataException("JPEG XL: unbrauchbare Eigenschaftsnummer im Baum.");
            }

            int eigenschaft = (int)eigenschaftRoh - 1;
            if (eigenschaft == -1)
            {
                // ein Blatt mit dem Vorhersager, dem Feinabzug und dem Faktor
                uint vorher = ans.ReadHybridUint(PredictorContext, leser);
                // Predictor numbers 0 to 13 are accepted.
                if (vorher > 13)
                {
                    throw new System.IO.InvalidDataException("JPEG XL: unbrauchbare Vorhersage im Baum.");
                }

                int abzug = JpegXlModularTree.UnpackSigned(ans.ReadHybridUint(OffsetContext, leser));
                uint stellen1 = ans.ReadHybridUint(MultiplierLogContext, leser);
                // The two checks keep Multiplier = (stellen2 + 1) << stellen1 below 2^31: stellen1
                // = 30 allows only stellen2 = 0, giving 2^30.
                if (stellen1 >= 31)
                {
                    throw new System.IO.InvalidDataException("JPEG XL: unbrauchbarer Faktor-Logarithmus im Baum.");
                }

                uint stellen2 = ans.ReadHybridUint(MultiplierBitsContext, leser);
                if (stellen2 >= (1u << (31 - (int)stellen1)) - 1)
                {
                    throw new System.IO.InvalidDataException("JPEG XL: unbrauchbarer Faktor im Baum.");
                }

                // A leaf stores its running leaf number in LChild.
                baum.Add(new JpegXlTreeNode
                {
                    Property = -1,
                    SplitVal = 0,
                    LChild = blattZahl,
                    RChild = 0,
                    Predictor = (JpegXlPredictor)vorher,
                    Offset = abzug,
                    Multiplier = (int)((stellen2 + 1) << (int)stellen1)
                });
                blattZahl++;
            }
            else
            {
                // eine Gabelung mit ihrem Schwellwert
                int schwelle = JpegXlModularTree.UnpackSigned(ans.ReadHybridUint(SplitValContext, leser));
                // The node's own index is baum.Count, and bleibt nodes are still pending ahead of
                // its children, so the children get the next two indices after those. The root
                // gets 1 and 2; a branch at index 1, with node 2 pending, gets 3 and 4.
                baum.Add(new JpegXlTreeNode
                {
                    Property = eigenschaft,
                    SplitVal = schwelle,
                    LChild = baum.Count + bleibt + 1,
                    RChild = baum.Count + bleibt + 2,
                    Predictor = JpegXlPredictor.Zero,
                    Offset = 0,
                    Multiplier = 1
                });
                bleibt += 2;
            }
        }

        return baum;
    }

    /// <summary>
    /// Prüft, dass jeder Schwellwert in dem Bereich liegt, den die Äste darüber offenlassen,
    /// und dass der Baum nicht zu tief ist.
    /// </summary>
    private static void Validate(System.Collections.Generic.List<JpegXlTreeNode> baum)
    {
        if (baum.Count == 0)
        {
            return;
        }

        // One bound pair per property, up to the largest property used; leaves add nothing.
        int eigenschaftszahl = 0;
        foreach (JpegXlTreeNode kn in baum)
        {
            eigenschaftszahl = System.Math.Max(eigenschaftszahl, kn.Property + 1);
        }

        // ber and obe hold the open range of each property on the current path, starting
        // unbounded.
        var ber = new int[eigenschaftszahl];
        var obe = new int[eigenschaftszahl];
        for (int e = 0; e < eigenschaftszahl; e++)
        {
            ber[e] = int.MinValue;
            obe[e] = int.MaxValue;
        }

        // A stack entry holds a node, the bounds to restore and a state: 0 on arrival, 1 after the
        // left subtree, 2 after the right.
        var stapel = new System.Collections.Generic.List<(int Knoten, int Berg, int Oben, int Zustand)>
        {
            (0, 0, 0, 0)
        };
        while (stapel.Count > 0)
        {
            // The stack grows by one per level, so its size limits the depth.
            if (stapel.Count >= HeightLimit)
            {
                throw new System.IO.InvalidDataException("JPEG XL: der Entscheidungsbaum ist zu tief.");
            }

            int geholt = stapel.Count - 1;
            (int knoten, int berg, int oben, int zustand) = stapel[geholt];
            if (knoten < 0 || knoten >= baum.Count)
            {
                throw new System.IO.InvalidDataException("JPEG XL: der Entscheidungsbaum verweist ins Leere.");
            }

            JpegXlTreeNode kn = baum[knoten];
            switch (zustand)
            {
                case 0:
                    if (kn.Property == -1)
                    {
                        // ein Blatt
                        stapel.RemoveAt(geholt);
                    }
                    else
                    {
                        int unten = ber[kn.Property];
                        int aktuell = obe[kn.Property];
                        // A split must satisfy ber <= SplitVal < obe. With a root split of 5 on
                        // property 0, the left subtree allows only 6 and above, so a split of 3
                        // there is rejected. Rejecting SplitVal equal to int.MaxValue also keeps
                        // SplitVal + 1 from overflowing.
                        if (unten > kn.SplitVal || aktuell <= kn.SplitVal)
                        {
                            throw new System.IO.InvalidDataException(
                                "JPEG XL: ein Baum-Schwellwert liegt ausserhalb des Bereichs.");
                        }

                        // Saves the old bounds and goes left, where property values lie above
                        // SplitVal.
                        stapel[geholt] = (knoten, unten, aktuell, 1);
                        ber[kn.Property] = kn.SplitVal + 1;
                        stapel.Add((kn.LChild, 0, 0, 0));
                    }

                    break;
                case 1:
                    // Restores the lower bound and goes right, where values are at most SplitVal.
                    stapel[geholt] = (knoten, berg, oben, 2);
                    ber[kn.Property] = berg;
                    obe[kn.Property] = kn.SplitVal;
                    stapel.Add((kn.RChild, 0, 0, 0));
                    break;
                default:
                    // Both subtrees are done, so the saved upper bound is restored.
                    obe[kn.Property] = oben;
                    stapel.RemoveAt(geholt);
                    break;
            }
        }
    }

    /// <summary>Macht aus der vorzeichenlosen Kodierung wieder eine Zahl mit Vorzeichen.</summary>
    public static int UnpackSigned(uint wert) => (int)(wert >> 1) ^ -(int)(wert & 1);
}
