using System;

namespace TordeTro.Analysis.Directionality.Models;

/// <summary>
/// The settings and metric weights orientation scoring uses for one process. Every profile carries
/// all angles, because the scorer always runs both the tool access and the support analysis.
/// </summary>
public class ManufacturingProfile
{
    public const string FdmName = "FDM";

    public const string ThreeAxisMillingName = "3AxisMilling";

    public string Name { get; set; }

    public double RayOffset { get; set; } = 0.1;

    public double AccessAngleDegrees { get; set; } = 90.0;

    public double UndercutAngleDegrees { get; set; } = 95.0;

    public double SupportAngleDegrees { get; set; } = 135.0;

    public double BedContactAngleDegrees { get; set; } = 150.0;

    public bool RequireVisibility { get; set; } = true;

    public bool RejectUndercuts { get; set; } = true;

    public bool BuildPlateOnly { get; set; }

    public double AccessibleAreaWeight { get; set; }

    public double AccessibilityWeight { get; set; }

    public double UndercutPenaltyWeight { get; set; }

    public double SupportFreeWeight { get; set; }

    public double SupportSeverityWeight { get; set; }

    public double BedContactWeight { get; set; }

    public double HeightWeight { get; set; }

    /// <summary>
    /// FDM: little and mild support, much bed contact and a low part count; tool access is not weighed.
    /// </summary>
    public static ManufacturingProfile CreateFdm(double rayOffset)
    {
        return new ManufacturingProfile
        {
            Name = FdmName,
            RayOffset = rayOffset,
            SupportAngleDegrees = 135.0,
            BedContactAngleDegrees = 150.0,
            BuildPlateOnly = false,
            SupportFreeWeight = 0.35,
            SupportSeverityWeight = 0.25,
            BedContactWeight = 0.25,
            HeightWeight = 0.15
        };
    }

    /// <summary>
    /// 3-axis milling: much area the tool reaches along the direction, reached squarely, and few
    /// undercuts; support and bed contact are not weighed.
    /// </summary>
    public static ManufacturingProfile CreateThreeAxisMilling(double rayOffset)
    {
        return new ManufacturingProfile
        {
            Name = ThreeAxisMillingName,
            RayOffset = rayOffset,
            AccessAngleDegrees = 90.0,
            UndercutAngleDegrees = 95.0,
            RequireVisibility = true,
            RejectUndercuts = true,
            AccessibleAreaWeight = 0.5,
            AccessibilityWeight = 0.25,
            UndercutPenaltyWeight = 0.25
        };
    }

    /// <summary>
    /// Names match without regard to case or surrounding spaces.
    /// </summary>
    public static bool TryCreateBuiltIn(string name, double rayOffset, out ManufacturingProfile profile, out string error)
    {
        string key = name?.Trim() ?? string.Empty;

        if (key.Equals(FdmName, StringComparison.OrdinalIgnoreCase))
        {
            profile = CreateFdm(rayOffset);
            error = null;
            return true;
        }

        if (key.Equals(ThreeAxisMillingName, StringComparison.OrdinalIgnoreCase))
        {
            profile = CreateThreeAxisMilling(rayOffset);
            error = null;
            return true;
        }

        profile = null;
        error = $"Unknown manufacturing profile '{name}'. Use {ThreeAxisMillingName} or {FdmName}.";
        return false;
    }

    /// <summary>
    /// Throws when a setting lies outside the range the analyzers accept.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            throw new ArgumentException("Manufacturing profile must have a name.");
        }

        if (!(RayOffset > 0.0))
        {
            throw new ArgumentOutOfRangeException(nameof(RayOffset), "Ray offset must be greater than zero.");
        }

        if (!(AccessAngleDegrees > 0.0 && AccessAngleDegrees <= 180.0))
        {
            throw new ArgumentOutOfRangeException(nameof(AccessAngleDegrees), "Access angle must be greater than 0 and less than or equal to 180 degrees.");
        }

        if (!(UndercutAngleDegrees >= 90.0 && UndercutAngleDegrees < 180.0))
        {
            throw new ArgumentOutOfRangeException(nameof(UndercutAngleDegrees), "Undercut angle must be greater than or equal to 90 and less than 180 degrees.");
        }

        if (!(SupportAngleDegrees > 90.0 && SupportAngleDegrees < 180.0))
        {
            throw new ArgumentOutOfRangeException(nameof(SupportAngleDegrees), "Support angle must be greater than 90 and less than 180 degrees.");
        }

        if (!(BedContactAngleDegrees >= 0.0 && BedContactAngleDegrees <= 180.0))
        {
            throw new ArgumentOutOfRangeException(nameof(BedContactAngleDegrees), "Bed contact angle must be between 0 and 180 degrees.");
        }
    }
}
