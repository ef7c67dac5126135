/*
 * Writes FDM G-code into the GCode buffer held by a PrintingGCodeSettings instance. PreparePrefix
 * initializes the stream when asked or when it is empty, and returns the stream's text.
 * AppendToolpaths turns curves into lines through PrintingGCodeWriter and appends them.
 * AppendEndBlock appends shutdown commands and updates the settings' tracked position, fan and
 * extruder state to match. Both append methods initialize an empty stream first, and text
 * accumulates in call order.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace TordeTro.Helpers
{
  /// <summary>
  /// Summary of one AppendToolpaths call. Each enumerated curve is counted once as generated,
  /// skipped or failed.
  /// </summary>
  internal sealed class FDMToolpathBlockResult
  {
    public string BlockText { get; init; } = string.Empty;
    public IReadOnlyList<string> Lines { get; init; } = Array.Empty<string>();
    public int GeneratedCount { get; init; }
    public int SkippedCount { get; init; }
    public int FailedCount { get; init; }
    public double GeneratedLength { get; init; }
    public IReadOnlyList<string> FailureMessages { get; init; } = Array.Empty<string>();
  }

  /// <summary>
  /// Every step defaults to on. Each flag adds its command to the end block, and some also update
  /// settings state in AppendEndBlock.
  /// </summary>
  internal sealed class FDMEndBlockOptions
  {
    public bool RetractFilament { get; set; } = true;
    public double RetractLength { get; set; } = 3.0;
    public double RetractFeedRate { get; set; } = 3000.0;
    public bool MoveToSafeZ { get; set; } = true;
    public bool HomeAxes { get; set; } = true;
    public bool TurnOffFan { get; set; } = true;
    public bool TurnOffExtruder { get; set; } = true;
    public bool TurnOffBed { get; set; } = true;
    public bool DisableMotors { get; set; } = true;
  }

  internal static class FDMPrintJobComposer
  {
    public static string PreparePrefix(PrintingGCodeSettings settings, bool resetStream)
    {
      if (settings == null)
        return string.Empty;

      // With resetStream true the stream is initialized again whatever it already holds.
      if (resetStream || settings.GCode == null || string.IsNullOrWhiteSpace(settings.GCode.ToString()))
        settings.InitializeGCodeStream();

      return settings.GCode?.ToString() ?? string.Empty;
    }

    public static FDMToolpathBlockResult AppendToolpaths(PrintingGCodeSettings settings, IEnumerable<Curve> toolpaths, double tolerance)
    {
      if (settings == null)
        throw new ArgumentNullException(nameof(settings));

      if (settings.GCode == null || string.IsNullOrWhiteSpace(settings.GCode.ToString()))
        settings.InitializeGCodeStream();

      int generated = 0;
      int skipped = 0;
      int failed = 0;
      double generatedLength = 0.0;
      var failureMessages = new List<string>();
      var writer = new PrintingGCodeWriter(settings);

      if (toolpaths != null)
      {
        foreach (Curve curve in toolpaths)
        {
          // Null, invalid and too-short curves are skipped, not counted as failures.
          if (curve == null || !curve.IsValid || curve.GetLength() <= tolerance)
          {
            skipped++;
            continue;
          }

          try
          {
            // An exception marks only this curve as failed and records its message; the loop goes
            // on with the next curve.
            writer.AddToolpath(curve, tolerance);
            generated++;
            generatedLength += curve.GetLength();
          }
          catch (Exception ex)
          {
            failed++;
            failureMessages.Add(ex.Message);
          }
        }
      }

      // The writer's lines are appended to the stream after all curves are processed. BlockText
      // holds only this block, not earlier stream content.
      var blockLines = writer.GetGCodeLines();
      foreach (string line in blockLines)
        settings.GCode.AppendLine(line);

      return new FDMToolpathBlockResult
      {
        BlockText = string.Join(Environment.NewLine, blockLines),
        Lines = blockLines,
        FailureMessages = failureMessages,
        GeneratedCount = generated,
        SkippedCount = skipped,
        FailedCount = failed,
        GeneratedLength = generatedLength
      };
    }

    public static string AppendEndBlock(PrintingGCodeSettings settings, FDMEndBlockOptions options)
    {
      if (settings == null)
        throw new ArgumentNullException(nameof(settings));

      if (options == null)
        options = new FDMEndBlockOptions();

      if (settings.GCode == null || string.IsNullOrWhiteSpace(settings.GCode.ToString()))
        settings.InitializeGCodeStream();

      var lines = BuildEndBlockLines(settings, options);
      foreach (string line in lines)
        settings.GCode.AppendLine(line);

      // Position updates run in this order, so with both flags on the tracked position ends at the
      // origin. Retraction, bed and motor commands change no settings state.
      if (options.MoveToSafeZ)
        settings.CurrentPosition = new Point3d(settings.CurrentPosition.X, settings.CurrentPosition.Y, settings.SafeHeight);

      if (options.HomeAxes)
        settings.CurrentPosition = Point3d.Origin;

      if (options.TurnOffFan)
        settings.ActiveFanPwm = 0;

      if (options.TurnOffExtruder)
        settings.ActiveExtruderTemp = 0.0;

      return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Builds the lines without modifying settings, reading only SafeHeight. AppendEndBlock uses it
    /// to produce the text it writes.
    /// </summary>
    public static IReadOnlyList<string> BuildEndBlockLines(PrintingGCodeSettings settings, FDMEndBlockOptions options)
    {
      if (settings == null)
        throw new ArgumentNullException(nameof(settings));

      if (options == null)
        options = new FDMEndBlockOptions();

      // The header line is always present, even when every option is off.
      var lines = new List<string>
      {
        "; --- End of FDM Program ---"
      };

      if (options.RetractFilament)
      {
        lines.Add("G92 E0 ; Reset extrusion distance");
        // Invariant formatting keeps '.' as the decimal point. The length is clamped to at least 0
        // and the feed to at least 1, so the defaults give "G1 E-3 F3000 ; Retract filament".
        lines.Add(FormattableString.Invariant($"G1 E-{Math.Max(0.0, options.RetractLength):0.###} F{Math.Max(1.0, options.RetractFeedRate):0.##} ; Retract filament"));
      }

      // SafeHeight is formatted with a fixed invariant format.
      if (options.MoveToSafeZ)
        lines.Add(FormattableString.Invariant($"G0 Z{settings.SafeHeight:F2} ; Move to safe height"));

      if (options.HomeAxes)
        lines.Add("G28 ; Home all axes");

      if (options.TurnOffFan)
        lines.Add("M107 ; Turn off part cooling fan");

      if (options.TurnOffExtruder)
        lines.Add("M104 S0 ; Turn off extruder heater");

      if (options.TurnOffBed)
        lines.Add("M140 S0 ; Turn off bed heater");

      if (options.DisableMotors)
        lines.Add("M84 ; Disable motors (optional)");

      return lines;
    }
  }
}
