/*
 * Holds the values read for one squeeze step: two flags, a channel value read with the same
 * distribution as a transform's first channel, and a multiplier that stays 2 unless a read
 * overwrites it.
 */
namespace App.Vp8Codec;

internal sealed class TreeRule
{
    public bool UsePredictor
    {
        get
        {
            return usePredictor;
        }
        set
        {
            usePredictor = value;
        }
    }

    public bool UseOffset
    {
        get
        {
            return useOffset;
        }
        set
        {
            useOffset = value;
        }
    }

    public int Predictor
    {
        get
        {
            return predictor;
        }
        set
        {
            predictor = value;
        }
    }

    public int Multiplier
    {
        get
        {
            return multiplier;
        }
        set
        {
            multiplier = value;
        }
    }

    private bool usePredictor;

    private bool useOffset;

    private int predictor;

    private int multiplier = 2;
}
