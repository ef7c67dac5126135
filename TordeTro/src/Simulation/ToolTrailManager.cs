using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace TordeTro.Simulation
{
    /// <summary>
    /// Stores fading trail points for animated visualization.
    /// </summary>
    public class ToolTrailManager
    {
        private readonly List<TrailSegment> _trail = new();
        private readonly double _maxAge = 2.0; // seconds

        public void Add(Point3d pos, Color color, double time)
        {
            _trail.Add(new TrailSegment
            {
                Position = pos,
                BaseColor = color,
                Timestamp = time
            });
        }

        public void CullOld(double currentTime)
        {
            // Removes points older than _maxAge seconds relative to currentTime. A point exactly
            // _maxAge old is kept.
            _trail.RemoveAll(t => currentTime - t.Timestamp > _maxAge);
        }

        public void Clear()
        {
            _trail.Clear();
        }

        public IEnumerable<(Point3d, Color)> GetTrailPoints(double time)
        {
            foreach (var seg in _trail)
            {
                double age = time - seg.Timestamp;
                // Alpha falls linearly from 1 at age 0 to 0 at _maxAge. Example: age 0.5 gives
                // 0.75, which maps to alpha 191.
                double alpha = 1.0 - (age / _maxAge);
                if (alpha > 1.0) alpha = 1.0;

                // This also skips expired points that CullOld has not removed yet. A time earlier
                // than the timestamp gives alpha > 1, which is clamped to 1 above.
                if (alpha <= 0) continue;

                yield return (
                    seg.Position,
                    Color.FromArgb((int)(alpha * 255), seg.BaseColor)
                );
            }
        }

        private struct TrailSegment
        {
            public Point3d Position;
            public Color BaseColor;
            public double Timestamp;

            public double Age(double currentTime) => currentTime - Timestamp;
        }
    }
}
