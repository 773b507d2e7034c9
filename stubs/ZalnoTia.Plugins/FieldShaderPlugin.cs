// A stand-in for the video player's deinterlacer description: a plain record of what a plug-in
// hands over. The player compiles and runs the shaders; this stand-in only holds them.
namespace ZalnoTia.Plugins;

/// <summary>
/// A deinterlacer: its main pass, whether it shows each field as a frame of its own, and the
/// vote pass, prediction pass and weight texture that it may bring.
/// </summary>
public sealed record FieldShaderPlugin(
    string Id,
    string Name,
    string ShortName,
    string Description,
    string Source,
    bool DoubleRate,
    string? VoteSource,
    string? PredictionSource,
    WeightTexture? Weights);
