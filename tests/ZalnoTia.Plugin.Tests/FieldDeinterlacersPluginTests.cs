/*
 * Checks, through the IColossusPlugin interface, that FieldDeinterlacersPlugin offers no doublers
 * and exactly two double-rate field shaders in a fixed order, Bwdifx2 then Film, each carrying its
 * shader class's source.
 */
using Xunit;
using ZalnoTia.Plugin.FieldDeinterlacers;
using ZalnoTia.Plugins;

namespace ZalnoTia.Plugin.Tests;

/// <summary>
/// What the field deinterlacers plug-in offers the player, read through the player's interface.
/// </summary>
public sealed class FieldDeinterlacersPluginTests
{
    [Fact]
    public void OffersBwdifx2AndFilm()
    {
        IColossusPlugin plugin = new FieldDeinterlacersPlugin();

        Assert.Equal(PluginSource.Url, plugin.SourceUrl);
        Assert.Empty(plugin.Doublers);
        Assert.Equal(2, plugin.FieldShaders.Count);

        var bwdif = plugin.FieldShaders[0];
        Assert.Equal(("Bwdifx2", BwdifShader.Source, true), (bwdif.Id, bwdif.Source, bwdif.DoubleRate));
        // Only Film carries a vote source, and it must equal FilmShader.VoteSource; Bwdifx2 has
        // none.
        Assert.Null(bwdif.VoteSource);

        var film = plugin.FieldShaders[1];
        Assert.Equal(("Film", FilmShader.Source, true), (film.Id, film.Source, film.DoubleRate));
        Assert.Equal(FilmShader.VoteSource, film.VoteSource);
    }
}
