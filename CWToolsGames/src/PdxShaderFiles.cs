using System;
using System.IO;
using System.Linq;

namespace CWTools.Games
{
    public static class PdxShaderFiles
    {
        /// <summary>The shader files under root, recursively; none when root does not exist.</summary>
        public static string[] scanShaderRoot(string root)
        {
            if (!Directory.Exists(root)) return Array.Empty<string>();
            return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Where(PdxShaderPaths.isShaderFile.Invoke)
                .OrderBy(path => path, StringComparer.Ordinal)
                .ToArray();
        }
    }
}
