namespace ZalnoTia.Plugin.Nnedi3;

/// <summary>
/// The doubling run's pixel shaders. Each keeps every input line and fills the line between it and
/// the next with the network's prediction. The predicted luma is laid over the colour of the two
/// neighbours' average.
/// </summary>
public static partial class Nnedi3Shader
{
    /// <summary>
    /// What both doubling variants share: a plain sample, and the doubled value. The doubled value is
    /// the average of two neighbours, with its luma replaced by the network's prediction for the gap
    /// between them.
    /// </summary>
    private const string DoublingFunctions =
        """

        float3 sampleAt(float2 uv)
        {
            return tex2Dlod(currentFrame, float4(uv, 0, 0)).rgb;
        }

        float4 doubled(float2 a, float2 b, float2 gap)
        {
            float3 average = (sampleAt(a) + sampleAt(b)) * 0.5;
            return float4(saturate(average + (nnedi3(gap) - dot(average, LumaWeights))), 1);
        }
        """;

    /// <summary>
    /// The row-by-row variant, which doubles the height. Even output rows are the input rows as they
    /// stand. Each odd row is predicted by the network from the rows above and below it.
    /// </summary>
    public const string DoubleRows =
        """
        sampler2D currentFrame : register(s0);
        float4 dimensions : register(c0);   // the network's steps: along the edge, across the gap
        float4 source : register(c1);       // 1 / width, 1 / height, width, height of the input

        """
        + WeightFunctions + RowWindow + Network + DoublingFunctions
        + """

        float4 main(float2 uv : TEXCOORD0) : COLOR
        {
            float row = floor(uv.y * 2 * source.w);
            float k = floor(row * 0.5);
            float2 here = float2(uv.x, (k + 0.5) * source.y);
            if (row - (2 * k) < 0.5) return float4(sampleAt(here), 1);
            return doubled(here, float2(uv.x, (k + 1.5) * source.y), float2(uv.x, (k + 1) * source.y));
        }
        """;

    /// <summary>
    /// The column-by-column variant, which doubles the width. Even output columns are the input columns
    /// as they stand. Each odd column is predicted by the network, with its window turned on its side.
    /// </summary>
    public const string DoubleColumns =
        """
        sampler2D currentFrame : register(s0);
        float4 dimensions : register(c0);   // the network's steps: across the gap, along the edge
        float4 source : register(c1);       // 1 / width, 1 / height, width, height of the input

        """
        + WeightFunctions + ColumnWindow + Network + DoublingFunctions
        + """

        float4 main(float2 uv : TEXCOORD0) : COLOR
        {
            float column = floor(uv.x * 2 * source.z);
            float k = floor(column * 0.5);
            float2 here = float2((k + 0.5) * source.x, uv.y);
            if (column - (2 * k) < 0.5) return float4(sampleAt(here), 1);
            return doubled(here, float2((k + 1.5) * source.x, uv.y), float2((k + 1) * source.x, uv.y));
        }
        """;
}
