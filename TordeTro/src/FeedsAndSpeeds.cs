/*
 * Grasshopper component that computes spindle RPM and feed from a named material, an endmill and
 * optional machine limits. Materials are read once, in the constructor, from a materials.json
 * beside the assembly or from an embedded copy. SolveInstance builds a working tool from the Tool
 * pin or from the manual pins, then applies pin overrides and converts its lengths to mm. Next it
 * derives surface speed from the material's SFM range and the tool multipliers, turns that into
 * RPM, and clamps it. Chipload times flutes times RPM gives the feed, which is then capped.
 * BuildSummary reports both raw and final values.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

using Grasshopper.Kernel;
using Newtonsoft.Json;
using Rhino.Geometry;

using TordeTro.Parameters;
using TordeTro.Machines;
using TordeTro.Tools;

namespace TordeTro
{
  public class FeedsAndSpeeds : GH_Component
  {

    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    /// <summary>
    /// Starts as an empty list so a lookup still works, and reports "not found", when loading
    /// fails.
    /// </summary>
    MaterialsConfig materialsConfig = new MaterialsConfig();

    public FeedsAndSpeeds()
      : base("Feeds+Speeds", "Feeds+Speeds",
          "Calculates spindle RPM and feed (IPM & mm/min) from material, tool, and machine limits. " +
          "Includes diameter-scaled chipload, toned multipliers, and safety clamps.",
          "TordeTro", "Milling")
    {
      LoadMaterialsConfig();
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
      p.AddTextParameter("Material Name", "MN", "Material name (from materials.json)", GH_ParamAccess.item);
      p.AddNumberParameter("Tool Diameter", "TD", "Tool diameter (mm if Metric=true, inches if Metric=false). Optional override.", GH_ParamAccess.item);
      p.AddIntegerParameter("Tool Flutes", "TF", "Number of flutes. Optional override.", GH_ParamAccess.item);
      p.AddTextParameter("Tool Material", "TM", "HSS | Carbide | Cobalt. Optional override.", GH_ParamAccess.item);
      p.AddBooleanParameter("Use Metric", "Metric", "True = inputs in metric; outputs include both", GH_ParamAccess.item, true);
      p.AddNumberParameter("SFM Adj 0..1", "AF", "0 = min SFM, 1 = max SFM", GH_ParamAccess.item, 0.5);
      p.AddNumberParameter("Max RPM", "MaxRPM", "Machine maximum spindle RPM (optional)", GH_ParamAccess.item);
      p.AddNumberParameter("Max Feed", "MaxF", "Machine maximum feed (mm/min if Metric=true; IPM if false).", GH_ParamAccess.item);
      p.AddNumberParameter("StickOut (mm)", "SO", "Tool stickout in mm. Overrides Tool param’s StickOut if supplied.", GH_ParamAccess.item);

      // Optional Tool override
      p.AddParameter(new Param_EndmillTool(), "Tool", "Tool",
                     "Endmill tool definition (optional). If present, other tool pins become optional overrides.",
                     GH_ParamAccess.item);
      p.AddParameter(new Param_MachineProfile(), "Machine", "Machine",
                     "Optional machine profile for RPM/feed clamping and capability-aware defaults.",
                     GH_ParamAccess.item);

      // Inputs 0, 4 and 5 stay required; 4 and 5 have defaults, so in practice only the material
      // name must be wired.
      p[1].Optional = true;
      p[2].Optional = true;
      p[3].Optional = true;
      p[6].Optional = true;
      p[7].Optional = true;
      p[8].Optional = true;
      p[9].Optional = true;
      p[10].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
      p.AddNumberParameter("Spindle Speed (RPM)", "RPM", "Recommended spindle speed", GH_ParamAccess.item);
      p.AddNumberParameter("Feed Rate (IPM)", "FR_IPM", "Calculated feed in inches/min", GH_ParamAccess.item);
      p.AddNumberParameter("Feed Rate (mm/min)", "FR_mm", "Calculated feed in mm/min", GH_ParamAccess.item);
      p.AddTextParameter("Summary", "S", "Readable feeds and speeds summary.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      string materialName = "";
      bool useMetric = true;
      double speedAdj = 0.5;

      if (!DA.GetData(0, ref materialName)) return;
      if (!DA.GetData(4, ref useMetric)) return;
      if (!DA.GetData(5, ref speedAdj)) return;

      // Optional tool overrides
      double dInput = double.NaN;
      // NaN, -1 and null act as "not supplied" markers, because optional GetData calls leave the
      // variable unchanged when nothing is wired.
      int zInput = -1;
      string toolMatOverride = null;

      // Override for stickOut (in mm)
      double OverrideStickOutMm = double.NaN;

      DA.GetData(1, ref dInput);
      DA.GetData(2, ref zInput);
      DA.GetData(3, ref toolMatOverride);

      double machineMaxRpm = double.NaN;
      double machineMaxFeed = double.NaN;
      DA.GetData(6, ref machineMaxRpm);
      DA.GetData(7, ref machineMaxFeed);
      // Read the StickOut input
      DA.GetData(8, ref OverrideStickOutMm);

      // Try to get a full Tool up front
      GH_EndmillTool toolInUse = null;
      // A wired pin that carries a null tool counts as no tool, so the manual diameter and flute
      // pins are then required.
      bool hasToolPin = DA.GetData(9, ref toolInUse) && toolInUse != null && toolInUse.Value != null;

      GH_MachineProfile machineInput = null;
      // machineProfile stays null unless a non-null profile arrives; every later machine check
      // uses ?. for that reason.
      MachineProfile machineProfile = DA.GetData(10, ref machineInput) && machineInput != null && machineInput.Value != null
        ? machineInput.Value
        : null;

      // Find material
      var material = materialsConfig.materials
        .FirstOrDefault(m => m.name.Equals(materialName, StringComparison.OrdinalIgnoreCase));

      // The match ignores case and takes the first entry with that name.
      if (material == null)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Material not found in the configuration.");
        return;
      }

      // Build working tool (prefer Tool pin; fall back to manual inputs)
      EndmillTool workingTool = null;

      // If the Tool pin is used, work on a copy so the upstream tool is not modified
      if (hasToolPin)
      {
        workingTool = toolInUse.Value.Duplicate();
      }
      // If no Tool pin, create from manual inputs
      else
      {
        double baseDia = double.NaN;
        int baseFlutes = -1;

        // Both a diameter and a positive flute count are needed to describe a tool without the
        // pin.
        if (double.IsNaN(dInput) || zInput <= 0)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Provide a Tool param or specify both Tool Diameter and Tool Flutes.");
          return;
        }

        baseDia = dInput;
        baseFlutes = zInput;

        ToolMaterial tm = ToolMaterial.HSS;
        if (!string.IsNullOrWhiteSpace(toolMatOverride))
          Enum.TryParse(toolMatOverride, true, out tm);

        // Inch input is scaled by 25.4, e.g. 0.25 in becomes 6.35 mm, so Diameter is always in mm
        // from here on.
        workingTool = new EndmillTool
        {
          Diameter = useMetric ? baseDia : baseDia * 25.4, // normalize to mm internally
          FluteCount = Math.Max(1, baseFlutes),
          ToolMaterial = tm,
          ToolCoating = ToolCoating.Uncoated
        };
      }

      // Allow overrides from the other inputs if they’re present
      if (!double.IsNaN(dInput))
        workingTool.Diameter = useMetric ? dInput : dInput * 25.4;
      // These overrides run on both paths, so a wired diameter or flute count replaces the values
      // on a Tool pin.
      if (zInput > 0)
        workingTool.FluteCount = zInput;

      // Apply material-string override if provided (even if using a Tool pin)
      if (!string.IsNullOrWhiteSpace(toolMatOverride) &&
          Enum.TryParse(toolMatOverride, true, out ToolMaterial overrideTarget))
      {
        workingTool.ToolMaterial = overrideTarget;
      }

      // Apply machine limit overrides when provided.
      if (!double.IsNaN(machineMaxRpm))
        workingTool.MaxRPM = machineMaxRpm;
      // MaxFeed is kept in mm/min, so an inch-mode value is multiplied by 25.4, e.g. 100 IPM
      // becomes 2540.
      if (!double.IsNaN(machineMaxFeed))
        workingTool.MaxFeed = useMetric ? machineMaxFeed : machineMaxFeed * 25.4;
      // StickOut is taken as mm whatever useMetric says, which matches the mm Diameter that
      // SetupRigidityDeRate divides by.
      if (!double.IsNaN(OverrideStickOutMm))
        workingTool.StickOut = OverrideStickOutMm; // Keep tool geometry authoritative in mm so diameter-based de-rating stays unit-safe.

      // Common unit normalization
      double d = Math.Max(1e-4, workingTool.Diameter / 25.4);
      int z = Math.Max(1, workingTool.FluteCount);

      // Resolve SFM & multipliers from the matProfile
      double vBase = Lerp(material.minSFM, material.maxSFM, Clamp01(speedAdj));

      double toolMatMult = ToolMaterialMultiplier(workingTool.ToolMaterial);
      double coatingMult = ToolCoatingMultiplier(workingTool.ToolCoating);

      // Setup/stickout de-rate (compute once)
      double setupDeRate = SetupRigidityDeRate(workingTool);

      // Final SFM entering RPM calc
      double vUsed = vBase * toolMatMult * coatingMult * setupDeRate;

      // RPM – raw then clamped to machine min/max
      double rawRpm = (vUsed * 12.0) / (Math.PI * d);
      double rpm = rawRpm;

      // Default spindle floor, raised by the machine minimum when configured.
      double spindleFloor = 500.0;

      // The machine minimum can only raise the 500 RPM floor, never lower it.
      if (machineProfile?.SpindleMinRPM is double machineMinRpm && machineMinRpm > 0)
        spindleFloor = Math.Max(spindleFloor, machineMinRpm);

      rpm = Math.Max(spindleFloor, rpm);

      // Respect the best available RPM ceiling from machine and tool sources.
      double? effectiveMaxRpm = workingTool.MaxRPM;
      // The ceiling is the smaller of the tool's MaxRPM (possibly set from the Max RPM pin) and
      // the machine's SpindleMaxRPM; either may be absent.
      if (machineProfile?.SpindleMaxRPM is double machineMaxSpindle && machineMaxSpindle > 0)
      {
        effectiveMaxRpm = effectiveMaxRpm.HasValue
          ? Math.Min(effectiveMaxRpm.Value, machineMaxSpindle)
          : machineMaxSpindle;
      }

      if (effectiveMaxRpm.HasValue) rpm = Math.Min(rpm, effectiveMaxRpm.Value);

      /* Clamp inside preferred power-band RPM window when configured. */
      if (machineProfile?.PreferredPowerBandMinRPM is double preferredMinRpm &&
          machineProfile.PreferredPowerBandMaxRPM is double preferredMaxRpm &&
          preferredMinRpm > 0 &&
          preferredMaxRpm > preferredMinRpm)
      {
        if (rpm < preferredMinRpm)
          rpm = Math.Max(rpm, preferredMinRpm);
        if (rpm > preferredMaxRpm)
          rpm = Math.Min(rpm, preferredMaxRpm);
      }

      // The power band can push rpm past the floor or ceiling, so both are applied again here; the
      // ceiling has the last word, then the floor, then the band. When the floor is above the
      // ceiling, a warning is shown and the ceiling is used.
      if (effectiveMaxRpm.HasValue && spindleFloor > effectiveMaxRpm.Value)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
          "Machine/Tool RPM minimum is above RPM maximum; clamping to the maximum.");
        rpm = effectiveMaxRpm.Value;
      }
      else
      {
        rpm = Math.Max(spindleFloor, rpm);
        if (effectiveMaxRpm.HasValue) rpm = Math.Min(rpm, effectiveMaxRpm.Value);
      }

      // Chipload scaled, de-rated
      double fptBase = material.chipLoad; // inches per tooth
      // Coating raises speed but not chipload; the 0.9 factor lowers chipload by 10%, e.g. 0.002
      // with carbide gives 0.00243 in per tooth.
      double fpt = fptBase * toolMatMult * 0.9;

      // Primary feed
      double ipmCalc = fpt * z * rpm;
      double ipmUsed = ipmCalc;

      // Respect machine/tool-level Max Feed if present (stored as mm/min)
      double? effectiveMaxFeedMm = workingTool.MaxFeed;
      // MaxFeedXY is read as mm/min and combined with the tool limit by taking the smaller one.
      if (machineProfile?.MaxFeedXY is double machineFeedLimit && machineFeedLimit > 0)
      {
        effectiveMaxFeedMm = effectiveMaxFeedMm.HasValue
          ? Math.Min(effectiveMaxFeedMm.Value, machineFeedLimit)
          : machineFeedLimit;
      }

      if (effectiveMaxFeedMm.HasValue)
      {
        // The mm/min ceiling is converted to inches, e.g. 2540 mm/min caps the feed at 100 IPM.
        double maxIpm = effectiveMaxFeedMm.Value / 25.4;
        ipmUsed = Math.Min(ipmUsed, maxIpm);
      }

      double mmMinUsed = ipmUsed * 25.4;

      // Outputs are rounded, but the summary receives the unrounded values.
      DA.SetData(0, Math.Round(rpm));          // RPM (int-like)
      DA.SetData(1, Math.Round(ipmUsed, 1));   // IPM
      DA.SetData(2, Math.Round(mmMinUsed, 0)); // mm/min
      DA.SetData(3, BuildSummary(materialName, material, workingTool, machineProfile, vUsed, rawRpm, rpm,
        ipmCalc, ipmUsed, mmMinUsed, effectiveMaxRpm, effectiveMaxFeedMm, setupDeRate));
    }

    /// <summary>
    /// Formats a multi-line text report; Diameter appears in mm and the feed ceiling in mm/min,
    /// which are the internal units.
    /// </summary>
    private static string BuildSummary(
      string materialName,
      Material material,
      EndmillTool tool,
      MachineProfile machine,
      double targetSfm,
      double rawRpm,
      double finalRpm,
      double rawIpm,
      double finalIpm,
      double finalMmPerMin,
      double? effectiveMaxRpm,
      double? effectiveMaxFeedMm,
      double setupDeRate)
    {
      // The tolerances ignore float noise; RPM counts as clamped when it was raised to the floor
      // or band as well as when it was lowered, e.g. raw 320 lifted to 500.
      bool rpmClamped = Math.Abs(rawRpm - finalRpm) > 0.5;
      bool feedClamped = Math.Abs(rawIpm - finalIpm) > 0.05;

      return
        $"Material: {materialName}\n" +
        $"SFM Range: {material.minSFM:0.###}-{material.maxSFM:0.###}\n" +
        $"Target SFM: {targetSfm:0.###}\n" +
        $"Tool: {(string.IsNullOrWhiteSpace(tool.Name) ? "Endmill" : tool.Name)} D{tool.Diameter:0.###}, {tool.FluteCount} flute(s), {tool.ToolMaterial}, {tool.ToolCoating}\n" +
        $"Stickout De-rate: {setupDeRate:0.###}\n" +
        $"Machine: {(machine == null ? "Unset" : machine.Name)}\n" +
        $"RPM: {finalRpm:0.###} ({(rpmClamped ? "clamped" : "unclamped")}, max {(effectiveMaxRpm.HasValue ? effectiveMaxRpm.Value.ToString("0.###") : "unset")})\n" +
        $"Feed: {finalIpm:0.###} IPM / {finalMmPerMin:0.###} mm/min ({(feedClamped ? "clamped" : "unclamped")}, max {(effectiveMaxFeedMm.HasValue ? effectiveMaxFeedMm.Value.ToString("0.###") : "unset")})";
    }

    /// <summary>
    /// A readable, non-blank file beside the assembly wins; a missing, unreadable or blank file
    /// falls back to the embedded resource. The result is kept for the life of the component
    /// instance.
    /// </summary>
    void LoadMaterialsConfig()
    {
      string dllPath = Assembly.GetExecutingAssembly().Location;
      string dllDir = Path.GetDirectoryName(dllPath);

      // Try loading from disk (wins if present)
      string filePath = Path.Combine(dllDir ?? "", "materials.json");
      string json = null;

      if (File.Exists(filePath))
      {
        try { json = File.ReadAllText(filePath); }
        catch (Exception ex)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
            "Error loading materials.json: " + ex.Message);
        }
      }

      // Fallback to embedded resource if file missing/empty
      if (string.IsNullOrWhiteSpace(json))
      {
        try
        {
          var asm = Assembly.GetExecutingAssembly();
          // If the resource is missing, the null stream makes the StreamReader constructor throw,
          // and the catch below leaves json null.
          using (Stream stream = asm.GetManifestResourceStream("TordeTro.materials.json"))
          using (StreamReader reader = new StreamReader(stream))
          {
            json = reader.ReadToEnd();
          }
        }
        catch
        {
          // leave json null; reported below
        }
      }

      if (!string.IsNullOrWhiteSpace(json))
      {
        try
        {
          // A JSON null literal deserializes to null, so it is replaced with an empty config; on a
          // parse error, the previous empty config is kept.
          materialsConfig = JsonConvert.DeserializeObject<MaterialsConfig>(json)
                           ?? new MaterialsConfig();
        }
        catch (Exception ex)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
            "Failed to parse materials.json: " + ex.Message);
        }
      }
      else
      {
        // If we got here materialsConfig stays empty; the component will
        // still add red messages when used, but will not “silently fail”.
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
          "No materials.json found. Component will error when used.");
      }
    }

    // --- Small helpers -------------------------------------------------------

    static double Lerp(double a, double b, double t) => a + (b - a) * t;

    static double Clamp01(double x) => Math.Max(0.0, Math.Min(1.0, x));

    /// <summary>
    /// Scales both the SFM and the chipload; HSS and any unlisted material keep 1.0.
    /// </summary>
    static double ToolMaterialMultiplier(ToolMaterial m)
    {
      switch (m)
      {
        case ToolMaterial.Carbide: return 1.35;
        case ToolMaterial.Cobalt: return 1.15;
        default: return 1.0; // HSS baseline
      }
    }

    /// <summary>
    /// Scales only the SFM; Uncoated and any unlisted coating keep 1.0.
    /// </summary>
    static double ToolCoatingMultiplier(ToolCoating c)
    {
      switch (c)
      {
        case ToolCoating.TiN: return 1.05;
        case ToolCoating.TiAlN: return 1.12;
        case ToolCoating.AlTiN: return 1.12;
        case ToolCoating.ZrN: return 1.08;
        case ToolCoating.DLC: return 1.08;
        case ToolCoating.Diamond: return 1.20;
        default: return 1.00;
      }
    }

    /// <summary>
    /// Both values are in mm, so the ratio has no unit, e.g. 30 mm of stickout on a 6.35 mm tool is
    /// 4.72 and gives 0.80, and 40 mm gives 6.3 and 0.65.
    /// </summary>
    static double SetupRigidityDeRate(EndmillTool t)
    {
      // If StickOut is unset or bogus, no penalty
      if (!t.StickOut.HasValue || t.StickOut <= 0 || t.Diameter <= 0) return 1.0;

      double stickRatio = t.StickOut.Value / t.Diameter;

      // Ratio thresholds
      if (stickRatio >= 6.0) return 0.65;
      if (stickRatio >= 4.0) return 0.80;
      return 1.00;
    }

    public override Guid ComponentGuid => new Guid("94057fc4-168f-460e-b750-c6ec69a8842b");

    /// <summary>
    /// A missing resource gives a null icon instead of an exception.
    /// </summary>
    protected override System.Drawing.Bitmap Icon
    {
      get
      {
        var asm = Assembly.GetExecutingAssembly();
        using (var stream = asm.GetManifestResourceStream("TordeTro.Properties.Feeds4.png"))
        {
          return stream != null ? new System.Drawing.Bitmap(stream) : null;
        }
      }
    }
  }

  /// <summary>
  /// One materials.json entry, filled by Newtonsoft.Json by field name; name is matched ignoring
  /// case, minSFM and maxSFM are the ends of the speed adjustment, and chipLoad is in inches per
  /// tooth.
  /// </summary>
  public class Material
  {
    public string name;
    public double minSFM;
    public double maxSFM;
    public double chipLoad;

    public string leadEntryType;
    public string leadExitType;
    public double? leadEntryArcRadiusFactor;
    public double? leadExitArcRadiusFactor;
    public double? leadEntrySweepDeg;
    public double? leadExitSweepDeg;
    public double? leadEntryLengthFactor;
    public double? leadEntryRampDepthFactor;
    public double? leadExitLengthFactor;
    public double? leadExitRampHeightFactor;
  }

  public class MaterialsConfig
  {
    /// <summary>
    /// Root object of materials.json, whose materials array holds the entries; the initializer
    /// gives a default-constructed config an empty list.
    /// </summary>
    public List<Material> materials { get; set; } = new List<Material>();
  }
}
