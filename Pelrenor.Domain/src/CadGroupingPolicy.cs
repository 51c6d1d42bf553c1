/*
 * Holds the auto-merge threshold under a fixed version label, with Create as the only way to build
 * one.
 */
namespace Pelrenor.Domain;

public sealed record CadGroupingPolicy
{
    public const string CurrentVersion = "cad-grouping.v1";

    private CadGroupingPolicy(double autoMergeThreshold)
    {
        AutoMergeThreshold = autoMergeThreshold;
    }

    public string Version => CurrentVersion;

    public double AutoMergeThreshold { get; }

    public static CadGroupingPolicy Create(double autoMergeThreshold = 0.90)
    {
        // NaN and infinities fail IsFinite; the pattern then rejects values such as 0.49 or 1.01,
        // while 0.5 and 1 pass.
        if (!double.IsFinite(autoMergeThreshold) || autoMergeThreshold is < 0.5 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(autoMergeThreshold));
        }

        return new CadGroupingPolicy(autoMergeThreshold);
    }
}
