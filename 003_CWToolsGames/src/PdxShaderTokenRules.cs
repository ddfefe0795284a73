using System;
using static CWTools.Utilities.Position;

namespace CWTools.Games
{
    public static class PdxShaderTokenRules
    {
        /// <summary>The range of the token a packed node stands for, in the given text.</summary>
        public static range rangeForToken(string filepath, string filetext, PdxShaderRuntime.PackedNode packedNode)
        {
            throw new NotImplementedException();
        }
    }
}
