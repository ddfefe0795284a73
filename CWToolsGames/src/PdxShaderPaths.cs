/*
 * Tells whether a path names a shader source by its ending, .shader or .fxh, in any letter case.
 */
using System;
using Microsoft.FSharp.Core;

namespace CWTools.Games
{
    public static class PdxShaderPaths
    {
        public static FSharpFunc<string, bool> isShaderFile { get; } =
            FuncConvert.FromFunc<string, bool>(path =>
                path.EndsWith(".shader", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".fxh", StringComparison.OrdinalIgnoreCase));
    }
}
