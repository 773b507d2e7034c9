using System.Collections.Generic;
using ZalnoTia.Plugins;

namespace ZalnoTia.Plugin.FieldDeinterlacers;

/// <summary>
/// Deinterlacers that need no network: Bwdif interpolates the missing lines from the field and
/// its neighbours, and Film (IVTC) weaves the fields back into the frames they were cut from.
/// </summary>
public sealed class FieldDeinterlacersPlugin : IColossusPlugin
{
    public string Name => "ZalnoTia Field Deinterlacers";
    public string License => "LGPL-2.1-or-later";
    public string SourceUrl => PluginSource.Url;

    // Both show each field as a frame of its own. Film brings the vote pass that picks, block by
    // block, the field to weave.
    public IReadOnlyList<FieldShaderPlugin> FieldShaders { get; } =
    [
        new FieldShaderPlugin(
            "Bwdifx2", "Bwdifx2", "BWDIF",
            "Where the picture moves, the missing lines are interpolated from the field and its "
            + "neighbours; still areas weave. Double rate.",
            BwdifShader.Source, true, null, null, null),
        new FieldShaderPlugin(
            "Film", "Film (IVTC)", "FILM",
            "Weaves each field with the one it was filmed with, block by block, and Bwdifx2 "
            + "wherever the fields do not pair: film at full resolution. Double rate.",
            FilmShader.Source, true, FilmShader.VoteSource, null, null),
    ];
}
