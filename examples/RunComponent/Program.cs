// The start: loads TordeTro.dll into the stand-in Grasshopper host, lists its components, or places,
// wires and solves components given on the command line and prints their outputs and messages.
//   RunComponent                                   list every registered component
//   RunComponent NAME|SUBCATEGORY/NAME Input=value ... [menu=A>B] [click=x,y] [-- NAME2 Input=@1.Output ...] [doc=PATH]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace RunComponent
{
    public class Runner
    {
        /// <summary>
        /// Static, so every Runner in the process shares one load of the plug-in; loading again
        /// would make the component server refuse each object as a duplicate GUID and fill its
        /// LoadErrors.
        /// </summary>
        private static bool s_loaded;
        /// <summary>
        /// menu= and click= arguments are queued here instead of run at once, so they act on the
        /// solved document; Solve runs them in the order they were given and then empties the list.
        /// </summary>
        private readonly List<Action> m_actions = new List<Action>();

        public GH_Document Document { get; } = new GH_Document();
        public List<IGH_DocumentObject> Placed { get; } = new List<IGH_DocumentObject>();

        /// <summary>Loads the plug-in beside this program once, as the host does at start-up (one caller at a time).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static GH_ComponentServer Load()
        {
            // The check of s_loaded and the load must happen as one step, or two callers could
            // both see false and load the assembly twice.
            lock (typeof(Runner)) // tests of several classes start at once
            {
                if (!s_loaded)
                {
                    var dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TordeTro.dll");
                    Instances.ComponentServer.LoadAssembly(Assembly.LoadFrom(dll));
                    s_loaded = true;
                }
            }
            return Instances.ComponentServer;
        }

        /// <summary>Places an object by name or nickname and takes its Input=value, menu= and click= arguments.</summary>
        public IGH_DocumentObject Place(string name, params string[] args)
        {
            // "SubCategory/Name" picks one of two objects that share a name and nickname (a component and its parameter).
            var proxy = Load().ObjectProxies.FirstOrDefault(p => p.Desc.SubCategory + "/" + p.Desc.Name == name)
                ?? Load().FindObjectByName(name, true, true) ?? throw new ArgumentException("No component named " + name);
            // Each call makes a new object from the proxy, so placing the same name twice gives
            // two independent objects.
            var obj = proxy.CreateInstance();
            Document.AddObject(obj, false);
            Placed.Add(obj);
            foreach (var arg in args)
            {
                // Splits at the first '=' only, so a value may itself hold '=': "Text=a=b" gives
                // key "Text" and value "a=b".
                int eq = arg.IndexOf('=');
                if (eq < 0) throw new ArgumentException("Expected Input=value: " + arg);
                string key = arg.Substring(0, eq), value = arg.Substring(eq + 1);
                // menu and click are deferred to Solve; doc applies at once, setting the document
                // path and naming the active Rhino document after the file, so "doc=jobs/part.gh"
                // names it "part.gh"; any other key is an input name or nickname.
                if (key == "menu") m_actions.Add(() => ClickMenu(obj, value));
                else if (key == "click") m_actions.Add(() => Click(obj, value));
                else if (key == "doc") { Document.FilePath = value; Rhino.RhinoDoc.ActiveDoc.Name = Path.GetFileName(value); }
                else SetInput(Input(obj, key), value);
            }
            return obj;
        }

        /// <summary>Solves the document, then clicks the menus and canvas points asked for, in order.</summary>
        public void Solve()
        {
            // Solves before the queued actions run, so menus and clicks see computed outputs; if
            // they change the object, the printed report reflects it without a further solve here.
            Document.NewSolution(true);
            foreach (var action in m_actions) action();
            m_actions.Clear();
        }

        /// <summary>
        /// A lone parameter object has no input list of its own, so it stands as its own single
        /// input; Output treats it the same way.
        /// </summary>
        public static IGH_Param Input(IGH_DocumentObject obj, string name) => Find(obj is GH_Component c ? c.Params.Input : new List<IGH_Param> { (IGH_Param)obj }, name);
        public static IGH_Param Output(IGH_DocumentObject obj, string name) => Find(obj is GH_Component c ? c.Params.Output : new List<IGH_Param> { (IGH_Param)obj }, name);

        /// <summary>
        /// An exact Name match anywhere in the list wins over a NickName match; if neither matches,
        /// the error lists every available name.
        /// </summary>
        private static IGH_Param Find(List<IGH_Param> list, string name) =>
            list.FirstOrDefault(p => p.Name == name) ?? list.FirstOrDefault(p => p.NickName == name)
            ?? throw new ArgumentException($"No parameter {name}; have: {string.Join(", ", list.Select(p => p.Name))}");

        private void SetInput(IGH_Param param, string text)
        {
            // A wire: for "@2.Curve" the dot is at index 2, so Placed[1] (the second object
            // placed) is looked up and its output "Curve" becomes a source. SetInput runs while
            // Place is still running, so only objects placed earlier can be referenced.
            if (text.StartsWith("@"))
            {
                int dot = text.IndexOf('.');
                var source = Placed[int.Parse(text.Substring(1, dot - 1)) - 1];
                param.AddSource(Output(source, text.Substring(dot + 1)));
                return;
            }
            // '|' separates several values, so "1|2|3" gives three doubles. Text parameters keep
            // each piece as it is, so "3" stays the string "3" and is not parsed as a number.
            var values = text.Split('|').Select(v => param.Type == typeof(GH_String) ? v : ParseValue(v)).ToArray();
            // The method is found by name through reflection, and the whole array is passed as its
            // single argument. A parameter without a public SetPersistentData can only be fed by a
            // wire.
            var method = param.GetType().GetMethod("SetPersistentData") ?? throw new ArgumentException(param.Name + " takes no typed value; wire it");
            method.Invoke(param, new object[] { values });
        }

        /// <summary>Numbers, true/false, points x,y,z, polylines x,y,z;x,y,z;..., line:x,y,z;x,y,z, box:x0,y0,z0,x1,y1,z1, else text.</summary>
        public static object ParseValue(string text)
        {
            // Tried first and with the invariant culture, so "1.5" is a number on any machine.
            // NumberStyles.Float allows no group separators, so "1,2,3" fails here and falls
            // through to the point case.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            if (bool.TryParse(text, out var b)) return b;
            if (text.StartsWith("line:"))
            {
                // Two ';'-separated ends, each x,y,z: "line:0,0,0;10,0,0" is a 10-unit line along
                // X.
                var ends = text.Substring(5).Split(';').Select(Numbers).ToList();
                return new LineCurve(new Point3d(ends[0][0], ends[0][1], ends[0][2]), new Point3d(ends[1][0], ends[1][1], ends[1][2]));
            }
            if (text.StartsWith("box:"))
            {
                var c = Numbers(text.Substring(4));
                return Brep.CreateFromBox(new BoundingBox(new Point3d(c[0], c[1], c[2]), new Point3d(c[3], c[4], c[5])));
            }
            // Every ';'-separated piece must be exactly three numbers. "5,5,0" gives one Point3d
            // and "0,0,0;1,0,0;1,1,0" gives a three-point polyline, while "1,2" or "a,b,c" are
            // returned as text.
            var points = text.Split(';').Select(Numbers).ToList();
            if (points.All(p => p != null && p.Length == 3))
            {
                var pts = points.Select(p => new Point3d(p[0], p[1], p[2])).ToList();
                return pts.Count == 1 ? (object)pts[0] : new PolylineCurve(pts);
            }
            return text;
        }

        /// <summary>
        /// Returns null on the first piece that is not a number; ParseValue relies on this to
        /// reject a piece as a point.
        /// </summary>
        private static double[] Numbers(string text)
        {
            var parts = text.Split(',');
            var result = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out result[i])) return null;
            return result;
        }

        /// <summary>Opens the object's context menu and clicks the item at path "Item>Sub item" (exact text, else its start).</summary>
        public static void ClickMenu(IGH_DocumentObject obj, string path)
        {
            // Builds a fresh menu from the object on every call, so its items reflect the object's
            // current state.
            var menu = new ToolStripDropDownMenu();
            obj.AppendMenuItems(menu);
            ToolStripItemCollection items = menu.Items;
            ToolStripMenuItem item = null;
            foreach (var step in path.Split('>'))
            {
                var all = items.OfType<ToolStripMenuItem>().ToList();
                // At each level an exact text match is preferred, then the first item whose text
                // starts with the step; an empty step therefore matches the first item.
                item = all.FirstOrDefault(i => i.Text == step) ?? all.FirstOrDefault(i => i.Text.StartsWith(step))
                    ?? throw new ArgumentException($"No menu item '{step}'; have: {string.Join(" | ", all.Select(i => i.Text))}");
                items = item.DropDownItems;
            }
            // Only the last item on the path is clicked; the items before it are only opened to
            // reach their sub-items.
            item.PerformClick();
        }

        /// <summary>Lays the object out and presses the mouse at a canvas point.</summary>
        public static void Click(IGH_DocumentObject obj, string point)
        {
            // Expects "x,y" in canvas coordinates. Layout runs first so the bounds used to
            // hit-test the press are current.
            var c = Numbers(point);
            obj.Attributes.PerformLayout();
            obj.Attributes.RespondToMouseDown(Instances.ActiveCanvas, new GH_CanvasMouseEvent(new PointF((float)c[0], (float)c[1])));
        }

        public static string Describe(GH_ObjectProxy proxy)
        {
            var o = proxy.Desc;
            string Params(IEnumerable<IGH_Param> ps) => string.Join(", ", ps.Select(p => $"{p.Name} ({p.NickName})"));
            var text = $"{o.Category} / {o.SubCategory} / {o.Name} ({o.NickName})";
            // Only components get their input and output lists; a lone parameter prints just its
            // category line.
            if (o is GH_Component c) text += $"\n    in:  {Params(c.Params.Input)}\n    out: {Params(c.Params.Output)}";
            return text;
        }

        public static string Report(IGH_DocumentObject obj)
        {
            var lines = new List<string> { $"== {obj.Name}" };
            foreach (var p in obj is GH_Component c ? c.Params.Output : new List<IGH_Param> { (IGH_Param)obj })
            {
                var data = p.VolatileData;
                foreach (var path in data.Paths)
                {
                    // The branch path is printed only when the data has more than one branch, so a
                    // single-branch output reads "Curve: ..." and not "Curve {0}: ...".
                    var prefix = data.PathCount > 1 ? $"{p.Name} {path}" : p.Name;
                    foreach (IGH_Goo goo in data.get_Branch(path)) lines.Add($"{prefix}: {goo?.ToString() ?? "<null>"}");
                }
            }
            // Messages are listed errors first, then warnings, then remarks.
            if (obj is GH_ActiveObject a)
                foreach (GH_RuntimeMessageLevel level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                    foreach (var m in a.RuntimeMessages(level)) lines.Add($"[{level}] {m}");
            // Layout is done here so the printed bounds match the object's current parameters.
            obj.Attributes.PerformLayout();
            lines.Add($"(bounds {obj.Attributes.Bounds.X},{obj.Attributes.Bounds.Y},{obj.Attributes.Bounds.Width},{obj.Attributes.Bounds.Height})");
            return string.Join(Environment.NewLine, lines);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var server = Runner.Load();
            // Load errors go to stderr but do not stop the run; the objects that did load can
            // still be listed or placed.
            foreach (var error in server.LoadErrors) Console.Error.WriteLine("load: " + error);
            if (args.Length == 0)
            {
                foreach (var proxy in server.ObjectProxies.OrderBy(p => p.Desc.Category).ThenBy(p => p.Desc.SubCategory).ThenBy(p => p.Desc.Name))
                    Console.WriteLine(Runner.Describe(proxy));
                Console.WriteLine($"{server.ObjectProxies.Count} objects registered");
                return 0;
            }
            var runner = new Runner();
            // One group per object, separated by "--". The first token of a group is the object
            // name and the rest are its arguments. The first group always exists, and empty groups
            // (such as one made by a leading "--") are skipped.
            var groups = new List<List<string>> { new List<string>() };
            foreach (var a in args)
            {
                if (a == "--") groups.Add(new List<string>());
                else groups[groups.Count - 1].Add(a);
            }
            foreach (var g in groups.Where(g => g.Count > 0)) runner.Place(g[0], g.Skip(1).ToArray());
            // Solved once, after every group is placed, so wires to later groups' outputs are
            // already in the document.
            runner.Solve();
            // Reports follow the order of placement. The exit code is 0 even when objects report
            // runtime errors.
            foreach (var obj in runner.Placed) Console.WriteLine(Runner.Report(obj));
            return 0;
        }
    }
}
