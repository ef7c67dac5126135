/*
 * Builds a ballnose endmill tool object from diameter and length plus optional overrides. Flutes,
 * name, material, coating and tool number fall back to per-component defaults held in private
 * fields; stickout, helix and the limits have no default. Those defaults are changed through the
 * right-click menu, saved and restored with the document by Write and Read, and consulted on every
 * solve. SolveInstance clamps the inputs, fills an EndmillTool, hands it to
 * Helpers.ToolGenerator.GenerateBallnose and wraps the result as the single output. Each menu
 * change records an undo event first and then expires the solution, so the new default takes
 * effect at once.
 */
using System;
using Grasshopper.Kernel;
using TordeTro.Parameters;
using Rhino.Geometry;
using System.Windows.Forms;

namespace TordeTro.Tools
{
    public class BallnoseEndmillComponent : GH_Component
    {
        /// <summary>
        /// Menu-editable defaults used when the matching optional input is empty. Read keeps flutes
        /// and tool number at least 1 and the name non-blank, and Reset Defaults restores exactly
        /// these initial values.
        /// </summary>
        private int _defFlutes = 2;
        private string _defName = "Ballnose";
        private ToolMaterial _defToolMaterial = ToolMaterial.Carbide;
        private ToolCoating  _defToolCoating  = ToolCoating.Uncoated;
        private int _defToolNumber = 1;
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public BallnoseEndmillComponent()
          : base("Ballnose Endmill", "Ballnose",
                 "Creates a Ballnose Endmill tool object (geometry + metadata). Optional inputs can override per-tool setup (stickout, helix, limits).",
                 "TordeTro", "Milling") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Required
            p.AddNumberParameter("Diameter (mm)", "D", "Cutter diameter (mm)", GH_ParamAccess.item, 6.0);
            p.AddNumberParameter("Length (mm)",   "L", "Overall cutting length (mm)", GH_ParamAccess.item, 30.0);

            // Optional – now also editable from the right-click menu defaults
            p.AddIntegerParameter("Flutes", "F", "Number of flutes (optional — defaults to menu setting)", GH_ParamAccess.item);
            p.AddTextParameter("Name", "N", "Tool name/label (optional — defaults to menu setting)", GH_ParamAccess.item);
            p.AddTextParameter("Tool Material", "TM", "HSS | Carbide | Cobalt (optional — defaults to menu)", GH_ParamAccess.item);
            p.AddTextParameter("Coating", "TC", "Uncoated | TiN | TiAlN | AlTiN | ZrN | DLC | Diamond (optional — defaults to menu)", GH_ParamAccess.item);
            p.AddNumberParameter("StickOut (mm)", "SO", "Stickout from collet (optional; affects rigidity derate elsewhere)", GH_ParamAccess.item);
            p.AddNumberParameter("Helix (deg)", "HX", "Helix angle in degrees (optional)", GH_ParamAccess.item);

            p.AddIntegerParameter("Tool #", "T#", "Tool number for post/CAM (optional — defaults to menu setting)", GH_ParamAccess.item);
            p.AddNumberParameter("Max RPM", "MaxRPM", "Machine/tool limit (optional)", GH_ParamAccess.item);
            p.AddNumberParameter("Max Feed (mm/min)", "MaxF", "Machine/tool limit (optional, mm/min)", GH_ParamAccess.item);

            // Indices 0 and 1 stay required, with defaults of 6 and 30. Every later input, 2
            // through 10, becomes optional, so an unconnected one leaves its local at the menu
            // default or NaN.
            for (int i = 2; i < p.ParamCount; i++)
                p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddParameter(new Param_EndmillTool(), "Tool", "Tool", "Generated Ballnose Endmill Tool", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Diameter and length must be readable; if either GetData fails, the solve ends with
            // no output.
            double D = 0, L = 0;
            if (!DA.GetData(0, ref D)) return;
            if (!DA.GetData(1, ref L)) return;

            // Menu defaults are loaded first because GetData leaves the variable untouched when an
            // optional input has no data, so those defaults act as the fallback.
            int F = _defFlutes;
            string Name = _defName;
            string Matstr = null, Coatstr = null;
            // NaN marks a value that was not supplied, for the four fields that have no menu
            // default. Only non-NaN values are copied onto the tool below.
            double SOmm = double.NaN, HelixDeg = double.NaN;

            int toolNo = _defToolNumber;
            double maxRPM = double.NaN, maxFeed = double.NaN;


            // optional inputs
            DA.GetData(2, ref F);
            DA.GetData(3, ref Name);
            DA.GetData(4, ref Matstr);
            DA.GetData(5, ref Coatstr);
            DA.GetData(6, ref SOmm);
            DA.GetData(7, ref HelixDeg);
            DA.GetData(8, ref toolNo);
            DA.GetData(9, ref maxRPM);
            DA.GetData(10, ref maxFeed);

            var tm = _defToolMaterial;
            var tc = _defToolCoating;
            // Material or coating text that is blank or is not an enum name keeps the menu default
            // without any warning. Names match ignoring case, so "carbide" parses to Carbide.
            if (!string.IsNullOrWhiteSpace(Matstr) && Enum.TryParse<ToolMaterial>(Matstr, true, out var parsedM)) tm = parsedM;
            if (!string.IsNullOrWhiteSpace(Coatstr) && Enum.TryParse<ToolCoating>(Coatstr, true, out var parsedC)) tc = parsedC;

            // Clamps keep the geometry positive: diameter at least 0.01, length at least 1, and
            // flutes and tool number at least 1. For example, D = 0 becomes 0.01 and F = 0 becomes
            // 1. A whitespace name input falls back to the menu default name.
            var tool = new EndmillTool
            {
                ToolType = EndmillToolType.Ballnose,
                Name = string.IsNullOrWhiteSpace(Name) ? _defName : Name,
                Diameter = Math.Max(0.01, D),
                Length = Math.Max(1.0, L),
                FluteCount = Math.Max(1, F),
                ToolMaterial = tm,
                ToolCoating = tc,
                ToolNumber = Math.Max(1, toolNo)
            };

            // Stickout is capped at the clamped tool length, then floored at 0.5. With L = 30, SO
            // = 50 gives 30 and SO = 0.2 gives 0.5. Helix passes through unclamped, and the two
            // limits are floored at 1.
            if (!double.IsNaN(SOmm)) tool.StickOut = Math.Max(0.5, Math.Min(tool.Length, SOmm));
            if (!double.IsNaN(HelixDeg)) tool.HelixAngle = HelixDeg;
            if (!double.IsNaN(maxRPM)) tool.MaxRPM = Math.Max(1.0, maxRPM);
            if (!double.IsNaN(maxFeed)) tool.MaxFeed = Math.Max(1.0, maxFeed);

            try
            {
                // The generator receives the fully populated tool, so every field is assigned
                // before this call. On any exception an error message is shown and nothing is
                // output.
                Helpers.ToolGenerator.GenerateBallnose(tool);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to generate ballnose geometry: " + ex.Message);
                return;
            }

            DA.SetData(0, new GH_EndmillTool(tool));
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Only the five menu defaults are persisted, with enums stored as their names so Read
            // can parse them back. A null name is written as "Ballnose". The base call then writes
            // the component's standard state.
            writer.SetInt32("DefFlutes", _defFlutes);
            writer.SetString("DefName", _defName ?? "Ballnose");
            writer.SetInt32("DefToolNumber", _defToolNumber);
            writer.SetString("DefToolMaterial", _defToolMaterial.ToString());
            writer.SetString("DefToolCoating", _defToolCoating.ToString());
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Each key is read only when present, so files without these entries keep the current
            // field values. The integers are floored at 1 and a blank name reverts to "Ballnose".
            int i = _defFlutes; if (reader.ItemExists("DefFlutes")) reader.TryGetInt32("DefFlutes", ref i); _defFlutes = Math.Max(1, i);
            i = _defToolNumber; if (reader.ItemExists("DefToolNumber")) reader.TryGetInt32("DefToolNumber", ref i); _defToolNumber = Math.Max(1, i);
            string s = _defName; if (reader.ItemExists("DefName")) reader.TryGetString("DefName", ref s); _defName = string.IsNullOrWhiteSpace(s) ? "Ballnose" : s;
            // An enum name that no longer parses leaves the current default in place instead of
            // failing the read.
            s = _defToolMaterial.ToString(); if (reader.ItemExists("DefToolMaterial") && reader.TryGetString("DefToolMaterial", ref s) && Enum.TryParse<ToolMaterial>(s, true, out var m)) _defToolMaterial = m;
            s = _defToolCoating.ToString();  if (reader.ItemExists("DefToolCoating")  && reader.TryGetString("DefToolCoating", ref s)  && Enum.TryParse<ToolCoating>(s, true, out var c)) _defToolCoating = c;
            return base.Read(reader);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            // Read-only info line
            Menu_AppendItem(menu, $"Defaults →  Name: {_defName} | Flutes: {_defFlutes} | T#: {_defToolNumber}", null, false, false);
            Menu_AppendItem(menu, $"Material: {_defToolMaterial} | Coating: {_defToolCoating}", null, false, false);
            Menu_AppendSeparator(menu);

            var names = new[] { "Ballnose", "Finisher", "Rougher", "Alu", "Wood", "Plastic" };
            var sub1 = Menu_AppendItem(menu, "Set Default Name");
            // Each foreach iteration has its own variable, so every lambda captures its own
            // choice. The checkmark appears on the entry equal to the current default.
            foreach (var nm in names)
                Menu_AppendItem(sub1.DropDown, nm, (s, e) => { RecordUndoEvent("Set Default Name"); _defName = nm; ExpireSolution(true); }, true, _defName == nm);

            var sub2 = Menu_AppendItem(menu, "Set Default Flutes");
            foreach (var f in new[] { 1, 2, 3, 4, 5, 6 })
                Menu_AppendItem(sub2.DropDown, f.ToString(), (s, e) => { RecordUndoEvent("Set Default Flutes"); _defFlutes = f; ExpireSolution(true); }, true, _defFlutes == f);

            var sub3 = Menu_AppendItem(menu, "Set Default Tool #");
            foreach (var tnum in new[] { 1, 2, 3, 4, 5, 6, 10, 20 })
                Menu_AppendItem(sub3.DropDown, $"T{tnum}", (s, e) => { RecordUndoEvent("Set Default Tool #"); _defToolNumber = tnum; ExpireSolution(true); }, true, _defToolNumber == tnum);

            var sub4 = Menu_AppendItem(menu, "Set Default Tool Material");
            // Material and coating choices are listed from the enum values themselves, so every
            // enum member appears without editing this menu.
            foreach (ToolMaterial m in Enum.GetValues(typeof(ToolMaterial)))
                Menu_AppendItem(sub4.DropDown, m.ToString(), (s, e) => { RecordUndoEvent("Set Default Material"); _defToolMaterial = m; ExpireSolution(true); }, true, _defToolMaterial == m);

            var sub5 = Menu_AppendItem(menu, "Set Default Coating");
            foreach (ToolCoating c in Enum.GetValues(typeof(ToolCoating)))
                Menu_AppendItem(sub5.DropDown, c.ToString(), (s, e) => { RecordUndoEvent("Set Default Coating"); _defToolCoating = c; ExpireSolution(true); }, true, _defToolCoating == c);

            Menu_AppendSeparator(menu);
            // Reset restores the same values as the field initialisers. The undo event is recorded
            // before the change so that undo returns the previous defaults.
            Menu_AppendItem(menu, "Reset Defaults", (s, e) =>
            {
                RecordUndoEvent("Reset Defaults");
                _defFlutes = 2; _defName = "Ballnose";
                _defToolMaterial = ToolMaterial.Carbide; _defToolCoating = ToolCoating.Uncoated;
                _defToolNumber = 1;
                ExpireSolution(true);
            });
        }

        public override Guid ComponentGuid => new Guid("977162bc-1208-45d5-8c56-1c1935bd8e27");

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                // The icon is read from an embedded resource on each access; a missing resource
                // gives a null icon instead of an exception.
                using (var s = asm.GetManifestResourceStream("TordeTro.Properties.Ballnose.png"))
                {
                    return (s != null) ? new System.Drawing.Bitmap(s) : null;
                }
            }
        }
    }
}
