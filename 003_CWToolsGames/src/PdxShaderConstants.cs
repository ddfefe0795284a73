using Microsoft.FSharp.Collections;

namespace CWTools.Games
{
    /// <summary>Names the shader DSL gives a meaning to; semantic tokens colour them.</summary>
    public static class PdxShaderConstants
    {
        public static FSharpSet<string> StdPropertyNames { get; } = SetModule.Empty<string>();
        public static FSharpSet<string> StdOptionValuePreprocs { get; } = SetModule.Empty<string>();
        public static FSharpSet<string> StdNonParameterPreprocs { get; } = SetModule.Empty<string>();
        public static FSharpSet<string> GigTypes { get; } = SetModule.Empty<string>();
        public static FSharpSet<string> BlockNames { get; } = SetModule.Empty<string>();
        public static FSharpSet<string> EnumValues { get; } = SetModule.Empty<string>();
    }
}
