Code [[
	// Blends a colour toward the fog colour by depth.
	float3 ApplyFog(float3 color, float depth)
	{
		float amount = saturate(depth * 0.01);
		return lerp(color, float3(0.5, 0.6, 0.7), amount);
	}
]]
