// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: layers, object
// attributes, the document's layer and object tables, file write options, and the DXF writer behind RhinoDoc.WriteFile.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectPlotColorSource { PlotColorFromLayer = 0, PlotColorFromObject = 1, PlotColorFromDisplay = 2, PlotColorFromParent = 3 }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }

    public class Layer
    {
        public string Name { get; set; }
        public Color Color { get; set; } = Color.Black;
        public Color PlotColor { get; set; } = Color.Black;
        /// <summary>Plot weight in millimetres; 0 is the default weight.</summary>
        public double PlotWeight { get; set; }
    }

    public class ObjectAttributes
    {
        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectPlotColorSource PlotColorSource { get; set; }
        public Color PlotColor { get; set; } = Color.Black;
        public ObjectPlotWeightSource PlotWeightSource { get; set; }
        public double PlotWeight { get; set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> _layers = new List<Layer>();
        public int Count => _layers.Count;
        public Layer this[int index] => _layers[index];

        /// <summary>Index of the new layer; -1 for a missing name or a name already in the table.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrWhiteSpace(layer.Name)) return -1;
            if (_layers.Any(l => string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
            _layers.Add(layer);
            return _layers.Count - 1;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ObjectTable
    {
        internal readonly List<(Guid Id, GeometryBase Geometry, ObjectAttributes Attributes)> Items = new List<(Guid, GeometryBase, ObjectAttributes)>();
        public int Count => Items.Count;

        /// <summary>Adds a copy of the curve; Guid.Empty for an invalid curve.</summary>
        public Guid AddCurve(Curve curve, ObjectAttributes attributes)
        {
            if (curve == null || !curve.IsValid) return Guid.Empty;
            var id = Guid.NewGuid();
            Items.Add((id, curve.DuplicateCurve(), attributes ?? new ObjectAttributes()));
            return id;
        }
    }
}

namespace Rhino.FileIO
{
    public class FileWriteOptions
    {
        public bool IncludeRenderMeshes { get; set; } = true;
        public bool SuppressAllInput { get; set; }
        public bool SuppressDialogBoxes { get; set; }
        public bool WriteUserData { get; set; } = true;
    }
}

namespace Rhino
{
    /// <summary>
    /// Writes a document as ASCII DXF: a LAYER table (colour, true colour, lineweight) and each curve as a 3D
    /// POLYLINE through its sample points, with its layer, colour and lineweight where the attributes take them
    /// from the object.
    /// </summary>
    internal static class DxfWriter
    {
        public static void Write(TextWriter w, DocObjects.Tables.LayerTable layers, DocObjects.Tables.ObjectTable objects, UnitSystem units)
        {
            void G(int code, object value) { w.Write(code.ToString(CultureInfo.InvariantCulture)); w.Write('\n'); w.Write(Convert.ToString(value, CultureInfo.InvariantCulture)); w.Write('\n'); }

            G(0, "SECTION"); G(2, "HEADER");
            G(9, "$ACADVER"); G(1, "AC1015");
            G(9, "$INSUNITS"); G(70, units == UnitSystem.Inches ? 1 : units == UnitSystem.Millimeters ? 4 : 0);
            G(0, "ENDSEC");

            G(0, "SECTION"); G(2, "TABLES");
            G(0, "TABLE"); G(2, "LAYER"); G(70, layers.Count + 1);
            G(0, "LAYER"); G(2, "0"); G(70, 0); G(62, 7); G(6, "CONTINUOUS");
            foreach (var layer in layers)
            {
                G(0, "LAYER"); G(2, layer.Name); G(70, 0); G(62, Aci(layer.Color)); G(420, TrueColor(layer.Color)); G(6, "CONTINUOUS");
                if (layer.PlotWeight > 0) G(370, LineWeight(layer.PlotWeight));
            }
            G(0, "ENDTAB");
            G(0, "ENDSEC");

            G(0, "SECTION"); G(2, "ENTITIES");
            foreach (var item in objects.Items)
            {
                if (!(item.Geometry is Curve curve)) continue;
                var a = item.Attributes;
                string layerName = a.LayerIndex >= 0 && a.LayerIndex < layers.Count ? layers[a.LayerIndex].Name : "0";
                bool closed = curve.IsClosed;
                var pts = closed ? curve.P.Take(curve.P.Length - 1).ToList() : curve.P.ToList();

                G(0, "POLYLINE"); G(8, layerName);
                if (a.ColorSource == ObjectColorSource.ColorFromObject) { G(62, Aci(a.ObjectColor)); G(420, TrueColor(a.ObjectColor)); }
                if (a.PlotWeightSource == ObjectPlotWeightSource.PlotWeightFromObject && a.PlotWeight > 0) G(370, LineWeight(a.PlotWeight));
                G(66, 1); G(10, 0.0); G(20, 0.0); G(30, 0.0); G(70, 8 | (closed ? 1 : 0));
                foreach (var p in pts)
                {
                    G(0, "VERTEX"); G(8, layerName); G(10, p.X); G(20, p.Y); G(30, p.Z); G(70, 32);
                }
                G(0, "SEQEND"); G(8, layerName);
            }
            G(0, "ENDSEC");
            G(0, "EOF");
        }

        private static int TrueColor(Color c) => (c.R << 16) | (c.G << 8) | c.B;

        // Lineweight in hundredths of a millimetre.
        private static int LineWeight(double mm) => (int)Math.Round(mm * 100.0);

        // The nearest of the basic AutoCAD colour indices (1..7).
        private static int Aci(Color c)
        {
            var basic = new[] { (1, 255, 0, 0), (2, 255, 255, 0), (3, 0, 255, 0), (4, 0, 255, 255), (5, 0, 0, 255), (6, 255, 0, 255), (7, 255, 255, 255), (7, 0, 0, 0) };
            return basic.OrderBy(b => Sq(b.Item2 - c.R) + Sq(b.Item3 - c.G) + Sq(b.Item4 - c.B)).First().Item1;
        }

        private static int Sq(int v) => v * v;
    }
}
