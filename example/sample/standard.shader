Includes = {
	"common.fxh"
	"missing.fxh"
}

#define USE_FOG

VertexShader = {
	MainCode VS_Standard {
		Input = "VS_INPUT"
		Output = "VS_OUTPUT"
		ConstantBuffers = { Common }
		Code [[
			VS_OUTPUT main(VS_INPUT input)
			{
				VS_OUTPUT output;
				output.position = mul(ViewProjection, float4(input.position, 1.0));
				output.uv = input.uv;
				return output;
			}
		]]
	}
}

PixelShader = {
	MainCode PS_Standard {
		Input = "VS_OUTPUT"
		Output = "PDX_COLOR"
		Code [[
			float4 main(VS_OUTPUT input) : PDX_COLOR
			{
				float4 color = tex2D(DiffuseMap, input.uv);
			#ifdef USE_FOG
				color.rgb = ApplyFog(color.rgb, input.position.z);
			#endif
				return color;
			}
		]]
	}
}

BlendState BlendAlpha {
	BlendEnable = yes
	SourceBlend = "BLEND_SRC_ALPHA"
	DestBlend = "BLEND_INV_SRC_ALPHA"
}

Effect Standard {
	VertexShader = "VS_Standard"
	PixelShader = "PS_Standard"
	BlendState = "BlendAlpha"
}

Effect Shadow {
	VertexShader = "VS_Shadow"
	PixelShader = "PS_Standard"
}
