// Stand-in for the Grasshopper host: viewport previews. There is no viewport here, so a preview is drawn only when asked for.
using Rhino.Display;

namespace Grasshopper.Kernel
{
    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
    }

    public abstract partial class GH_Component
    {
        /// <summary>Draws the component's wires into a viewport; nothing by default.</summary>
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }

        /// <summary>Asks the viewports to redraw this component's preview; there are none here.</summary>
        public void ExpirePreview(bool redraw) { }
    }
}
