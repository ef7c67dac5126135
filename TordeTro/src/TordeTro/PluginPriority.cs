using System.Drawing;
using System.Reflection;
using System.IO;
using Grasshopper;
using Grasshopper.Kernel;

namespace TordeTro.TordeTro
{
	/// <summary>
	/// Runs before components load and registers the category short name, symbol and icon.
	/// </summary>
	public class PluginPriority : GH_AssemblyPriority
	{
		public override GH_LoadingInstruction PriorityLoad()
		{
			// The category name here is "TordeTro", while the components register under "Miller
			// Moth".
			Instances.ComponentServer.AddCategoryShortName("TordeTro", "Miller");
			Instances.ComponentServer.AddCategorySymbolName("TordeTro", 'M');

			// Add plugin category icon
			Instances.ComponentServer.AddCategoryIcon("TordeTro", LoadIconFromResource("TordeTro.TordeTro.Properties.TordeTroIcon.png"));

			return GH_LoadingInstruction.Proceed;
		}

		private Bitmap LoadIconFromResource(string resourceName)
		{
			// Get the current assembly and load the icon from the embedded resource
			var assembly = Assembly.GetExecutingAssembly();
			using (Stream stream = assembly.GetManifestResourceStream(resourceName))
			{
				// The resource name must match the embedded resource path, including the doubled
				// namespace.
				return new Bitmap(stream);
			}
		}
	}
}
