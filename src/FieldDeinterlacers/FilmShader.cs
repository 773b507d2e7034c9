namespace ZalnoTia.Plugin.FieldDeinterlacers;

/// <summary>
/// Field matching for film: a vote pass scores how much each missing field combs
/// against the retained one, and the main pass weaves the field its 16x16 block
/// chose, falling back to an interpolation where nothing fits.
/// </summary>
internal static class FilmShader
{
    /// <summary>One field's combing.</summary>
    internal const string Combing = BwdifShader.Functions + """

        static const float3 ChannelAverage = float3(1.0, 1.0, 1.0) / 3.0;

        // The five-row combing of a candidate field woven with the retained one, at this pixel, in
        // every channel: a field can fit in brightness and still bring the wrong colour.
        float combing(sampler2D candidate, float2 uv, float up, float down)
        {
            float3 woven = at(candidate, uv, -2) + 4 * at(candidate, uv, 0) + at(candidate, uv, 2);
            float3 retained = at(currentFrame, uv, up) + at(currentFrame, uv, down);
            return dot(abs(woven - 3 * retained), ChannelAverage);
        }
        """;

    /// <summary>
    /// The vote pass: each missing row's combing with the earlier field in red and
    /// with the later one in green; rows the field retains score nothing.
    /// </summary>
    public const string VoteSource = Combing + """

        float4 main(float2 uv : TEXCOORD0) : COLOR
        {
            float row = floor(uv.y * dimensions.w);
            float up = upOffset(row);
            float down = downOffset(row, dimensions.w);
            float missing = 1 - retainedRow(row);
            return float4(combing(earlierField, uv, up, down) * missing,
                          combing(laterField, uv, up, down) * missing, 0, 1);
        }
        """;

    /// <summary>The matching pass with Bwdif's interpolation where no field fits.</summary>
    public const string Source = Combing + """

        #define UNMATCHED bwdif(uv, row, height, up, down)
        """ + Matching;

    /// <summary>
    /// The matching pass, per pixel under its 16x16 block: the block's chosen
    /// field where the block decided and this pixel does not comb clearly worse
    /// with it, and <c>UNMATCHED</c> elsewhere.
    /// Textures follow <see cref="BwdifShader"/>, with the block votes on 5.
    /// </summary>
    internal const string Matching = """

        sampler2D blockVotes : register(s5); // the vote pass averaged over 16x16 blocks

        // A block's neighbour wins when it combs at most this share of the other's combing...
        static const float ClearWinner = 0.5;
        // ...and at least this much less, so noise does not decide between two that both fit.
        static const float BlockMargin = 0.01;
        // Both neighbours fit a block that combs this little either way.
        static const float BlockFits = 0.03;
        // A pixel overrules its block only when the block's choice combs clearly worse there: the
        // guard is for video moving inside a film block, not for noise between two good fits.
        static const float PixelMargin = 0.05;

        float4 main(float2 uv : TEXCOORD0) : COLOR
        {
            float row = floor(uv.y * dimensions.w);
            float height = dimensions.w;
            float up = upOffset(row);
            float down = downOffset(row, height);

            float2 votes = tex2D(blockVotes, uv).rg;
            float best = min(votes.x, votes.y), worst = max(votes.x, votes.y);
            float blockDecided = max(step(worst, BlockFits),
                                     step(best, ClearWinner * worst) * step(BlockMargin, worst - best));

            // The block's choice, as long as this pixel does not comb clearly worse with it.
            float earlier = combing(earlierField, uv, up, down);
            float later = combing(laterField, uv, up, down);
            bool takeEarlier = votes.x <= votes.y;
            float3 match = takeEarlier ? at(earlierField, uv, 0) : at(laterField, uv, 0);
            float pixelAgrees = step(takeEarlier ? earlier : later, (takeEarlier ? later : earlier) + PixelMargin);

            float3 interpolated = lerp(UNMATCHED, match, blockDecided * pixelAgrees);
            return float4(lerp(interpolated, tex2D(currentFrame, uv).rgb, retainedRow(row)), 1);
        }
        """;
}
