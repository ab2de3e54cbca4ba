using System;
using System.IO;
using System.Reflection;
using WebRtc.NET.Utils;

namespace LormeLix
{
    /// <summary>
    /// Writes the hook DLLs that the program carries as embedded resources (named
    /// "LormeLix.Hooks.&lt;file&gt;.dll") into the program's folder, each only when no file of that name
    /// is there yet.
    /// </summary>
    public static class HookDllLoader
    {
        private const string ResourcePrefix = "LormeLix.Hooks.";

        public static void Extract()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal) || !name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string path = Path.Combine(AppContext.BaseDirectory, name.Substring(ResourcePrefix.Length));
                if (File.Exists(path))
                {
                    continue;
                }

                Log.srvlog.Info($"[HookDllLoader.Extract] Write {path}");
                using (Stream resource = assembly.GetManifestResourceStream(name))
                using (FileStream file = File.Create(path))
                {
                    resource.CopyTo(file);
                }
            }
        }
    }
}
