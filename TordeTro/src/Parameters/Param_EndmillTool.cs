/*
 * Grasshopper persistent parameter that holds endmill tool definitions and lets the user edit them
 * from the right-click menu, since both prompt methods decline interactive picking. The Tool
 * property is the one access point: it reads the first stored item and seeds a default tool when
 * nothing is stored yet. AppendAdditionalMenuItems builds every submenu from a snapshot of that
 * tool, so the checks and labels reflect its state when the menu opened, and type-specific
 * submenus appear only for the matching tool type. Each menu handler passes a small mutation to
 * UpdateTool, which works on a duplicate, clamps and tidies the fields, records undo and stores
 * the result back through Tool.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using TordeTro.Tools;

namespace TordeTro.Parameters
{
    public class Param_EndmillTool : GH_PersistentParam<GH_EndmillTool>
    {
        public override GH_Exposure Exposure => GH_Exposure.primary;

        public Param_EndmillTool()
            : base("Endmill Tool", "Tool", "Endmill definition (type, diameter, flutes, material, coating, etc.)", "TordeTro", "Milling") { }

        /// <summary>
        /// Grasshopper identifies this object type by this GUID in saved documents, so changing it
        /// stops existing files from resolving the parameter.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4a16d8f6-6e6b-4c7a-8c4e-3f7e4e2d2b10");

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Looks up an embedded manifest resource by its full name; a missing resource
                // yields a null stream and the null return, so Grasshopper draws its own icon.
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var name = "TordeTro.Properties.EndmillParam.png"; // Provide png resource; fallback handles missing resources gracefully
                using (var s = asm.GetManifestResourceStream(name))
                {
                    if (s != null)
                        return new System.Drawing.Bitmap(s);
                }
                return null; // Use default icon if no resource is found.
            }
        }

        protected override GH_GetterResult Prompt_Singular(ref GH_EndmillTool value)
        {
            // Returning cancel makes the Set One commands do nothing; values come from wires,
            // persistent data or the context menu.
            return GH_GetterResult.cancel; // No interactive UI for now
        }

        protected override GH_GetterResult Prompt_Plural(ref List<GH_EndmillTool> values)
        {
            return GH_GetterResult.cancel; // No interactive UI for now
        }

        /// <summary>
        /// Grasshopper calls this when it needs an empty instance of the goo type, for example
        /// while reading persistent data.
        /// </summary>
        protected override GH_EndmillTool InstantiateT()
        {
            return new GH_EndmillTool();
        }

        // Convenience methods
        public EndmillTool Tool
        {
            get
            {
                if (PersistentDataCount == 0)
                {
                    // Reading Tool with no persistent data also stores a default tool, so the
                    // getter changes state; later reads return that same stored instance.
                    var def = new GH_EndmillTool();
                    PersistentData.Clear();
                    PersistentData.Append(def);
                    return def.Value;
                }

                // Only the first item of the first branch counts; any further items or branches
                // are ignored, and a non-endmill item gives null.
                return (PersistentData.get_Branch(0)[0] as GH_EndmillTool)?.Value;
            }
            set
            {
                PersistentData.Clear();
                // A duplicate is stored, so later changes to the caller's object do not reach the
                // stored tool.
                PersistentData.Append(new GH_EndmillTool(value?.Duplicate()));
                ExpireSolution(true);
            }
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);

            // t is a snapshot used only for labels, check marks and a few handlers below; handlers
            // otherwise edit a fresh duplicate inside UpdateTool.
            var t = Tool ?? new EndmillTool();
            // Info (disabled) row
            GH_DocumentObject.Menu_AppendItem(menu, $"Current: {new GH_EndmillTool(t)}", null, false);
            GH_DocumentObject.Menu_AppendSeparator(menu);

            // Type
            var mnuType = GH_DocumentObject.Menu_AppendItem(menu, $"Type: {t.ToolType}");
            foreach (EndmillToolType tt in Enum.GetValues(typeof(EndmillToolType)))
            {
                // Each foreach pass declares a new tt, so every lambda captures its own enum value
                // rather than the last one in the loop.
                GH_DocumentObject.Menu_AppendItem(mnuType.DropDown, tt.ToString(), (s, e) => UpdateTool(tool => tool.ToolType = tt), true, t.ToolType == tt);
            }

            // Material
            var mnuMat = GH_DocumentObject.Menu_AppendItem(menu, $"Material: {t.ToolMaterial}");
            foreach (ToolMaterial m in Enum.GetValues(typeof(ToolMaterial)))
            {
                GH_DocumentObject.Menu_AppendItem(mnuMat.DropDown, m.ToString(), (s, e) => UpdateTool(tool => tool.ToolMaterial = m), true, t.ToolMaterial == m);
            }

            // Coating
            var mnuCoating = GH_DocumentObject.Menu_AppendItem(menu, $"Coating: {t.ToolCoating}");
            foreach (ToolCoating c in Enum.GetValues(typeof(ToolCoating)))
            {
                GH_DocumentObject.Menu_AppendItem(mnuCoating.DropDown, c.ToString(), (s, e) => UpdateTool(tool => tool.ToolCoating = c), true, t.ToolCoating == c);
            }

            // Flutes
            var mnuFlutes = GH_DocumentObject.Menu_AppendItem(menu, $"Flutes: {t.FluteCount}");
            // The menu offers 1 to 6 flutes, while UpdateTool accepts up to 8, so a value of 7 or
            // 8 set elsewhere stays valid but shows no check.
            foreach (var fc in new[] { 1, 2, 3, 4, 5, 6 })
            {
                GH_DocumentObject.Menu_AppendItem(mnuFlutes.DropDown, fc.ToString(), (s, e) => UpdateTool(tool => tool.FluteCount = fc), true, t.FluteCount == fc);
            }

            // Diameter
            var mnuDia = GH_DocumentObject.Menu_AppendItem(menu, $"Diameter: {t.Diameter:0.###} mm");
            foreach (var d in new (string label, double value)[]
            {
                ("3.175 mm (1/8\")", 3.175), ("6.35 mm (1/4\")", 6.35), ("3.0 mm", 3.0), ("4.0 mm", 4.0), ("6.0 mm", 6.0), ("8.0 mm", 8.0), ("10.0 mm", 10.0)
            })
            {
                // Doubles are compared with a 1e-6 tolerance, so a diameter of 6.35 read back from
                // storage still checks the 6.35 mm entry.
                GH_DocumentObject.Menu_AppendItem(mnuDia.DropDown, d.label, (s, e) => UpdateTool(tool => tool.Diameter = d.value), true, Math.Abs(t.Diameter - d.value) < 1e-6);
            }
            GH_DocumentObject.Menu_AppendSeparator(mnuDia.DropDown);
            GH_DocumentObject.Menu_AppendItem(mnuDia.DropDown, "Diameter +0.5 mm", (s, e) => UpdateTool(tool => tool.Diameter += 0.5));
            // The lower bound keeps the diameter positive: 0.3 minus 0.5 gives -0.2, which becomes
            // 0.01; UpdateTool applies the same floor again.
            GH_DocumentObject.Menu_AppendItem(mnuDia.DropDown, "Diameter -0.5 mm", (s, e) => UpdateTool(tool => tool.Diameter = Math.Max(0.01, tool.Diameter - 0.5)));

            // Length
            var mnuLen = GH_DocumentObject.Menu_AppendItem(menu, $"Length: {t.Length:0.###} mm");
            foreach (var L in new[] { 20.0, 30.0, 40.0, 50.0 })
            {
                GH_DocumentObject.Menu_AppendItem(mnuLen.DropDown, $"{L:0} mm", (s, e) => UpdateTool(tool => tool.Length = L), true, Math.Abs(t.Length - L) < 1e-6);
            }
            GH_DocumentObject.Menu_AppendSeparator(mnuLen.DropDown);
            GH_DocumentObject.Menu_AppendItem(mnuLen.DropDown, "Length +2 mm", (s, e) => UpdateTool(tool => tool.Length += 2));
            // Length never drops below 1 mm here or in UpdateTool, and StickOut is later clamped
            // to at most this length.
            GH_DocumentObject.Menu_AppendItem(mnuLen.DropDown, "Length -2 mm", (s, e) => UpdateTool(tool => tool.Length = Math.Max(1, tool.Length - 2)));

            // Stick-out
            string stickOutTxt = t.StickOut.HasValue ? t.StickOut.Value.ToString("0.###") : "unset";
            var mnuStick = GH_DocumentObject.Menu_AppendItem(menu, $"StickOut: {stickOutTxt} mm");
            foreach (var S in new[] { 10.0, 15.0, 20.0, 25.0, 30.0 })
            {
                GH_DocumentObject.Menu_AppendItem(mnuStick.DropDown, $"{S:0} mm", (s, e) => UpdateTool(tool => tool.StickOut = S), true, t.StickOut.HasValue && Math.Abs(t.StickOut.Value - S) < 1e-6);
            }
            GH_DocumentObject.Menu_AppendSeparator(mnuStick.DropDown);
            // The step uses the snapshot t rather than the tool passed in, treating an unset value
            // as 10 mm, so unset plus 1 gives 11; UpdateTool then clamps it to the range 0.5 to
            // Length, so with Length 30 a StickOut of 30 stays 30.
            GH_DocumentObject.Menu_AppendItem(mnuStick.DropDown, "StickOut +1 mm", (s, e) => UpdateTool(tool => tool.StickOut = (t.StickOut ?? 10.0) + 1));
            GH_DocumentObject.Menu_AppendItem(mnuStick.DropDown, "StickOut -1 mm", (s, e) => UpdateTool(tool => tool.StickOut = Math.Max(0.5, (t.StickOut ?? 10.0) - 1)));
            // Setting null means no stick-out is specified; UpdateTool only clamps StickOut when
            // it has a value.
            GH_DocumentObject.Menu_AppendItem(mnuStick.DropDown, "Clear StickOut", (s, e) => UpdateTool(tool => tool.StickOut = null));

            // Helix angle
            string helixTxt = t.HelixAngle.HasValue ? t.HelixAngle.Value.ToString("0.#") + "°" : "unset";
            var mnuHelix = GH_DocumentObject.Menu_AppendItem(menu, $"Helix: {helixTxt}");
            foreach (var A in new[] { 20.0, 30.0, 35.0, 45.0 })
            {
                GH_DocumentObject.Menu_AppendItem(mnuHelix.DropDown, $"{A:0.#}°", (s, e) => UpdateTool(tool => tool.HelixAngle = A), true, t.HelixAngle.HasValue && Math.Abs(t.HelixAngle.Value - A) < 1e-6);
            }
            GH_DocumentObject.Menu_AppendItem(mnuHelix.DropDown, "Clear Helix", (s, e) => UpdateTool(tool => tool.HelixAngle = null));

            // Type-dependent geometry
            if (t.ToolType == EndmillToolType.Bullnose)
            {
                string filletTxt = t.Fillet.HasValue ? t.Fillet.Value.ToString("0.###") + " mm" : "unset";
                var mnuFillet = GH_DocumentObject.Menu_AppendItem(menu, "Corner Radius: " + filletTxt);
                foreach (var R in new[] { 0.5, 1.0, 2.0 })
                {
                    GH_DocumentObject.Menu_AppendItem(mnuFillet.DropDown, $"{R:0.###} mm", (s, e) => UpdateTool(tool => tool.Fillet = R), true, t.Fillet.HasValue && Math.Abs(t.Fillet.Value - R) < 1e-6);
                }
                // Clearing leaves Fillet null, which UpdateTool keeps as is because the type is
                // still Bullnose.
                GH_DocumentObject.Menu_AppendItem(mnuFillet.DropDown, "Clear Radius", (s, e) => UpdateTool(tool => tool.Fillet = null));
            }
            else if (t.ToolType == EndmillToolType.Chamfer)
            {
                string angleTxt = t.ChamferAngle.HasValue ? t.ChamferAngle.Value.ToString("0.#") + "°" : "unset";
                var mnuAngle = GH_DocumentObject.Menu_AppendItem(menu, "Chamfer Angle: " + angleTxt);
                foreach (var A in new[] { 60.0, 90.0 })
                {
                    GH_DocumentObject.Menu_AppendItem(mnuAngle.DropDown, $"{A:0.#}°", (s, e) => UpdateTool(tool => tool.ChamferAngle = A), true, t.ChamferAngle.HasValue && Math.Abs(t.ChamferAngle.Value - A) < 1e-6);
                }
                // Picking 60 or 90 degrees sets the angle directly; UpdateTool applies no range to
                // ChamferAngle.
                GH_DocumentObject.Menu_AppendItem(mnuAngle.DropDown, "Clear Angle", (s, e) => UpdateTool(tool => tool.ChamferAngle = null));
            }
            else if (t.ToolType == EndmillToolType.Tapered)
            {
                string taperTxt = t.TaperAngleDeg.HasValue ? t.TaperAngleDeg.Value.ToString("0.#") + "°" : "unset";
                var mnuTaper = GH_DocumentObject.Menu_AppendItem(menu, "Taper Angle: " + taperTxt);
                foreach (var A in new[] { 1.0, 2.0, 3.0, 5.0, 7.0, 10.0 })
                {
                    // The menu offers 1 to 10 degrees, while UpdateTool clamps any taper angle to
                    // the range 1 to 60.
                    GH_DocumentObject.Menu_AppendItem(mnuTaper.DropDown, $"{A:0.#}°", (s, e) => UpdateTool(tool => tool.TaperAngleDeg = A), true, t.TaperAngleDeg.HasValue && Math.Abs(t.TaperAngleDeg.Value - A) < 1e-6);
                }
                GH_DocumentObject.Menu_AppendItem(mnuTaper.DropDown, "Clear Angle", (s, e) => UpdateTool(tool => tool.TaperAngleDeg = null));

                // Tip type and sizing
                var tip = t.TipType.GetValueOrDefault();
                var mnuTip = GH_DocumentObject.Menu_AppendItem(menu, $"Tip: {tip}");
                foreach (TaperedTipType tt in Enum.GetValues(typeof(TaperedTipType)))
                {
                    GH_DocumentObject.Menu_AppendItem(mnuTip.DropDown, tt.ToString(), (s, e) => UpdateTool(tool => { tool.TipType = tt; }), true, tip == tt);
                }

                // A ball tip is sized by radius; every other tip type is sized by diameter.
                if (tip == TaperedTipType.Ball)
                {
                    string rTxt = t.TipRadius.HasValue ? t.TipRadius.Value.ToString("0.###") + " mm" : "unset";
                    var mnuR = GH_DocumentObject.Menu_AppendItem(menu, "Ball Tip Radius: " + rTxt);
                    foreach (var R in new[] { 0.25, 0.5, 1.0, 2.0 })
                    {
                        // Choosing a radius also clears TipDiameter, so at most one tip size is
                        // set after this edit.
                        GH_DocumentObject.Menu_AppendItem(mnuR.DropDown, $"{R:0.###} mm", (s, e) => UpdateTool(tool => { tool.TipRadius = R; tool.TipDiameter = null; }), true, t.TipRadius.HasValue && Math.Abs(t.TipRadius.Value - R) < 1e-6);
                    }
                    GH_DocumentObject.Menu_AppendItem(mnuR.DropDown, "Clear Radius", (s, e) => UpdateTool(tool => tool.TipRadius = null));
                }
                else
                {
                    string dTxt = t.TipDiameter.HasValue ? t.TipDiameter.Value.ToString("0.###") + " mm" : "unset";
                    var mnuD = GH_DocumentObject.Menu_AppendItem(menu, "Square Tip Diameter: " + dTxt);
                    foreach (var D in new[] { 0.2, 0.5, 1.0, 2.0 })
                    {
                        // The reverse of the ball case: choosing a diameter clears TipRadius.
                        GH_DocumentObject.Menu_AppendItem(mnuD.DropDown, $"{D:0.###} mm", (s, e) => UpdateTool(tool => { tool.TipDiameter = D; tool.TipRadius = null; }), true, t.TipDiameter.HasValue && Math.Abs(t.TipDiameter.Value - D) < 1e-6);
                    }
                    GH_DocumentObject.Menu_AppendItem(mnuD.DropDown, "Clear Diameter", (s, e) => UpdateTool(tool => tool.TipDiameter = null));
                }
            }

            // Limits
            string maxRpmTxt = t.MaxRPM.HasValue ? t.MaxRPM.Value.ToString("0") : "unset";
            string maxFeedTxt = t.MaxFeed.HasValue ? t.MaxFeed.Value.ToString("0") : "unset";
            // MaxRPM and MaxFeed are whole numbers here, and the Clear entries are checked when no
            // limit is set, so each group always shows its current state.
            var mnuLimits = GH_DocumentObject.Menu_AppendItem(menu, $"Limits — MaxRPM: {maxRpmTxt}, MaxFeed: {maxFeedTxt}");
            foreach (var R in new[] { 12000, 18000, 24000, 30000 })
            {
                GH_DocumentObject.Menu_AppendItem(mnuLimits.DropDown, $"MaxRPM = {R}", (s, e) => UpdateTool(tool => tool.MaxRPM = R), true, t.MaxRPM.HasValue && t.MaxRPM.Value == R);
            }
            GH_DocumentObject.Menu_AppendItem(mnuLimits.DropDown, "Clear MaxRPM", (s, e) => UpdateTool(tool => tool.MaxRPM = null), true, !t.MaxRPM.HasValue);
            foreach (var F in new[] { 2000, 4000, 6000, 8000, 12000 })
            {
                GH_DocumentObject.Menu_AppendItem(mnuLimits.DropDown, $"MaxFeed = {F} mm/min", (s, e) => UpdateTool(tool => tool.MaxFeed = F), true, t.MaxFeed.HasValue && t.MaxFeed.Value == F);
            }
            GH_DocumentObject.Menu_AppendItem(mnuLimits.DropDown, "Clear MaxFeed", (s, e) => UpdateTool(tool => tool.MaxFeed = null), true, !t.MaxFeed.HasValue);

            GH_DocumentObject.Menu_AppendSeparator(menu);

            // Tool number & name
            string nameDisplay = string.IsNullOrWhiteSpace(t.Name) ? "(none)" : t.Name;
            // ToolNumber is shown with a T prefix; the entries set it to one of the listed
            // numbers, and no other value is offered.
            var mnuNumName = GH_DocumentObject.Menu_AppendItem(menu, $"ToolNumber: T{t.ToolNumber}  —  Name: {nameDisplay}");
            foreach (var n in new[] { 1, 2, 3, 4, 5, 6, 10, 20 })
            {
                GH_DocumentObject.Menu_AppendItem(mnuNumName.DropDown, $"Set ToolNumber = {n}", (s, e) => UpdateTool(tool => tool.ToolNumber = n), true, t.ToolNumber == n);
            }
            // Quick names (Miller style)
            var mnuQuick = GH_DocumentObject.Menu_AppendItem(mnuNumName.DropDown, "Quick Names");
            foreach (var nm in new[] { "Finisher", "Rougher", "Alu", "Wood", "Plastic" })
            {
                GH_DocumentObject.Menu_AppendItem(mnuQuick.DropDown, nm, (s, e) => UpdateTool(tool => tool.Name = nm));
            }
            // Clearing stores an empty string rather than null; the label code above shows
            // "(none)" for both.
            GH_DocumentObject.Menu_AppendItem(mnuNumName.DropDown, "Clear Name", (s, e) => UpdateTool(tool => tool.Name = string.Empty), true, string.IsNullOrEmpty(t.Name));

            GH_DocumentObject.Menu_AppendSeparator(menu);

            // Reset all to defaults
            GH_DocumentObject.Menu_AppendItem(menu, "Reset to Defaults", (s, e) => Tool = new GH_EndmillTool().Value);
        }

        /// <summary>
        /// Every context-menu edit goes through here: duplicate, mutate, clamp, drop type-specific
        /// fields, then record an undo event and store.
        /// </summary>
        private void UpdateTool(Action<EndmillTool> mutator)
        {
            // Editing a duplicate leaves the stored tool untouched until the final assignment, so
            // the undo record taken below still holds the previous values.
            var t = (Tool?.Duplicate()) ?? new GH_EndmillTool().Value;
            // The mutator may move a field out of range; the clamps that follow correct it.
            mutator?.Invoke(t);
            // Clamp to valid ranges and keep values coherent
            t.Diameter = Math.Max(0.01, t.Diameter);
            t.Length = Math.Max(1.0, t.Length);
            // Length is clamped first, so StickOut is bounded by the final length: with Length 20
            // and StickOut 25, StickOut becomes 20.
            if (t.StickOut.HasValue) t.StickOut = Math.Max(0.5, Math.Min(t.Length, t.StickOut.Value));
            // The flute count is kept between 1 and 8, so any value outside that range is pulled
            // to the nearest end.
            t.FluteCount = Math.Max(1, Math.Min(8, t.FluteCount));

            // Remove or reset type-specific fields when not applicable
            if (t.ToolType != EndmillToolType.Bullnose)
                t.Fillet = null;
            // Changing the type drops the fields that belong to the old type; for example,
            // switching away from Bullnose clears the fillet radius.
            if (t.ToolType != EndmillToolType.Chamfer)
                t.ChamferAngle = null;
            if (t.ToolType != EndmillToolType.Tapered)
            {
                t.TaperAngleDeg = null;
                t.TipType = null;
                t.TipRadius = null;
                t.TipDiameter = null;
            }
            // Runs after the type check, so it only ever clamps a taper angle on a Tapered tool.
            if (t.TaperAngleDeg.HasValue)
                t.TaperAngleDeg = Math.Max(1.0, Math.Min(60.0, t.TaperAngleDeg.Value));
            // Tip sizes are only floored at zero; a zero radius or diameter is kept.
            if (t.TipRadius.HasValue)
                t.TipRadius = Math.Max(0.0, t.TipRadius.Value);
            if (t.TipDiameter.HasValue)
                t.TipDiameter = Math.Max(0.0, t.TipDiameter.Value);

            // The undo record is taken before the store, so undo restores the previous tool.
            RecordUndoEvent("Edit Endmill Tool");
            // The assignment goes through the Tool setter, which stores a further duplicate and
            // expires the solution.
            Tool = t;
            ExpireSolution(true);
        }
    }
}
