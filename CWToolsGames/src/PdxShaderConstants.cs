/*
 * Holds fixed lookup sets of words the shader DSL treats specially, grouped by role so a caller
 * can classify a token with one membership test. Each set is an immutable F# set built once during
 * static initialization and exposed through a get-only property, so every caller shares one
 * instance and none can change it. Matching is exact and case-sensitive: "Point" is in EnumValues
 * but "point" is not. A new word goes into the set whose role it has; putting it in two sets makes
 * both tests succeed for it.
 */
using Microsoft.FSharp.Collections;

namespace CWTools.Games
{
    /// <summary>Names the shader DSL gives a meaning to; semantic tokens colour them.</summary>
    public static class PdxShaderConstants
    {
        /// <summary>
        /// Builds each set for the initializers below. OfArray drops duplicates, so a repeated name
        /// is harmless, but the set's count can then be smaller than the number of arguments, and
        /// calling it with no names gives an empty set.
        /// </summary>
        private static FSharpSet<string> set(params string[] names) => SetModule.OfArray(names);

        /// <summary>The keys of the DSL's properties.</summary>
        public static FSharpSet<string> StdPropertyNames { get; } = set(
            "Input", "Output", "Code", "ConstantBuffers", "Defines", "Index", "Type", "File",
            "BlendEnable", "AlphaTest", "SourceBlend", "DestBlend", "BlendOp", "SourceAlpha", "DestAlpha", "BlendOpAlpha",
            "WriteMask", "DepthEnable", "DepthWriteEnable", "DepthWriteMask", "DepthFunction", "StencilEnable",
            "StencilRef", "FrontStencilFunc", "FrontStencilPassOp", "FillMode", "CullMode", "FrontCCW", "DepthBias",
            "SlopeScaleDepthBias", "MagFilter", "MinFilter", "MipFilter", "SampleModeU", "SampleModeV", "SampleModeW",
            "AddressU", "AddressV", "AddressW", "MaxAnisotropy", "MipMapLodBias", "BorderColor", "Shared");

        /// <summary>Engine defines that carry a value the shader reads.</summary>
        public static FSharpSet<string> StdOptionValuePreprocs { get; } = set(
            "PDX_MAX_LIGHTS", "PDX_NUM_SHADOW_CASCADES", "PDX_SHADOW_QUALITY", "PDX_MSAA_SAMPLES");

        /// <summary>Engine defines that are only tested for presence.</summary>
        public static FSharpSet<string> StdNonParameterPreprocs { get; } = set(
            "PDX_OPENGL", "PDX_DIRECTX_11", "PDX_HLSL", "PDX_GLSL", "PDX_DEBUG", "PIXEL_SHADER", "VERTEX_SHADER",
            "GEOMETRY_SHADER");

        /// <summary>Resource and sampler types of the graphics interface.</summary>
        public static FSharpSet<string> GigTypes { get; } = set(
            "Texture1D", "Texture2D", "Texture3D", "TextureCube", "Texture2DArray", "Texture2DMS", "RWTexture2D",
            "Buffer", "StructuredBuffer", "RWStructuredBuffer", "SamplerState", "SamplerComparisonState",
            "sampler", "sampler2D", "sampler3D", "samplerCUBE");

        /// <summary>The DSL's block keywords.</summary>
        public static FSharpSet<string> BlockNames { get; } = set(
            "Includes", "VertexShader", "PixelShader", "GeometryShader", "ComputeShader", "MainCode", "ConstantBuffer",
            "VertexStruct", "BlendState", "DepthStencilState", "RasterizerState", "Sampler", "TextureSampler", "Effect");

        /// <summary>The values the DSL's state properties take.</summary>
        public static FSharpSet<string> EnumValues { get; } = set(
            "yes", "no", "Point", "Linear", "Anisotropic", "Wrap", "Clamp", "Mirror", "Border",
            "CULL_NONE", "CULL_BACK", "CULL_FRONT", "FILL_SOLID", "FILL_WIREFRAME",
            "BLEND_ZERO", "BLEND_ONE", "BLEND_SRC_COLOR", "BLEND_INV_SRC_COLOR", "BLEND_SRC_ALPHA", "BLEND_INV_SRC_ALPHA",
            "BLEND_DEST_ALPHA", "BLEND_INV_DEST_ALPHA", "BLEND_DEST_COLOR", "BLEND_INV_DEST_COLOR",
            "BLEND_OP_ADD", "BLEND_OP_SUBTRACT", "BLEND_OP_MIN", "BLEND_OP_MAX",
            "COMPARISON_NEVER", "COMPARISON_LESS", "COMPARISON_EQUAL", "COMPARISON_LESS_EQUAL", "COMPARISON_GREATER",
            "COMPARISON_NOT_EQUAL", "COMPARISON_GREATER_EQUAL", "COMPARISON_ALWAYS",
            "DEPTH_WRITE_ZERO", "DEPTH_WRITE_ALL", "STENCIL_OP_KEEP", "STENCIL_OP_REPLACE");
    }
}
