// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: document, application and UI.
using System;

namespace Rhino
{
    public enum UnitSystem
    {
        None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5,
        Microinches = 6, Mils = 7, Inches = 8, Feet = 9, Miles = 10,
    }

    /// <summary>The model document: millimetres, absolute tolerance 0.001, angle tolerance 1 degree.</summary>
    public class RhinoDoc : IDisposable
    {
        private static readonly RhinoDoc s_active = new RhinoDoc();

        /// <summary>Never null.</summary>
        public static RhinoDoc ActiveDoc => s_active;

        /// <summary>File name of the document; null for an unsaved one (as here).</summary>
        public string Name { get; set; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceDegrees { get; set; } = 1.0;
        /// <summary>The standard views; Top looks down world Z.</summary>
        public Rhino.Display.ViewTable Views { get; } = new Rhino.Display.ViewTable();
        public double ModelAngleToleranceRadians
        {
            get => RhinoMath.ToRadians(ModelAngleToleranceDegrees);
            set => ModelAngleToleranceDegrees = RhinoMath.ToDegrees(value);
        }

        /// <summary>A document without a window, in millimetres; it holds layers and objects until disposed.</summary>
        public static RhinoDoc CreateHeadless(string templateFileName) => new RhinoDoc();

        private DocObjects.Tables.LayerTable _layers;
        private DocObjects.Tables.ObjectTable _objects;
        public DocObjects.Tables.LayerTable Layers => _layers ?? (_layers = new DocObjects.Tables.LayerTable());
        public DocObjects.Tables.ObjectTable Objects => _objects ?? (_objects = new DocObjects.Tables.ObjectTable());

        /// <summary>Writes the layers and objects to a .dxf file (the one format written here); false for any other extension.</summary>
        public bool WriteFile(string path, FileIO.FileWriteOptions options)
        {
            if (string.IsNullOrWhiteSpace(path) || !string.Equals(System.IO.Path.GetExtension(path), ".dxf", StringComparison.OrdinalIgnoreCase)) return false;
            using (var writer = new System.IO.StreamWriter(path, false, new System.Text.UTF8Encoding(false)))
                DxfWriter.Write(writer, Layers, Objects, ModelUnitSystem);
            return true;
        }

        public void Dispose() { }
    }

    public static class RhinoApp
    {
        /// <summary>Command-line output goes to the standard output.</summary>
        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);

        /// <summary>There is no separate UI thread here: the delegate runs at once.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) => method?.DynamicInvoke(args);

        /// <summary>There is no keyboard here: the event is never raised.</summary>
        public static event EventHandler EscapeKeyPressed { add { } remove { } }
    }
}

namespace Rhino.UI
{
    public static class Dialogs
    {
        /// <summary>No window: the message goes to the command line.</summary>
        public static void ShowMessage(string message, string title) => RhinoApp.WriteLine(title + ": " + message);
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        public static bool RunningOnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
        public static bool RunningOnOSX => Environment.OSVersion.Platform == PlatformID.MacOSX;
    }
}

namespace Rhino.Render.ChangeQueue
{
    /// <summary>Present so that the namespace exists; no member is used.</summary>
    public abstract class ChangeQueue
    {
    }
}
