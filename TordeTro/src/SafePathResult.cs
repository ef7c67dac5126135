using System.Collections.Generic;
using Rhino.Geometry;

namespace TordeTro
{
    /// <summary>
    /// What SafeheightUtils.Inject gives: the toolpaths with their safe-height travels between them,
    /// and the travels alone in the same order.
    /// </summary>
    public class SafePathResult
    {
        public List<Curve> Combined { get; set; }
        public List<PolylineCurve> Travels { get; set; }
    }
}
