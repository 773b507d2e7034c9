/*
 * Checks, through IColossusPlugin, that Nnedi3Plugin offers one Nnedi3 doubler with row and column
 * sources and loaded weights, plus two double-rate field shaders, FilmNnedi3x2 then Nnedi3x2,
 * sharing that weight object and one prediction source.
 */
using System.Linq;
using Xunit;
using ZalnoTia.Plugin.FieldDeinterlacers;
using ZalnoTia.Plugin.Nnedi3;
using ZalnoTia.Plugins;

namespace ZalnoTia.Plugin.Tests;

/// <summary>
/// What the NNEDI3 plug-in offers the player, read through the player's interface.
/// </summary>
public sealed class Nnedi3PluginTests
{
    [Fact]
    public void OffersTheDoublerAndBothDeinterlacersWithTheNetwork()
    {
        IColossusPlugin plugin = new Nnedi3Plugin();

        var doubler = Assert.Single(plugin.Doublers);
        Assert.Equal("Nnedi3", doubler.Id);
        Assert.Equal(Nnedi3Shader.DoubleRows, doubler.RowSource);
        Assert.Equal(Nnedi3Shader.DoubleColumns, doubler.ColumnSource);
        // The weights form a 12 by 66 texture whose texels must match a fresh
        // Nnedi3Weights.Load().
        Assert.Equal((12, 66), (doubler.Weights.Width, doubler.Weights.Height));
        Assert.Equal(Nnedi3Weights.Load().Texels(), doubler.Weights.Texels);

        Assert.Equal(["FilmNnedi3x2", "Nnedi3x2"], plugin.FieldShaders.Select(shader => shader.Id));
        Assert.All(plugin.FieldShaders, shader =>
        {
            Assert.True(shader.DoubleRate);
            Assert.Equal(Nnedi3Shader.PredictionSource, shader.PredictionSource);
            // Assert.Same demands the very instance the doubler holds, not merely an equal one.
            Assert.Same(doubler.Weights, shader.Weights);
        });

        var film = plugin.FieldShaders[0];
        Assert.Equal(FilmShader.VoteSource, film.VoteSource);
        // The film variant's source is checked only for the define setting UNMATCHED to
        // nnedi3Interpolation, not compared whole.
        Assert.Contains("#define UNMATCHED nnedi3Interpolation", film.Source);

        var nnedi3x2 = plugin.FieldShaders[1];
        Assert.Null(nnedi3x2.VoteSource);
        Assert.Equal(Nnedi3Shader.Source, nnedi3x2.Source);
    }
}
