/*
 * Holds one endmill's definition as plain settable properties: size and identity values, material
 * and coating enums, nullable extras that stay null when not given, and Rhino geometry filled in
 * by a generator. Material and Coating are aliases over ToolMaterial and ToolCoating, so writing
 * either name changes the same stored value. Duplicate builds a copy that can be passed onward
 * without sharing the mutable Brep and curve.
 */
using Rhino.Geometry;


namespace TordeTro.Tools
{
    public class EndmillTool
    {
        public string Name { get; set; }
        public double Diameter { get; set; }   // mm
        /// <summary>
        /// Always equals Diameter and has no storage of its own, so Duplicate needs no entry for it
        /// and setting Diameter changes it too.
        /// </summary>
        public double TopDiameter => Diameter;

        public double Length { get; set; }     // OAL mm
        public int FluteCount { get; set; }
        /// <summary>
        /// Stays 1 when an object initializer leaves it unset.
        /// </summary>
        public int ToolNumber { get; set; } = 1;

        // NEW: explicit material & coating
        public ToolMaterial ToolMaterial { get; set; } = ToolMaterial.HSS;
        public ToolCoating ToolCoating { get; set; } = ToolCoating.Uncoated;

        // We keep / extend ToolType so we can store Flat / Ball / Bull etc.
        public EndmillToolType ToolType { get; set; }

        // Old / advanced geometry
        public double? Fillet { get; set; }
        public double? ChamferAngle { get; set; }
        public double? StickOut { get; set; }
        public double? HelixAngle { get; set; }

        // NEW: feeds & speeds
        public double? MaxRPM { get; set; }
        public double? MaxFeed { get; set; }

        /// <summary>
        /// The exporter writes these taper fields only when ToolType is Tapered; on other tool
        /// types they stay in memory but are not serialized.
        /// </summary>
        public double? TaperAngleDeg { get; set; }
        public TaperedTipType? TipType { get; set; }   // Sharp | Ball | Flat
        public double? TipRadius { get; set; }          // für Ball
        public double? TipDiameter { get; set; }        // für Flat

        public ToolMaterial Material
        {
            get => ToolMaterial;
            set => ToolMaterial = value;
        }

        public ToolCoating Coating
        {
            get => ToolCoating;
            set => ToolCoating = value;
        }

        // Generated tool-visualisation outputs
        public Rhino.Geometry.Brep Geometry { get; set; }
        public Rhino.Geometry.Curve Profile { get; set; }
        /// <summary>
        /// Point3d is a struct, so the constructor call in Duplicate yields a value with the same
        /// coordinates.
        /// </summary>
        public Rhino.Geometry.Point3d TipPoint { get; set; }

        /// <summary>
        /// Geometry and Profile are deep-copied so edits to the copy leave the source untouched.
        /// </summary>
        public EndmillTool Duplicate()
        {
            return new EndmillTool
            {
                Name = Name,
                Diameter = Diameter,
                Length = Length,
                FluteCount = FluteCount,
                ToolNumber = ToolNumber,
                ToolType = ToolType,
                Fillet = Fillet,
                ChamferAngle = ChamferAngle,
                StickOut = StickOut,
                HelixAngle = HelixAngle,
                MaxRPM = MaxRPM,
                MaxFeed = MaxFeed,
                ToolMaterial = ToolMaterial,
                ToolCoating = ToolCoating,
                TaperAngleDeg = TaperAngleDeg,
                TipType = TipType,
                TipRadius = TipRadius,
                TipDiameter = TipDiameter,
                Geometry = Geometry?.DuplicateBrep(),
                Profile = Profile?.DuplicateCurve(),
                TipPoint = new Rhino.Geometry.Point3d(TipPoint)
            };
        }
    }
}
