/*
 * Records one transform read from a group header: its kind plus the fields that kind reads from
 * the stream. ReadTransform fills FirstChannel for Rct and Palette, ShiftCount for Rct, and
 * ResidualMode, PaletteColors, RctType and PredictorKind for Palette. It fills Rules for Squeeze.
 * Any field that a kind does not read keeps its default from the fields below, such as 6, 3 or
 * 256.
 */
using System.Collections.Generic;
using Transforms;

namespace App.Vp8Codec;

internal sealed class ModularTransform
{
    public TransformKind Kind
    {
        get
        {
            return kind;
        }
        set
        {
            kind = value;
        }
    }

    public int FirstChannel
    {
        get
        {
            return firstChannel;
        }
        set
        {
            firstChannel = value;
        }
    }

    public int ShiftCount
    {
        get
        {
            return shiftCount;
        }
        set
        {
            shiftCount = value;
        }
    }

    public int ResidualMode
    {
        get
        {
            return residualMode;
        }
        set
        {
            residualMode = value;
        }
    }

    public int PaletteColors
    {
        get
        {
            return paletteColors;
        }
        set
        {
            paletteColors = value;
        }
    }

    public int RctType
    {
        get
        {
            return rctType;
        }
        set
        {
            rctType = value;
        }
    }

    public PredictorId PredictorKind
    {
        get
        {
            return predictorKind;
        }
        set
        {
            predictorKind = value;
        }
    }

    /// <summary>
    /// Holds one entry per squeeze step, in stream order; the list is created with the object and
    /// only its contents change.
    /// </summary>
    public List<TreeRule> Rules
    {
        get
        {
            return rules;
        }
    }

    private TransformKind kind;

    private int firstChannel;

    private int shiftCount = 6;

    private int residualMode = 3;

    private int paletteColors = 256;

    private int rctType;

    private PredictorId predictorKind;

    private readonly List<TreeRule> rules = new List<TreeRule>();
}
