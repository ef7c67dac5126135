namespace TordeTro
{
    // Saved as integers by the components' Write/Read and by the serializers: keep the member order.

    /// <summary>G90 / G91.</summary>
    public enum CoordinateMode { Absolute, Incremental }

    /// <summary>G17 / G18 / G19.</summary>
    public enum PlaneSelection { XY, ZX, YZ }

    public enum Units { Metric, Imperial }

    public enum CoolantMode { Off, Mist, Flood }

    public enum KerfCompSide { Center, Left, Right }

    public enum PrintingMaterial { PLA, PETG, ABS, ASA, Nylon, TPU }
}
