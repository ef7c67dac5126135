namespace TordeTro.Parameters
{
    /// <summary>How a toolpath is entered: straight down, along a ramp, on a tangent arc or down a helix.</summary>
    public enum EntryStrategyType
    {
        Plunge,
        LinearRamp,
        ArcLeadIn,
        HelicalRamp
    }

    /// <summary>How a toolpath is left: no exit move, along a rising ramp, or on a tangent arc.</summary>
    public enum ExitStrategyType
    {
        None,
        LinearRampOut,
        ArcLeadOut
    }
}
