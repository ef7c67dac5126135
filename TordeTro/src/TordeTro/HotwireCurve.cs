/*
 * Turns Rhino curves into a G-code program for a 2D CNC hot-wire cutter. Each valid curve is
 * broken into a polyline at the given tolerance, and every vertex becomes a G01 move. Z can be
 * replaced by the point's X or Y, and the feed is scaled down where the path turns sharply in XY.
 * The program is output as one string, as a list of lines and with a readable summary of counts
 * and settings. Two settings live on the component rather than in inputs: the Clone Z mode and
 * incremental positioning. They are toggled from the context menu, recorded for undo, saved
 * through Write/Read, and each change triggers a new solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using Rhino.Geometry;

namespace TordeTro
{
  public class HotwireCurve : GH_Component
  {
    // clone Z mode constant
    enum CloneZMode
    {
      /// <summary>
      /// The enum's integer value is what Write stores, so reordering these members changes the
      /// meaning of saved files.
      /// </summary>
      None,
      /// <summary>
      /// FromX copies the point's X into Z; for example, (10, 5, 0) is emitted with Z10.00.
      /// </summary>
      FromX,
      FromY
    }

    // keep track of current mode
    CloneZMode m_cloneZMode = CloneZMode.None;
    // Incremental mode flag
    bool m_incrementalMode = false;

    public HotwireCurve()
      : base("2D Hotwire Curve", "2D Hotwire",
        "Converts curves to G-code for 2D CNC Hotwire cutting",
        "TordeTro", "Hotwire")
    { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      // SolveInstance reads inputs by index 0 to 5, so their order here must not change.
      pManager.AddCurveParameter("Curves", "C", "Curves to be converted to G-Code", GH_ParamAccess.list);
      pManager.AddNumberParameter("Tolerance", "T", "Tolerance for polyline conversion", GH_ParamAccess.item, 0.01); 
      // The Tolerance parameter is addressed by a fixed index; the other optional inputs use
      // ParamCount - 1.
      pManager[1].Optional = true;
      // Feed Rate is required: if it yields no data the solve returns without output.
      pManager.AddNumberParameter("Feed Rate", "F", "Feed rate for the G-Code", GH_ParamAccess.item, 1000);
      pManager.AddNumberParameter("Preheat Dwell (s)", "Dw", "Optional preheat dwell seconds (G4)", GH_ParamAccess.item, 0.0);
      pManager[pManager.ParamCount - 1].Optional = true;
      pManager.AddNumberParameter("Corner Angle (deg)", "CA", "Slowdown above this turn angle", GH_ParamAccess.item, 60.0);
      pManager[pManager.ParamCount - 1].Optional = true;
      // The value is clamped to 0.1 to 1 where it is used, so 0.05 acts as 0.1 and 1.5 as 1.0.
      pManager.AddNumberParameter("Corner Slow Scale", "CS", "Speed scale for sharp corners (0..1)", GH_ParamAccess.item, 0.7);
      pManager[pManager.ParamCount - 1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      // SolveInstance writes these outputs by index 0, 1 and 2.
      pManager.AddTextParameter("GCode", "G", "Generated G-Code", GH_ParamAccess.item);
      pManager.AddTextParameter("GCode List", "GL", "Generated G-Code as a list of lines", GH_ParamAccess.list);
      pManager.AddTextParameter("Summary", "S", "Readable 2D hotwire generation summary.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      List<Curve> curves = new List<Curve>();
      double tolerance = 0.01;
      double feedRate = 1000;
      double dwellSec = 0.0;
      double cornerDeg = 60.0;
      double cornerScale = 0.7;
      if (!DA.GetDataList<Curve>(0, curves)) return;
      // The model tolerance of the active Rhino document is used only when GetData reports
      // failure.
      if (!DA.GetData<double>(1, ref tolerance)) tolerance = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
      if (!DA.GetData<double>(2, ref feedRate)) return;
      DA.GetData<double>(3, ref dwellSec);
      DA.GetData<double>(4, ref cornerDeg);
      DA.GetData<double>(5, ref cornerScale);

      // Every line goes to both the GCode string builder and the line list.
      var sb = new StringBuilder();
      var gcodeLines = new List<string>();

      // Program order is %, G21, G90 or G91, an optional G4, the moves, M30 and %.
      sb.AppendLine("%");  // Program start
      gcodeLines.Add("%");

      // Coordinates are written without unit scaling, so model values are interpreted as
      // millimetres.
      sb.AppendLine("G21 ; Set units to millimeters");
      gcodeLines.Add("G21 ; Set units to millimeters");

      // Set absolute or incremental positioning
      sb.AppendLine(m_incrementalMode ? "G91 ; Incremental positioning" : "G90 ; Absolute positioning");
      gcodeLines.Add(m_incrementalMode ? "G91 ; Incremental positioning" : "G90 ; Absolute positioning");

      // Optional preheat dwell (seconds to G4 ms)
      if (dwellSec > 1e-6)
      {
        // G4's P word is in milliseconds, for example 2.25 s becomes P2250.
        int ms = (int)Math.Round(dwellSec * 1000.0);
        string dwellLine = $"G4 P{ms} ; Preheat dwell";
        sb.AppendLine(dwellLine);
        gcodeLines.Add(dwellLine);
      }

      // lastPoint carries over between curves, so in incremental mode the first move of a curve is
      // measured from the last vertex of the previous one. Only the very first move, emitted while
      // lastPoint is still Unset, goes through the absolute branch.
      Point3d lastPoint = Point3d.Unset;
      int validCurveCount = 0;
      int invalidCurveCount = 0;
      int polylineFailures = 0;
      int moveCount = 0;
      int slowedCorners = 0;
      double totalLength = 0.0;

      // Loop through curves
      foreach (var curve in curves)
      {
        // Each curve ends up in exactly one of the valid, invalid or failed-polyline counts, so
        // those three add up to the number of input curves.
        if (curve == null || !curve.IsValid)
        {
          invalidCurveCount++;
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid curve.");
          continue;
        }

        // The π/2 maximum angle and the input tolerance control how finely the curve is split, and
        // the final true keeps the curve's start point as the first vertex.
        PolylineCurve plc = curve.ToPolyline(0, 0, Math.PI / 2, tolerance, 0, tolerance, 0, 0, true);
        if (plc == null || !plc.IsValid)
        {
          polylineFailures++;
          AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to convert curve to polyline.");
          continue;
        }

        // Properly extract polyline points
        Polyline polyline;
        if (plc.TryGetPolyline(out polyline))
        {
          validCurveCount++;
          // The length summed is that of the source curve, not of the polyline that approximates
          // it.
          totalLength += curve.GetLength();
          var points = polyline.ToList();
          for (int i = 0; i < points.Count; i++)
          {
            var pt = points[i];
            // The chosen Z source applies in both positioning modes.
            double z = m_cloneZMode == CloneZMode.FromX ? pt.X
                      : m_cloneZMode == CloneZMode.FromY ? pt.Y
                      : pt.Z;  // default

            string gline;
            if (m_incrementalMode && lastPoint.IsValid)
            {
              // Incremental mode: calculate movement from last point
              var moveVector = pt - lastPoint;
              // The previous point's Z is taken from the same source coordinate, so with FromX
              // moveZ equals moveVector.X.
              double moveZ = z - (m_cloneZMode == CloneZMode.FromX ? lastPoint.X : 
                         m_cloneZMode == CloneZMode.FromY ? lastPoint.Y : lastPoint.Z);
              // angle-based slowdown
              double speedToUse = feedRate;
              // A corner needs a vertex before and after within the same curve, so the first and
              // last vertex of each curve always run at full feed. A cornerDeg of 0 or less turns
              // slowdown off.
              if (i + 1 < points.Count && i - 1 >= 0 && cornerDeg > 0.0)
              {
                Point3d pPrev = points[i - 1];
                Point3d pCurr = points[i];
                Point3d pNext = points[i + 1];
                // The turn angle uses only XY; Z differences are ignored.
                var v1 = new Vector2d(pCurr.X - pPrev.X, pCurr.Y - pPrev.Y);
                var v2 = new Vector2d(pNext.X - pCurr.X, pNext.Y - pCurr.Y);
                if (v1.Length > 1e-9 && v2.Length > 1e-9)
                {
                  v1.Unitize();
                  v2.Unitize();
                  double dot = v1.X * v2.X + v1.Y * v2.Y;
                  // Rounding can push the dot product slightly outside [-1, 1], where Acos would
                  // return NaN.
                  dot = Math.Max(-1.0, Math.Min(1.0, dot));
                  // Example: a square corner gives unit vectors (1,0) and (0,1), a dot of 0 and
                  // 90°. At the default 60° threshold that sets F to 1000 × 0.7 = 700. A straight
                  // run gives 0° and a full reversal 180°.
                  double angleDeg = Math.Acos(dot) * 180.0 / Math.PI;
                  if (angleDeg >= cornerDeg) speedToUse = feedRate * Math.Max(0.1, Math.Min(1.0, cornerScale));
                  if (angleDeg >= cornerDeg) slowedCorners++;
                }
              }
              // Coordinates use two decimals with the invariant culture, so a period is always the
              // decimal separator. The feed is written with default number formatting, such as
              // F700.
              gline = string.Format(CultureInfo.InvariantCulture, "G01 X{0:F2} Y{1:F2} Z{2:F2} F{3}", moveVector.X, moveVector.Y, moveZ, speedToUse);
            }
            else
            {
              // Absolute mode: use absolute coordinates
              // angle-based slowdown
              double speedToUse = feedRate;
              if (i + 1 < points.Count && i - 1 >= 0 && cornerDeg > 0.0)
              {
                Point3d pPrev = points[i - 1];
                Point3d pCurr = points[i];
                Point3d pNext = points[i + 1];
                var v1 = new Vector2d(pCurr.X - pPrev.X, pCurr.Y - pPrev.Y);
                var v2 = new Vector2d(pNext.X - pCurr.X, pNext.Y - pCurr.Y);
                if (v1.Length > 1e-9 && v2.Length > 1e-9)
                {
                  v1.Unitize();
                  v2.Unitize();
                  double dot = v1.X * v2.X + v1.Y * v2.Y;
                  dot = Math.Max(-1.0, Math.Min(1.0, dot));
                  double angleDeg = Math.Acos(dot) * 180.0 / Math.PI;
                  if (angleDeg >= cornerDeg) speedToUse = feedRate * Math.Max(0.1, Math.Min(1.0, cornerScale));
                  if (angleDeg >= cornerDeg) slowedCorners++;
                }
              }
              gline = string.Format(CultureInfo.InvariantCulture, "G01 X{0:F2} Y{1:F2} Z{2:F2} F{3}", pt.X, pt.Y, z, speedToUse);
            }
            
            // lastPoint is updated after every emitted vertex, which is what makes the next
            // incremental delta correct.
            sb.AppendLine(gline);
            gcodeLines.Add(gline);
            moveCount++;
            lastPoint = pt;
          }
        }
        else
        {
          polylineFailures++;
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Cannot extract polyline from PolylineCurve.");
        }
      }

      // The footer is always written, so even with no usable curves the output is a complete
      // program.
      sb.AppendLine("M30 ; End of program");
      gcodeLines.Add("M30 ; End of program");

      sb.AppendLine("%");  // Program end
      gcodeLines.Add("%");

      DA.SetData(0, sb.ToString());
      DA.SetDataList(1, gcodeLines);
      DA.SetData(2, BuildSummary(
        curves.Count, validCurveCount, invalidCurveCount, polylineFailures, moveCount, slowedCorners,
        totalLength, feedRate, tolerance, dwellSec, cornerDeg, cornerScale));
    }

    /// <summary>
    /// Unlike the G-code lines, these numbers are formatted with the current culture. Moves counts
    /// every emitted vertex, including the first vertex of each curve.
    /// </summary>
    static string BuildSummary(
      int inputCurves,
      int validCurves,
      int invalidCurves,
      int failedPolylineCount,
      int moveCount,
      int slowedCornerCount,
      double totalLength,
      double feedRate,
      double tolerance,
      double dwellSec,
      double cornerDeg,
      double cornerScale)
    {
      return
        $"Input Curves: {inputCurves}\n" +
        $"Valid Curves: {validCurves}\n" +
        $"Invalid Curves: {invalidCurves}\n" +
        $"Failed Polylines: {failedPolylineCount}\n" +
        $"Moves: {moveCount}\n" +
        $"Slowed Corners: {slowedCornerCount}\n" +
        $"Total Length: {totalLength:0.###}\n" +
        $"Feed Rate: {feedRate:0.###}\n" +
        $"Tolerance: {tolerance:0.###}\n" +
        $"Preheat Dwell: {dwellSec:0.###}s\n" +
        $"Corner Slow: >= {cornerDeg:0.###} deg x {cornerScale:0.###}";
    }

    /// <summary>
    /// Check marks reflect the field values at the moment the menu is opened.
    /// </summary>
    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
      // top-level "Clone Z" submenu
      var cloneZMenu = Menu_AppendItem(menu, "Clone Z");
      Menu_AppendItem(
        cloneZMenu.DropDown, "None",
        (s, e) => SetCloneZMode(CloneZMode.None),
        enabled: true,
        @checked: m_cloneZMode == CloneZMode.None);
      Menu_AppendItem(
        cloneZMenu.DropDown, "From X",
        (s, e) => SetCloneZMode(CloneZMode.FromX),
        enabled: true,
        @checked: m_cloneZMode == CloneZMode.FromX);
      Menu_AppendItem(
        cloneZMenu.DropDown, "From Y",
        (s, e) => SetCloneZMode(CloneZMode.FromY),
        enabled: true,
        @checked: m_cloneZMode == CloneZMode.FromY);
      
      // Add Incremental Mode menu item
      var incrItem = Menu_AppendItem(
        menu, "Incremental Mode",
        ToggleIncrementalMode,
        enabled: true,
        @checked: m_incrementalMode);
      // The tooltip is set on the returned item, since the Menu_AppendItem call above takes no
      // tooltip argument.
      incrItem.ToolTipText = "Enable incremental positioning (G91) instead of absolute (G90).";
    }

    void SetCloneZMode(CloneZMode mode)
    {
      // The undo event is recorded before the field changes, so undoing restores the previous
      // mode.
      RecordUndoEvent("Change Clone Z Mode");
      m_cloneZMode = mode;
      // ExpireSolution(true) recomputes at once, so the G-code matches the new mode.
      ExpireSolution(true);
    }

    void ToggleIncrementalMode(object sender, EventArgs e)
    {
      RecordUndoEvent("Toggle Incremental Mode");
      // Each call flips the flag, switching between G90 absolute and G91 incremental output.
      m_incrementalMode = !m_incrementalMode;
      ExpireSolution(true);
    }

    public override bool Write(GH_IWriter writer)
    {
      // These key names must match the ones Read uses.
      writer.SetInt32("CloneZMode", (int)m_cloneZMode);
      writer.SetBoolean("IncrementalMode", m_incrementalMode);
      return base.Write(writer);
    }
    public override bool Read(GH_IReader reader)
    {
      // The stored integer is cast straight back to CloneZMode.
      m_cloneZMode = (CloneZMode)reader.GetInt32("CloneZMode");
      m_incrementalMode = reader.GetBoolean("IncrementalMode");
      return base.Read(reader);
    }

    protected override System.Drawing.Bitmap Icon
    {
      get
      {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        // The icon is read from an embedded resource with this exact manifest name, not through
        // IconLoader.
        var resourceName = "TordeTro.Properties.HotWire.png";
        using (var stream = asm.GetManifestResourceStream(resourceName))
        {
          if (stream != null)
            return new System.Drawing.Bitmap(stream);
        }
        // If the resource is not found, null is returned and no custom icon is supplied.
        return null;
      }
    }
    /// <summary>
    /// Saved definitions find this component by its GUID, so changing it breaks files that already
    /// use it.
    /// </summary>
    public override Guid ComponentGuid => new Guid("578ee72e-55b3-4a0a-9c56-2591be419491");
  }
}
