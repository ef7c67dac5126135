using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using RunComponent;
using Xunit;

// The host solves on one thread and its document, canvas and Rhino document are shared: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TordeTro.Tests
{
    /// <summary>Places components through the start's Runner, as the host does, and reads what they give.</summary>
    internal static class Host
    {
        /// <summary>Places each component (name followed by its arguments, as on the start's command line) and solves.</summary>
        public static Runner Run(params string[][] components)
        {
            var runner = new Runner();
            foreach (var c in components) runner.Place(c[0], c.Skip(1).ToArray());
            runner.Solve();
            return runner;
        }

        public static string[] C(params string[] nameAndArgs) => nameAndArgs;

        public static List<IGH_Goo> Out(IGH_DocumentObject obj, string output) => Runner.Output(obj, output).VolatileData.AllData(false).ToList();

        public static T Value<T>(IGH_DocumentObject obj, string output)
        {
            GH_Convert.CastGoo(Out(obj, output).Single(), out T value);
            return value;
        }

        /// <summary>Every item of an output, each cast to T.</summary>
        public static List<T> All<T>(IGH_DocumentObject obj, string output) =>
            Out(obj, output).Select(g => { GH_Convert.CastGoo(g, out T value); return value; }).ToList();

        public static string Text(IGH_DocumentObject obj, string output) => Out(obj, output).Single()?.ToString();

        public static IList<string> Messages(IGH_DocumentObject obj, GH_RuntimeMessageLevel level) => ((GH_ActiveObject)obj).RuntimeMessages(level);
    }
}
