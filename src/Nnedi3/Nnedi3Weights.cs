using System;
using System.Runtime.CompilerServices;

namespace ZalnoTia.Plugin.Nnedi3;

/// <summary>
/// The NNEDI3 predictor network with an 8x6 window and 32 neurons: 64 rows of
/// 48 window weights, then 64 biases.
/// </summary>
public sealed class Nnedi3Weights
{
    public const int WindowWidth = 8;
    public const int WindowHeight = 6;
    public const int Neurons = 32;
    public const int WindowSize = WindowWidth * WindowHeight;

    /// <summary>
    /// One neuron's weights take twelve four-float texels, one row of the texture.
    /// </summary>
    public const int TexelsPerNeuron = WindowSize / 4;

    /// <summary>A row per neuron, then two rows of biases.</summary>
    public const int TextureHeight = Neurons * 2 + 2;
    public const float FlatVariance = 1.833284e-12f;
    private const string ResourceName = "ZalnoTia.Plugin.Nnedi3.nnedi3-nns32-win8x6.bin";

    /// <summary>
    /// Lazy's default mode runs the factory once even under concurrent Load calls. A failed read is
    /// cached, so every later Load rethrows the same exception.
    /// </summary>
    private static readonly Lazy<Nnedi3Weights> Shared = new(() => FromRaw(ReadResource()));

    public float[] Weights { get; }
    public float[] Biases { get; }

    private Nnedi3Weights(float[] weights, float[] biases)
    {
        Weights = weights;
        Biases = biases;
    }

    /// <summary>
    /// The shared network, read from the embedded resource once.
    /// </summary>
    public static Nnedi3Weights Load() => Shared.Value;

    /// <summary>
    /// Reads the embedded weights as little-endian floats and checks their count.
    /// </summary>
    public static float[] ReadResource()
    {
        // 32 neurons × 2 × (48 + 1) = 3136 values: 64 × 48 = 3072 window weights, then 64 biases.
        const int TotalWeights = Neurons * 2 * (WindowSize + 1);

        var stream = typeof(Nnedi3Weights).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"The NNEDI3 weights resource {ResourceName} is missing.");

        using (stream)
        {
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            var unpacked = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, unpacked, 0, unpacked.Length * 4);

            // The count is checked after unpacking, so any resource not holding exactly 3136
            // floats is rejected before FromRaw indexes it.
            if (unpacked.Length != TotalWeights)
            {
                throw new InvalidOperationException($"The NNEDI3 weights resource holds {unpacked.Length} values, not {TotalWeights}.");
            }

            return unpacked;
        }
    }

    /// <summary>
    /// Unpacks the raw layout: 64 neurons of 48 window weights, then 64 biases.
    /// Each neuron loses its mean weight, and the first 32 neurons also lose
    /// their average window and bias.
    /// </summary>
    public static Nnedi3Weights FromRaw(float[] raw)
    {
        // The first half's mean window and bias, then each neuron's mean weight.
        var kernel = new double[64 + WindowSize + 1];

        for (var i = 0; i < 64; i++)
        {
            double sum = 0;

            for (var j = 0; j < WindowSize; j++)
            {
                sum += raw[i * WindowSize + j];
            }

            // Neuron i's mean weight goes in slot 49 + i, after the 48 averaged window weights and
            // the averaged bias.
            kernel[WindowSize + 1 + i] = sum / WindowSize;
        }

        for (var n = 0; n < Neurons; n++)
        {
            for (var j = 0; j < WindowSize; j++)
            {
                // This sums the mean-removed windows of the first 32 neurons only. The division
                // below turns the sum into their average.
                kernel[j] += raw[n * WindowSize + j] - kernel[WindowSize + 1 + n];
            }

            // Biases start at 3072, which is 64 × 48.
            kernel[WindowSize] += raw[3072 + n];
        }

        for (var j = 0; j <= WindowSize; j++)
        {
            kernel[j] /= Neurons;
        }

        var weights = new float[64 * WindowSize];
        var biases = new float[64];

        for (var i = 0; i < 64; i++)
        {
            for (var j = 0; j < WindowSize; j++)
            {
                // Neurons 32 to 63 lose only their own mean weight.
                weights[i * WindowSize + j] = (float)(raw[i * WindowSize + j] - kernel[WindowSize + 1 + i] - (i < Neurons ? kernel[j] : 0));
            }

            biases[i] = (float)(raw[3072 + i] - (i < Neurons ? kernel[WindowSize] : 0));
        }

        return new Nnedi3Weights(weights, biases);
    }

    /// <summary>
    /// The floating-point texture this network becomes: <see cref="WindowSize"/>
    /// weights per neuron, then the first half's biases at the start of one row
    /// and the second half's at the start of the next.
    /// </summary>
    public float[] Texels()
    {
        // This is 66 rows of 48 floats. Biases start at 3072 and 3120, and each bias row ends in
        // 16 zeros.
        var texels = new float[TextureHeight * WindowSize];

        Array.Copy(Weights, texels, Weights.Length);
        Array.Copy(Biases, 0, texels, Weights.Length, Neurons);
        Array.Copy(Biases, Neurons, texels, Weights.Length + WindowSize, Neurons);

        return texels;
    }
}
