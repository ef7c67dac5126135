using System;
using System.IO;

namespace TordeTro.Helpers
{
    /// <summary>
    /// Default locations of the JSON libraries: MachineLibrary.json, PostLibrary.json and
    /// ToolLibrary.json in a TordeTro folder under the user's application-data folder. The folder,
    /// and an empty library ("[]", which every library reader accepts), are created when missing.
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
            string path = Path.Combine(folder, fileName);
            if (!File.Exists(path))
                File.WriteAllText(path, "[]");
            return path;
        }
    }
}
