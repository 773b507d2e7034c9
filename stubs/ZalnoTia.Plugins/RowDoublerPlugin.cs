// A stand-in for the video player's doubler description: a plain record of what a plug-in hands
// over. The player compiles and runs the shaders; this stand-in only holds them.
namespace ZalnoTia.Plugins;

/// <summary>
/// A scaler that doubles the picture in two passes: the rows with <paramref name="RowSource"/>,
/// then the columns with <paramref name="ColumnSource"/>, both sampling <paramref name="Weights"/>.
/// </summary>
public sealed record RowDoublerPlugin(
    string Id,
    string Name,
    string ShortName,
    string Description,
    string RowSource,
    string ColumnSource,
    WeightTexture Weights);
