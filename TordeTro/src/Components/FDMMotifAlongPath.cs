/*
 * Places copies of one motif curve at evenly spaced arc-length stations along each guide curve. At
 * each station a frame is built from the guide tangent and a horizontal sideways axis. The motif
 * is scaled, optionally mirrored, and rotated about world Z at the origin, then mapped from World
 * XY into that frame. Each copy receives the known metadata from its guide and is then tagged with
 * an operation type and its station index. Frames and motifs are output in matching order, one
 * frame per placed motif.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;

namespace TordeTro.Components
{
    /// <summary>
    /// Repeats one drawn motif along guide curves as ordinary deposition curves
    /// with explicit motif metadata for downstream writers.
    /// </summary>
    public class FDMMotifAlongPath : GH_Component
    {
        public FDMMotifAlongPath()
            : base("FDM Motif Along Path", "FDMMotif",
                "Repeats a drawn motif along guide curves as printable decorative deposition gestures.",
                "TordeTro", "FDM")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Guide Curves", "G", "Curves along which the motif is repeated.", GH_ParamAccess.list);
            p.AddCurveParameter("Motif", "M", "Motif curve drawn near World XY origin. X follows the guide; Y moves sideways; Z remains vertical.", GH_ParamAccess.item);
            p.AddNumberParameter("Spacing", "S", "Distance between motif placements.", GH_ParamAccess.item, 5.0);
            p.AddNumberParameter("Scale", "Sc", "Uniform motif scale.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Rotation", "R", "Additional motif rotation around local Z in degrees.", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("Alternate", "Alt", "Mirror every other motif sideways.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Include End", "End", "Place a motif at the end of open guides.", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Motifs", "M", "Placed motif curves.", GH_ParamAccess.list);
            p.AddPlaneParameter("Frames", "F", "Placement frames.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable motif placement summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var guides = new List<Curve>();
            Curve motif = null;
            double spacing = 5.0, scale = 1.0, rotation = 0.0;
            bool alternate = false, includeEnd = true;
            if (!DA.GetDataList(0, guides)) return;
            if (!DA.GetData(1, ref motif) || motif == null) return;
            DA.GetData(2, ref spacing);
            DA.GetData(3, ref scale);
            DA.GetData(4, ref rotation);
            DA.GetData(5, ref alternate);
            DA.GetData(6, ref includeEnd);
            // Clamping to 0.001 prevents zero spacing and zero-size copies. Negative values are
            // clamped too, so a negative scale cannot mirror the motif.
            spacing = Math.Max(0.001, spacing);
            scale = Math.Max(0.001, scale);
            double radians = rotation * Math.PI / 180.0;

            var output = new List<Curve>();
            var frames = new List<Plane>();
            foreach (Curve guide in guides)
            {
                if (guide == null || !guide.IsValid) continue;
                double length = guide.GetLength();
                if (length <= 1e-9) continue;
                // Stations start at length 0 and repeat every spacing. For example, length 12 with
                // spacing 5 gives floor(2.4) + 1 = 3 stations, at 0, 5 and 10.
                int count = Math.Max(1, (int)Math.Floor(length / spacing) + 1);
                // An open guide with leftover length gets one more station, which is clamped to
                // the guide end below: length 12 gains a fourth station at 12. At length 10 the
                // third station already sits on the end, so none is added.
                if (includeEnd && !guide.IsClosed && length - (count - 1) * spacing > 1e-6) count++;
                // On a closed guide, a last station at the full length would fall on the start.
                // Length 20 with spacing 5 gives 5 stations, the last at 20, and this drops the
                // count to 4.
                if (guide.IsClosed && count > 1 && length - (count - 1) * spacing <= 1e-6) count--;
                for (int i = 0; i < count; i++)
                {
                    // Min keeps the added end station from running past the guide length.
                    double targetLength = Math.Min(i * spacing, length);
                    double t;
                    // A station whose length cannot be converted to a parameter is skipped, and it
                    // gets neither a frame nor a motif.
                    if (!guide.LengthParameter(targetLength, out t)) continue;
                    Point3d origin = guide.PointAt(t);
                    Vector3d tangent = guide.TangentAt(t);
                    if (!tangent.Unitize()) tangent = Vector3d.XAxis;
                    // Z cross tangent is the tangent turned 90° about Z, which is horizontal. A
                    // vertical tangent makes it zero, so it falls back to world Y.
                    Vector3d lateral = Vector3d.CrossProduct(Vector3d.ZAxis, tangent);
                    if (!lateral.Unitize()) { lateral = Vector3d.YAxis; }
                    Vector3d normal = Vector3d.CrossProduct(tangent, lateral);
                    if (!normal.Unitize()) normal = Vector3d.ZAxis;
                    var frame = new Plane(origin, tangent, lateral);
                    frames.Add(frame);
                    var placed = motif.DuplicateCurve();
                    // Scale, mirror and rotation act about the world origin while the motif is
                    // still in World XY. They must come before PlaneToPlane; applied afterwards,
                    // they would pivot about the world origin instead of the station.
                    placed.Transform(Transform.Scale(Point3d.Origin, scale));
                    if (alternate && i % 2 == 1)
                        placed.Transform(Transform.Scale(Plane.WorldXY, 1.0, -1.0, 1.0));
                    if (Math.Abs(radians) > 1e-12)
                        placed.Transform(Transform.Rotation(radians, Vector3d.ZAxis, Point3d.Origin));
                    placed.Transform(Transform.PlaneToPlane(Plane.WorldXY, frame));
                    // The two tags are written after CopyKnown, so they are the last values set
                    // for these keys on the copy.
                    FDMCurveMetadata.CopyKnown(guide, placed, false);
                    TrySet(placed, "OperationType", "FDMMotif");
                    // MotifIndex restarts at 0 for each guide, and it still counts stations that
                    // were skipped, so gaps can appear.
                    TrySet(placed, "MotifIndex", i);
                    output.Add(placed);
                }
            }

            DA.SetDataList(0, output);
            DA.SetDataList(1, frames);
            DA.SetData(2,
                $"Guide Curves: {guides.Count}\n" +
                $"Placed Motifs: {output.Count}\n" +
                $"Spacing: {spacing:0.###}\n" +
                $"Scale: {scale:0.###}\n" +
                $"Rotation: {rotation:0.###} deg\n" +
                $"Alternate: {(alternate ? "Yes" : "No")}");
        }

        private static void TrySet(Curve curve, string key, string value)
        {
            try { curve.UserDictionary.Set(key, value); } catch (Exception) { }
        }

        /// <summary>
        /// This int overload is used for MotifIndex; both overloads ignore any exception from the
        /// user dictionary.
        /// </summary>
        private static void TrySet(Curve curve, string key, int value)
        {
            try { curve.UserDictionary.Set(key, value); } catch (Exception) { }
        }

        public override Guid ComponentGuid => new Guid("2D2A43B8-C301-4F43-A392-14D71DFA292D");
        protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("FDMInfill.png");
    }
}
