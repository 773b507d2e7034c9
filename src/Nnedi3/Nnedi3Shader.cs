/*
 * Builds HLSL pixel-shader sources by concatenating string fragments, so each program carries its
 * own copy of the weight lookup, one luma window and the network. PredictionSource writes each
 * pixel's predicted luma into the red channel of a render target, and Source reads that target
 * back through predictedLuma at stage PredictionStage, with the weight texture bound at
 * WeightStage, so the prediction run has to finish before the composition run. In Source, retained
 * rows pass through unchanged, and missing rows take bwdif's result with the prediction
 * substituted, clamped to d ± diff. Fragments use names such as currentFrame, dimensions, at and
 * bwdifPredicted that must already be declared earlier in the concatenated text.
 */
namespace ZalnoTia.Plugin.Nnedi3;

/// <summary>
/// The deinterlace programs, as HLSL pixel shaders. Each missing row gets nnedi3's neural-network
/// interpolation, which serves as a second prediction under FFmpeg bwdif's blend.
/// </summary>
public static partial class Nnedi3Shader
{
    /// <summary>The weight texture's sampler stage.</summary>
    public const uint WeightStage = 7;

    /// <summary>The predicted-luma texture's sampler stage in the composition run.</summary>
    public const uint PredictionStage = 6;

    /// <summary>The network over rows, ready to call.</summary>
    public const string Functions = WeightFunctions + RowWindow + Network;

    /// <summary>
    /// <see cref="Functions"/> over columns rather than rows. The window's offsets are swapped, so the
    /// network predicts a missing column from its neighbouring columns.
    /// </summary>
    public const string TransposedFunctions = WeightFunctions + ColumnWindow + Network;

    /// <summary>
    /// weightsAt addresses a weight texture 12 texels wide and 66 rows tall by texel centre, so
    /// neuron 5, texel 2 reads u = 2.5 / 12, v = 5.5 / 66. Each texel holds four weights, so one
    /// row's 12 texels cover the network's 48 window samples. Rows 0 to 31 feed the softmax scores
    /// and rows 32 to 63 the Elliott values. Rows 64 and 65 hold the matching biases, four neurons
    /// per texel. LumaWeights are the Rec. 601 luma coefficients.
    /// </summary>
    private const string WeightFunctions =
        """
        sampler2D nnediWeights : register(s7);

        static const float3 LumaWeights = float3(0.299, 0.587, 0.114);
        static const float2 WeightTexel = float2(1.0 / 12.0, 1.0 / 66.0);
        static const float FlatVariance = 1.1920929e-7 / (255.0 * 255.0);

        float4 weightsAt(float neuron, float texel)
        {
            return tex2Dlod(nnediWeights, float4((texel + 0.5) * WeightTexel.x, (neuron + 0.5) * WeightTexel.y, 0, 0));
        }

        """;

    /// <summary>
    /// Offsets are in source pixels only because dimensions.xy holds the inverse width and height.
    /// x steps along the row and y across rows, so dy = -5 reads five rows above uv. The enclosing
    /// shader must declare currentFrame and dimensions before this text.
    /// </summary>
    private const string RowWindow =
        """
        float lumaAt(float2 uv, float x, float y)
        {
            return dot(tex2Dlod(currentFrame, float4(uv + float2(x, y) * dimensions.xy, 0, 0)).rgb, LumaWeights);
        }

        """;

    /// <summary>
    /// x and y are swapped, so the network's along-edge offset moves down the column, scaled by
    /// dimensions.y, and its across-gap offset moves sideways, scaled by dimensions.x. This defines
    /// the same lumaAt as RowWindow, so a program can include only one of the two.
    /// </summary>
    private const string ColumnWindow =
        """
        float lumaAt(float2 uv, float x, float y)
        {
            return dot(tex2Dlod(currentFrame, float4(uv + float2(y, x) * dimensions.xy, 0, 0)).rgb, LumaWeights);
        }

        """;

    /// <summary>
    /// The 6 × 8 window of 48 lumas is packed into 12 float4s: window[2y] holds columns -3 to 0 and
    /// window[2y + 1] holds columns 1 to 4. When the variance is at or below FlatVariance, std and
    /// inverseStd are both 0, so the result reduces to the mean. Each of the 32 neurons takes its
    /// bias from texel floor(n / 4), component n mod 4; n = 6 reads texel 1, component 2. exp is
    /// clamped to ±80 so it stays finite, and x / (1 + |x|) keeps each Elliott value inside (-1,
    /// 1). The returned luma is not saturated here, and a zero total falls back to the mean.
    /// </summary>
    private const string Network =
        """
        float nnedi3(float2 uv)
        {
            // Field rows -5, -3, -1, +1, +3, +5 around the missing row; columns -3 to +4.
            float4 window[12];
            [unroll] for (int y = 0; y < 6; y++)
            {
                float dy = 2 * y - 5;
                window[2 * y] = float4(lumaAt(uv, -3, dy), lumaAt(uv, -2, dy), lumaAt(uv, -1, dy), lumaAt(uv, 0, dy));
                window[2 * y + 1] = float4(lumaAt(uv, 1, dy), lumaAt(uv, 2, dy), lumaAt(uv, 3, dy), lumaAt(uv, 4, dy));
            }

            float sum = 0;
            [unroll] for (int i = 0; i < 12; i++) sum += dot(window[i], 1);
            float mean = sum / 48;
            float variance = 0;
            [unroll] for (int j = 0; j < 12; j++)
            {
                float4 d = window[j] - mean;
                variance += dot(d, d);
            }
            variance /= 48;
            float std = variance > FlatVariance ? sqrt(variance) : 0;
            float inverseStd = variance > FlatVariance ? 1 / std : 0;

            float weighted = 0, total = 0;
            [loop] for (int n = 0; n < 32; n++)
            {
                float softmax = 0, elliott = 0;
                [unroll] for (int t = 0; t < 12; t++)
                {
                    softmax += dot(window[t], weightsAt(n, t));
                    elliott += dot(window[t], weightsAt(n + 32, t));
                }
                float4 pick = float4(0, 1, 2, 3) == fmod(n, 4);
                softmax = softmax * inverseStd + dot(weightsAt(64, floor(n / 4)), pick);
                elliott = elliott * inverseStd + dot(weightsAt(65, floor(n / 4)), pick);
                float w = exp(clamp(softmax, -80, 80));
                weighted += w * (elliott / (1 + abs(elliott)));
                total += w;
            }
            return total > 1e-10 ? 5 * weighted / total * std + mean : mean;
        }
        """;

    /// <summary>
    /// The prediction run renders the frame's predicted luma once. <see cref="Source"/> then samples
    /// that target at stage <see cref="PredictionStage"/>.
    /// </summary>
    public const string PredictionSource =
        """
        sampler2D currentFrame : register(s1);
        float4 dimensions : register(c0); // inverse width/height, width/height

        """
        + Functions
        + """

        float4 main(float2 uv : TEXCOORD0) : COLOR
        {
            return float4(nnedi3(uv), 0, 0, 1);
        }
        """;

    /// <summary>
    /// The predicted value combines two inputs: its luma comes from the prediction run, and its colour
    /// from the average of the rows above and below. Bwdif uses it in place of its own interpolation.
    /// Within five rows of the edge, bwdif interpolates alone.
    /// </summary>
    public const string InterpolationFunctions =
        """

        sampler2D predictedLuma : register(s6);
        static const float3 LumaWeights = float3(0.299, 0.587, 0.114);

        float3 nnedi3Interpolation(float2 uv, float row, float height, float up, float down)
        {
            float3 average = (at(currentFrame, uv, up) + at(currentFrame, uv, down)) * 0.5;
            float3 predicted = average + (tex2D(predictedLuma, uv).r - dot(average, LumaWeights));
            // The window reaches five rows either side; nearer the edge Bwdif interpolates alone.
            float inside = step(5, row) * step(row + 6, height);
            return bwdifPredicted(uv, row, height, up, down, predicted, inside);
        }
        """;

    /// <summary>
    /// The composition fragment: FFmpeg's bwdif, using the NNEDI3 prediction in place of its own
    /// interpolation away from the edges. The result stays inside the temporal swing range, exactly as
    /// bwdif holds its own output, so a still picture still weaves.
    /// </summary>
    public const string Source =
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
        """
        + InterpolationFunctions
        + """

        float4 main(float2 uv : TEXCOORD0) : COLOR
        {
            float row = floor(uv.y * dimensions.w);
            float height = dimensions.w;
            float3 interpolated = nnedi3Interpolation(uv, row, height, upOffset(row), downOffset(row, height));
            return float4(lerp(interpolated, tex2D(currentFrame, uv).rgb, retainedRow(row)), 1);
        }
        """;
}
