namespace TordeTro.Parameters
{
    public class ClearingOptions
    {
        public ClearingMode Mode { get; set; } = ClearingMode.Trochoidal;

        /// <summary>Max axial depth per level in mm.</summary>
        public double StepDown { get; set; } = 1.0;

        /// <summary>
        /// FOR TROCHOIDAL MODE ONLY:
        /// The fractional intrusion fraction allowed between successive passes (0.0–1.0).
        /// In trochoidal mode, StepOver is NOT a world-mm offset distance; it controls
        /// the spacing of trochoidal centers and therefore the material-removed area.
        /// </summary>
        public double StepOver { get; set; } = 0.4;

        /// <summary>Trochoid radius used when Mode == Trochoidal (world mm).</summary>
        public double TrochRadius { get; set; } = 1.0;

        /// <summary>
        /// Optional: how far the center advances along the centerline
        /// between successive trochoid circles.
        /// </summary>
        public double TrochAdvance { get; set; } = 0.5;

        /// <summary>Target radial engagement as fraction of tool diameter.</summary>
        public double TargetEngagement { get; set; } = 0.35;

        public double PeckDepth { get; set; } = 2.0;

        /// <summary>Retract clearance above stock/medium in mm.</summary>
        public double RetractClearance { get; set; } = 1.0;

        /// <summary>
        /// A shallow copy is enough while every member is a value type or enum.
        /// </summary>
        public ClearingOptions Duplicate() => (ClearingOptions)MemberwiseClone();
    }
}
