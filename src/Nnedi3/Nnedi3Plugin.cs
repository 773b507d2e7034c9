using System.Collections.Generic;
using ZalnoTia.Plugins;

namespace ZalnoTia.Plugin.Nnedi3;

/// <summary>
/// A neural network, instead of a formula, for the missing lines. Bwdif interpolates where
/// the picture moves from the lines either side; NNEDI3, with 32 neurons over an 8x6 window
/// of the retained field, can tell a diagonal from a straight edge and draw it smooth.
/// The network runs on the GPU from a weight texture and predicts the luma of the gap, which
/// shifts the average of the two neighbouring lines; Bwdif still holds the result inside the
/// range its motion test allows, so still areas weave.
/// </summary>
public sealed class Nnedi3Plugin : IColossusPlugin
{
    public string Name => "ZalnoTia NNEDI3";
    public string License => "GPL-2.0-or-later";
    public string SourceUrl => "https://downloads.example/zalnotia/plugins/";

    /// <summary>
    /// Built once by the static initializer and passed to every doubler and field shader below;
    /// static initialization finishes before the instance lists are built, so they never receive it
    /// unset. The shaders bind it at s7 and address it as 12 texels by 66 rows, so
    /// `TexelsPerNeuron` and `TextureHeight` must match that size. Row n holds neuron n's softmax
    /// weights and row n + 32 its Elliott weights, four window samples per texel, while rows 64 and
    /// 65 hold the biases, four neurons per texel. A flat window sets std and inverseStd to 0, so
    /// every prediction falls back to the window's mean.
    /// </summary>
    static WeightTexture Network { get; } =
        new(Nnedi3Weights.TexelsPerNeuron, Nnedi3Weights.TextureHeight, Nnedi3Weights.Load().Texels());

    // Rows, then columns: each new line is the average of its neighbours, shifted to the luma
    // the network predicts for the gap.
    public IReadOnlyList<RowDoublerPlugin> Doublers { get; } =
    [
        new RowDoublerPlugin("Nnedi3", "NNEDI3", "NNEDI3",
            "Doubles with NNEDI3, then Lanczos 3: smooth diagonals without stair-steps.",
            """
sampler2D currentFrame : register(s0);
float4 dimensions : register(c0);   // the network's steps: along the edge, across the gap
float4 source : register(c1);       // 1 / width, 1 / height, width, height of the input
sampler2D nnediWeights : register(s7);

static const float3 LumaWeights = float3(0.299, 0.587, 0.114);
static const float2 WeightTexel = float2(1.0 / 12.0, 1.0 / 66.0);
static const float FlatVariance = 1.1920929e-7 / (255.0 * 255.0);

float4 weightsAt(float neuron, float texel)
{
    return tex2Dlod(nnediWeights, float4((texel + 0.5) * WeightTexel.x, (neuron + 0.5) * WeightTexel.y, 0, 0));
}
float lumaAt(float2 uv, float x, float y)
{
    return dot(tex2Dlod(currentFrame, float4(uv + float2(x, y) * dimensions.xy, 0, 0)).rgb, LumaWeights);
}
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
float3 sampleAt(float2 uv)
{
    return tex2Dlod(currentFrame, float4(uv, 0, 0)).rgb;
}

float4 doubled(float2 a, float2 b, float2 gap)
{
    float3 average = (sampleAt(a) + sampleAt(b)) * 0.5;
    return float4(saturate(average + (nnedi3(gap) - dot(average, LumaWeights))), 1);
}
float4 main(float2 uv : TEXCOORD0) : COLOR
{
    float row = floor(uv.y * 2 * source.w);
    float k = floor(row * 0.5);
    float2 here = float2(uv.x, (k + 0.5) * source.y);
    if (row - (2 * k) < 0.5) return float4(sampleAt(here), 1);
    return doubled(here, float2(uv.x, (k + 1.5) * source.y), float2(uv.x, (k + 1) * source.y));
}
""",
            """
sampler2D currentFrame : register(s0);
float4 dimensions : register(c0);   // the network's steps: across the gap, along the edge
float4 source : register(c1);       // 1 / width, 1 / height, width, height of the input
sampler2D nnediWeights : register(s7);

static const float3 LumaWeights = float3(0.299, 0.587, 0.114);
static const float2 WeightTexel = float2(1.0 / 12.0, 1.0 / 66.0);
static const float FlatVariance = 1.1920929e-7 / (255.0 * 255.0);

float4 weightsAt(float neuron, float texel)
{
    return tex2Dlod(nnediWeights, float4((texel + 0.5) * WeightTexel.x, (neuron + 0.5) * WeightTexel.y, 0, 0));
}
float lumaAt(float2 uv, float x, float y)
{
    return dot(tex2Dlod(currentFrame, float4(uv + float2(y, x) * dimensions.xy, 0, 0)).rgb, LumaWeights);
}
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
float3 sampleAt(float2 uv)
{
    return tex2Dlod(currentFrame, float4(uv, 0, 0)).rgb;
}

float4 doubled(float2 a, float2 b, float2 gap)
{
    float3 average = (sampleAt(a) + sampleAt(b)) * 0.5;
    return float4(saturate(average + (nnedi3(gap) - dot(average, LumaWeights))), 1);
}
float4 main(float2 uv : TEXCOORD0) : COLOR
{
    float column = floor(uv.x * 2 * source.z);
    float k = floor(column * 0.5);
    float2 here = float2((k + 0.5) * source.x, uv.y);
    if (column - (2 * k) < 0.5) return float4(sampleAt(here), 1);
    return doubled(here, float2((k + 1.5) * source.x, uv.y), float2((k + 1) * source.x, uv.y));
}
""",
            Network),
    ];

    // The Film (IVTC) pixel shader with every un-pairable row drawn by NNEDI3 rather than
    // Bwdif, and NNEDI3 on its own where the picture moves. Both are double rate.
    public IReadOnlyList<FieldShaderPlugin> FieldShaders { get; } =
    [
        new FieldShaderPlugin(
            "FilmNnedi3x2", "Film (IVTC) + NNEDI3", "FILM + NNEDI3",
            "Film (IVTC), with NNEDI3x2 instead of Bwdifx2 wherever the fields do not pair: " +
            "film at full resolution, and video, cuts and titles with smooth edges. Double rate.",
            FilmSource, true,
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
static const float3 ChannelAverage = float3(1.0, 1.0, 1.0) / 3.0;

// The five-row combing of a candidate field woven with the retained one, at this pixel, in
// every channel: a field can fit in brightness and still bring the wrong colour.
float combing(sampler2D candidate, float2 uv, float up, float down)
{
    float3 woven = at(candidate, uv, -2) + 4 * at(candidate, uv, 0) + at(candidate, uv, 2);
    float3 retained = at(currentFrame, uv, up) + at(currentFrame, uv, down);
    return dot(abs(woven - 3 * retained), ChannelAverage);
}
float4 main(float2 uv : TEXCOORD0) : COLOR
{
    float row = floor(uv.y * dimensions.w);
    float up = upOffset(row);
    float down = downOffset(row, dimensions.w);
    float missing = 1 - retainedRow(row);
    return float4(combing(earlierField, uv, up, down) * missing,
                  combing(laterField, uv, up, down) * missing, 0, 1);
}
""",
            """
sampler2D currentFrame : register(s1);
float4 dimensions : register(c0); // inverse width/height, width/height
sampler2D nnediWeights : register(s7);

static const float3 LumaWeights = float3(0.299, 0.587, 0.114);
static const float2 WeightTexel = float2(1.0 / 12.0, 1.0 / 66.0);
static const float FlatVariance = 1.1920929e-7 / (255.0 * 255.0);

float4 weightsAt(float neuron, float texel)
{
    return tex2Dlod(nnediWeights, float4((texel + 0.5) * WeightTexel.x, (neuron + 0.5) * WeightTexel.y, 0, 0));
}
float lumaAt(float2 uv, float x, float y)
{
    return dot(tex2Dlod(currentFrame, float4(uv + float2(x, y) * dimensions.xy, 0, 0)).rgb, LumaWeights);
}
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
float4 main(float2 uv : TEXCOORD0) : COLOR
{
    return float4(nnedi3(uv), 0, 0, 1);
}
""",
            Network),
        new FieldShaderPlugin(
            "Nnedi3x2", "NNEDI3x2", "NNEDI3",
            "Where the picture moves, a neural network redraws the missing lines from the field "
            + "it has, keeping diagonals and edges smooth instead of stair-stepped. Still areas "
            + "weave as with Bwdifx2. Double rate.",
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
float4 main(float2 uv : TEXCOORD0) : COLOR
{
    float row = floor(uv.y * dimensions.w);
    float height = dimensions.w;
    float3 interpolated = nnedi3Interpolation(uv, row, height, upOffset(row), downOffset(row, height));
    return float4(lerp(interpolated, tex2D(currentFrame, uv).rgb, retainedRow(row)), 1);
}
""",
            true, null,
            """
sampler2D currentFrame : register(s1);
float4 dimensions : register(c0); // inverse width/height, width/height
sampler2D nnediWeights : register(s7);

static const float3 LumaWeights = float3(0.299, 0.587, 0.114);
static const float2 WeightTexel = float2(1.0 / 12.0, 1.0 / 66.0);
static const float FlatVariance = 1.1920929e-7 / (255.0 * 255.0);

float4 weightsAt(float neuron, float texel)
{
    return tex2Dlod(nnediWeights, float4((texel + 0.5) * WeightTexel.x, (neuron + 0.5) * WeightTexel.y, 0, 0));
}
float lumaAt(float2 uv, float x, float y)
{
    return dot(tex2Dlod(currentFrame, float4(uv + float2(x, y) * dimensions.xy, 0, 0)).rgb, LumaWeights);
}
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
float4 main(float2 uv : TEXCOORD0) : COLOR
{
    return float4(nnedi3(uv), 0, 0, 1);
}
""",
            Network),
    ];

    // The Film (IVTC) shader: where a block's votes pick a field that also fits at this
    // pixel, that field is woven in; elsewhere NNEDI3, held in by Bwdif, fills the row.
    internal const string FilmSource = """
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
static const float3 ChannelAverage = float3(1.0, 1.0, 1.0) / 3.0;

// The five-row combing of a candidate field woven with the retained one, at this pixel, in
// every channel: a field can fit in brightness and still bring the wrong colour.
float combing(sampler2D candidate, float2 uv, float up, float down)
{
    float3 woven = at(candidate, uv, -2) + 4 * at(candidate, uv, 0) + at(candidate, uv, 2);
    float3 retained = at(currentFrame, uv, up) + at(currentFrame, uv, down);
    return dot(abs(woven - 3 * retained), ChannelAverage);
}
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
#define UNMATCHED nnedi3Interpolation(uv, row, height, up, down)
sampler2D blockVotes : register(s5); // the vote pass averaged over 16x16 blocks

// A block's neighbour wins when it combs at most this share of the other's combing...
static const float ClearWinner = 0.5;
// ...and at least this much less, so noise does not decide between two that both fit.
static const float BlockMargin = 0.01;
// Both neighbours fit a block that combs this little either way.
static const float BlockFits = 0.03;
// A pixel overrules its block only when the block's choice combs clearly worse there: the
// guard is for video moving inside a film block, not for noise between two good fits.
static const float PixelMargin = 0.05;

float4 main(float2 uv : TEXCOORD0) : COLOR
{
    float row = floor(uv.y * dimensions.w);
    float height = dimensions.w;
    float up = upOffset(row);
    float down = downOffset(row, height);

    float2 votes = tex2D(blockVotes, uv).rg;
    float best = min(votes.x, votes.y), worst = max(votes.x, votes.y);
    float blockDecided = max(step(worst, BlockFits),
                             step(best, ClearWinner * worst) * step(BlockMargin, worst - best));

    // The block's choice, as long as this pixel does not comb clearly worse with it.
    float earlier = combing(earlierField, uv, up, down);
    float later = combing(laterField, uv, up, down);
    bool takeEarlier = votes.x <= votes.y;
    float3 match = takeEarlier ? at(earlierField, uv, 0) : at(laterField, uv, 0);
    float pixelAgrees = step(takeEarlier ? earlier : later, (takeEarlier ? later : earlier) + PixelMargin);

    float3 interpolated = lerp(UNMATCHED, match, blockDecided * pixelAgrees);
    return float4(lerp(interpolated, tex2D(currentFrame, uv).rgb, retainedRow(row)), 1);
}
""";
}
