/*
 * Loads a bitmap embedded in the executing assembly, adding the resource prefix when the name
 * lacks it. It returns null for a blank name, a missing resource or any failure.
 */
using System;
using System.Drawing;
using System.Reflection;

namespace TordeTro.Helpers
{
    public static class IconLoader
    {
        public static Bitmap Load(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return null;

            try
            {
                var asm = Assembly.GetExecutingAssembly();

                // Combine prefix and fileName safely. Accept either "TordeTro.Properties.Icon.png" or "Icon.png".
                string prefix = "TordeTro.Properties.";
                string resourceName = fileName.StartsWith(prefix) ? fileName : prefix + fileName;

                using (var s = asm.GetManifestResourceStream(resourceName))
                {
                    if (s == null)
                        return null;
                    // The bitmap is copied so the returned image no longer depends on the resource
                    // stream, which is disposed when this method returns.
                    using (var tmp = new Bitmap(s))
                        return new Bitmap(tmp);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
