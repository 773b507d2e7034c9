using Xunit;
using ZalnoTia.Plugin.Nnedi3;

namespace ZalnoTia.Plugin.Tests;

/// <summary>
/// The network's weights: the embedded resource, how the raw layout is unpacked, and the texture
/// it becomes.
/// </summary>
public sealed class Nnedi3WeightsTests
{
    /// <summary>
    /// Neuron i's window weight j is (i + 1) × j and its bias is i, so every neuron has its own
    /// mean weight and the first half's average window is 16.5 × (j - 23.5).
    /// </summary>
    private static float[] MadeRaw()
    {
        var raw = new float[3136];
        for (var i = 0; i < 64; i++)
        {
            for (var j = 0; j < 48; j++)
            {
                raw[i * 48 + j] = (i + 1) * j;
            }

            raw[3072 + i] = i;
        }

        return raw;
    }

    [Fact]
    public void LoadReadsTheEmbeddedResource()
    {
        Assert.Equal(3136, Nnedi3Weights.ReadResource().Length);

        var network = Nnedi3Weights.Load();
        Assert.Equal(64 * 48, network.Weights.Length);
        Assert.Equal(64, network.Biases.Length);
    }

    [Fact]
    public void FromRawCentresEachNeuronAndTheFirstHalfOnItsAverage()
    {
        var network = Nnedi3Weights.FromRaw(MadeRaw());

        for (var i = 0; i < 64; i++)
        {
            // Each neuron loses its mean, (i + 1) × 23.5; the first 32 also lose their average window.
            var scale = i < 32 ? i + 1 - 16.5 : i + 1;
            for (var j = 0; j < 48; j++)
            {
                Assert.Equal(scale * (j - 23.5), network.Weights[i * 48 + j], 3);
            }

            // The first 32 lose their average bias, 15.5; the last 32 keep theirs.
            Assert.Equal(i < 32 ? i - 15.5 : i, network.Biases[i], 3);
        }
    }

    [Fact]
    public void TexelsHoldTheWeightsThenTwoBiasRows()
    {
        var network = Nnedi3Weights.FromRaw(MadeRaw());
        var texels = network.Texels();

        Assert.Equal(66 * 48, texels.Length);
        Assert.Equal(network.Weights, texels[..3072]);
        Assert.Equal(network.Biases[..32], texels[3072..3104]);
        Assert.Equal(new float[16], texels[3104..3120]);
        Assert.Equal(network.Biases[32..], texels[3120..3152]);
        Assert.Equal(new float[16], texels[3152..]);
    }
}
