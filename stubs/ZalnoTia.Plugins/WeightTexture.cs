// A stand-in for the video player's weight texture: the player uploads it to the GPU; this
// stand-in only holds its size and texels.
namespace ZalnoTia.Plugins;

/// <summary>
/// A float4 texture: <paramref name="Texels"/> holds <paramref name="Width"/> ×
/// <paramref name="Height"/> × 4 floats, row by row.
/// </summary>
public sealed record WeightTexture(int Width, int Height, float[] Texels);
