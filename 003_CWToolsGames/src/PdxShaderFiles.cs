using System;

namespace CWTools.Games
{
    public static class PdxShaderFiles
    {
        /// <summary>The shader files under root, recursively; none when root does not exist.</summary>
        public static string[] scanShaderRoot(string root)
        {
            throw new NotImplementedException();
        }
    }
}
