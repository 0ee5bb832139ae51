namespace AlnoTo.Layout;

/// <summary>Querachsenausrichtung in einem Flex-Container.</summary>
public enum FlexAlign
{
    /// <summary>Am Anfang.</summary>
    Start,

    /// <summary>Am Ende.</summary>
    End,

    /// <summary>Mittig.</summary>
    Center,

    /// <summary>Gestreckt.</summary>
    Stretch,
}

/// <summary>Anordnungsrichtung eines Flex-Containers.</summary>
public enum FlexDirection
{
    /// <summary>Waagrecht.</summary>
    Row,

    /// <summary>Senkrecht.</summary>
    Column,
}

/// <summary>Hauptachsenausrichtung in einem Flex-Container.</summary>
public enum FlexJustify
{
    /// <summary>Am Anfang.</summary>
    Start,

    /// <summary>Am Ende.</summary>
    End,

    /// <summary>Mittig.</summary>
    Center,

    /// <summary>Abstand nur zwischen den Elementen.</summary>
    SpaceBetween,

    /// <summary>Abstand um jedes Element.</summary>
    SpaceAround,

    /// <summary>Gleichmäßige Abstände.</summary>
    SpaceEvenly,
}
