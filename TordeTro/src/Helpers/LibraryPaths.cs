using System;
using System.IO;

namespace TordeTro.Helpers
{
    /// <summary>
    /// Default locations of the JSON libraries: MachineLibrary.json, PostLibrary.json and
    /// ToolLibrary.json in a TordeTro folder under the user's application-data folder. The folder
    /// is created when missing; a missing library file is left to its reader.
    /// </summary>
    public static class LibraryPaths
    {
        public static string GetOrCreateMachineLibraryPath() => GetOrCreate("MachineLibrary.json");

        public static string GetOrCreatePostLibraryPath() => GetOrCreate("PostLibrary.json");

        public static string GetOrCreateToolLibraryPath() => GetOrCreate("ToolLibrary.json");

        private static string GetOrCreate(string fileName)
        {
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(roaming))
                roaming = Path.GetTempPath();

            string folder = Directory.CreateDirectory(Path.Combine(roaming, "TordeTro")).FullName;
            return Path.Combine(folder, fileName);
        }
    }
}
