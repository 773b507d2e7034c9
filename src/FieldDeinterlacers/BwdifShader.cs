namespace ZalnoTia.Plugin.FieldDeinterlacers;

/// <summary>
/// FFmpeg <c>vf_bwdif</c>'s interpolation as a Direct3D pixel shader. Textures:
/// 0 the previous frame, 1 the current one, 2 the next, 3 the missing field half
/// a frame earlier, 4 the missing field half a frame later.
/// </summary>
internal static class BwdifShader
{
    /// <summary>The reusable functions, string-spliced into the fragments below.</summary>
    public const string Functions =
        """
        sampler2D previousFrame : register(s0);
        sampler2D currentFrame : register(s1);
        sampler2D nextFrame : register(s2);
        sampler2D earlierField : register(s3); // prev2: the missing rows, half a frame earlier
        sampler2D laterField : register(s4);   // next2: the missing rows, half a frame later
        float4 dimensions : register(c0); // inverse width/height, width/height
        float4 field : register(c1); // retained row parity

        // FFmpeg bwdif's filter coefficients, in its 13-bit fixed point (divide by 8192).
        static const float Scale = 8192.0;
        static const float LowFrequency0 = 4309.0, LowFrequency1 = 213.0;
        static const float HighFrequency0 = 5570.0, HighFrequency1 = 3801.0, HighFrequency2 = 1016.0;
        static const float Spatial0 = 5077.0, Spatial1 = 981.0;
        // Rows needed on each side: the spatial check reaches two, the full filter four.
        static const float SpatialReach = 2.0, FilterReach = 4.0;

        float3 at(sampler2D s, float2 uv, float y)
        {
            return tex2D(s, uv + float2(0, y) * dimensions.xy).rgb;
        }

        // The row below and above, reflected onto the retained field at the top and bottom.
        float upOffset(float row) { return row < 1 ? 1 : -1; }
        float downOffset(float row, float height) { return row + 1 < height ? 1 : -1; }

        // Bwdif with the moving-area interpolation optionally replaced by a better spatial
        // prediction, where usePredicted is 1. Either way the result is held inside the range
        // Yadif's motion test allows, so a still picture still weaves. NNEDI3 is the caller.
        float3 bwdifPredicted(float2 uv, float row, float height, float up, float down,
            float3 predicted, float usePredicted)
        {
            float3 c = at(currentFrame, uv, up);
            float3 e = at(currentFrame, uv, down);
            float3 p2 = at(earlierField, uv, 0);
            float3 n2 = at(laterField, uv, 0);
            float3 d = (p2 + n2) * 0.5;

            float3 temporal0 = abs(p2 - n2);
            float3 temporal1 = (abs(at(previousFrame, uv, up) - c) + abs(at(previousFrame, uv, down) - e)) * 0.5;
            float3 temporal2 = (abs(at(nextFrame, uv, up) - c) + abs(at(nextFrame, uv, down) - e)) * 0.5;
            float3 diff = max(temporal0 * 0.5, max(temporal1, temporal2));

            // Spatial check, skipped within two rows of the edge as FFmpeg does.
            float3 above2 = at(earlierField, uv, -2) + at(laterField, uv, -2);
            float3 below2 = at(earlierField, uv, 2) + at(laterField, uv, 2);
            float3 b = above2 * 0.5 - c;
            float3 f = below2 * 0.5 - e;
            float3 high = max(max(d - e, d - c), min(b, f));
            float3 low = min(min(d - e, d - c), max(b, f));
            float spatial = step(SpatialReach, row) * step(row + SpatialReach + 1, height);
            diff = lerp(diff, max(diff, max(low, -high)), spatial);

            // Four rows either side are needed; nearer the edge it is a plain average.
            float3 outer = at(currentFrame, uv, -3) + at(currentFrame, uv, 3);
            float3 far = at(earlierField, uv, -4) + at(laterField, uv, -4)
                       + at(earlierField, uv, 4) + at(laterField, uv, 4);
            float3 moving = ((HighFrequency0 * (p2 + n2) - HighFrequency1 * (above2 + below2) + HighFrequency2 * far) * 0.25
                            + LowFrequency0 * (c + e) - LowFrequency1 * outer) / Scale;
            float3 still = (Spatial0 * (c + e) - Spatial1 * outer) / Scale;
            float3 motion = 1.0 - step(abs(c - e), temporal0);
            float interior = step(FilterReach, row) * step(row + FilterReach + 1, height);
            float3 interpolated = lerp((c + e) * 0.5, lerp(still, moving, motion), interior);
            interpolated = lerp(interpolated, predicted, usePredicted);

            return saturate(clamp(interpolated, d - diff, d + diff));
        }

        float3 bwdif(float2 uv, float row, float height, float up, float down)
        {
            return bwdifPredicted(uv, row, height, up, down, 0, 0);
        }

        float retainedRow(float row) { return 1 - abs(fmod(row, 2) - field.x); }
        """;

    /// <summary>
    /// The plain deinterlacer: Bwdif's interpolation on the missing rows, the
    /// current frame on the retained ones.
    /// </summary>
    public const string Source = Functions + """

        float4 main(float2 uv : TEXCOORD0) : COLOR
        {
            float row = floor(uv.y * dimensions.w);
            float height = dimensions.w;
            float3 interpolated = bwdif(uv, row, height, upOffset(row), downOffset(row, height));
            return float4(lerp(interpolated, tex2D(currentFrame, uv).rgb, retainedRow(row)), 1);
        }
        """;
}
