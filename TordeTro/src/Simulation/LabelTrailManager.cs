/*
 * Collects the tool trail as a polyline, plus text dots at chosen positions; both grow as Update
 * is called, and Reset empties them.
 */
using System.Collections.Generic;
using Rhino.Geometry;


namespace TordeTro.Simulation{
    public class LabelTrailManager
    {
        public List<TextDot> StickyLabels { get; private set; } = new();
        public List<Polyline> TrailSegments { get; private set; } = new();

        public void AddTrailPoint(Point3d point)
        {
            if (TrailSegments.Count == 0)
                TrailSegments.Add(new Polyline());

            // Every point goes into the last polyline; the first call, or the first call after
            // Reset, creates it.
            TrailSegments[^1].Add(point);
        }

        public void AddStickyLabel(string text, Point3d location)
        {
            StickyLabels.Add(new TextDot(text, location));
        }

        public void Reset()
        {
            StickyLabels.Clear();
            TrailSegments.Clear();
        }

        public void Update(Point3d position, string? stickyLabel = null)
        {
            AddTrailPoint(position);
            // Labels that are null, empty or whitespace are skipped, but the point is recorded
            // either way.
            if (!string.IsNullOrWhiteSpace(stickyLabel))
            {
                AddStickyLabel(stickyLabel, position);
            }
        }
    }
}
