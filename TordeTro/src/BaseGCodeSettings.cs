/*
 * Holds the machine state that BaseGCodeWriter keeps one instance of; the writer sets FeedRate and
 * CurrentPosition and reads SafeHeight when it emits moves.
 */
using Rhino.Geometry;
using System.Text;

namespace TordeTro
{
    public abstract class BaseGCodeSettings
    {
        public bool IncludeHoming { get; set; } = true;
        public double FeedRate { get; set; }
        public CoordinateMode CoordMode { get; set; }
        public PlaneSelection Plane { get; set; }
        public Units Unit { get; set; }
        public Point3d CurrentPosition { get; set; }
        public double SafeHeight { get; set; }
        public StringBuilder GCode { get; set; }
        public abstract BaseGCodeSettings Duplicate();
        public abstract void InitializeGCodeStream();

        /// <summary>
        /// Creates the GCode buffer up front, so subclasses start with an empty buffer rather than
        /// null.
        /// </summary>
        protected BaseGCodeSettings()
        {
            GCode = new StringBuilder();
        }
    }
}
