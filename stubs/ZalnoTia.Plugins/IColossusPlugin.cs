// A stand-in for the video player's plug-in interface: the player and its renderer are a host
// that is not rebuilt, so only the members that the plug-ins implement are here.
using System.Collections.Generic;

namespace ZalnoTia.Plugins;

/// <summary>
/// A plug-in that the player loads: who made it, under which licence, and what it offers.
/// </summary>
public interface IColossusPlugin
{
    string Name { get; }
    string License { get; }
    string SourceUrl { get; }

    /// <summary>The scalers that double the rows, then the columns; none by default.</summary>
    IReadOnlyList<RowDoublerPlugin> Doublers => [];

    /// <summary>The deinterlacers that draw the missing field; none by default.</summary>
    IReadOnlyList<FieldShaderPlugin> FieldShaders => [];
}
