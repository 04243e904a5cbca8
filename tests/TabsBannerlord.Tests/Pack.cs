/*
 * Reads every .json file directly inside the content folder beside the test binaries into a map
 * from bare file name to text, and builds the ContentDatabase from that map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Tests
{
    /// <summary>The content pack the plug-in ships, read as the plug-in reads it.</summary>
    internal static class Pack
    {
        public static Dictionary<string, string> Files()
        {
            var files = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "content"), "*.json"))
                files[Path.GetFileName(file)] = File.ReadAllText(file);
            return files;
        }

        public static ContentDatabase Load() { return ContentDatabase.Load(Files()); }
    }
}
