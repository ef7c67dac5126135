namespace TordeTro
{
    /// <summary>
    /// Input defaults of the stream components, the same values as the FabricationMachineProfile
    /// defaults and the laser settings' own literals.
    /// </summary>
    public static class DefaultGCodeValues
    {
        public const double DefaultFeedRate = 1200.0;
        public const double DefaultLaserPower = 1000.0;
        public const double DefaultSafeHeight = 15.0;
        public const double DefaultMaterialThicknessMm = 3.0;
        public const int DefaultPierceDwellMs = 0;
    }
}
