// Part of the stand-in for Grasshopper written for this project's callers: what a component's viewport preview is handed.
using Rhino.Display;

namespace Grasshopper.Kernel
{
    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
    }
}
