Includes = {
	"fog.fxh"
}

ConstantBuffer Common {
	float4x4 ViewProjection;
}

VertexStruct VS_INPUT {
	float3 position : POSITION;
	float2 uv : TEXCOORD0;
}

VertexStruct VS_OUTPUT {
	float4 position : PDX_POSITION;
	float2 uv : TEXCOORD0;
}

Sampler DiffuseMap {
	Index = 0
	MagFilter = "Linear"
	MinFilter = "Linear"
}
