/*
 * Turns RequestFeatures into a score between 0 and 1 as a weighted sum of per-feature ramps, with
 * weights that add up to 1.
 */
namespace rpGUARD.Ml;

using System;

public static class AnomalyScorer
{
    /// <summary>Deterministic anomaly score in [0,1] from request features (no external model).</summary>
    public static double Score(in RequestFeatures f)
    {
        double score = 0;
        // A 240-character path gives (240 - 80) / 320 = 0.5, which adds 0.10.
        score += Ramp(f.PathLength, 80, 400) * 0.20;
        score += Ramp(f.QueryLength, 120, 800) * 0.15;
        score += Ramp(f.ParamCount, 8, 40) * 0.10;
        // A special-character ratio of 0.35 or more earns the full 0.25.
        score += Clamp(f.SpecialCharRatio / 0.35) * 0.25;
        score += Ramp(f.PathEntropy, 4.2, 6.0) * 0.10;
        score += Ramp(f.HeaderCount, 30, 60) * 0.05;
        score += f.NoUserAgent * 0.08;
        score += f.UncommonMethod * 0.07;
        return Math.Clamp(score, 0, 1);
    }

    private static double Ramp(double value, double lo, double hi) =>
        value <= lo ? 0 : value >= hi ? 1 : (value - lo) / (hi - lo);

    private static double Clamp(double v) => Math.Clamp(v, 0, 1);
}
