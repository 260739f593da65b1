/*
 * Checks the length, sampling and projection of a Polyline on an L-shaped path, and that Rng gives
 * the same draws for the same seed and stays inside its circle.
 */
using SpellStone.Sim.Core;

namespace SpellStone.Tests;

/// <summary>The geometry and randomness every battle rests on.</summary>
public class CoreTests
{
    // An L: 300 along x, then 400 down y.
    private static readonly Polyline Path = new([new(0, 0), new(300, 0), new(300, 400)]);

    [Fact]
    public void PolylineMeasuresAndSamplesAlongItsSegments()
    {
        Assert.Equal(700f, Path.Length);
        Assert.Equal(new Vec2(150, 0), Path.Sample(150));
        // 400 is the 300 of the first leg plus 100 down the second, which lands at (300, 100).
        Assert.Equal(new Vec2(300, 100), Path.Sample(400));
        // Distances past either end stop at the end points.
        Assert.Equal(new Vec2(0, 0), Path.Sample(-50));
        Assert.Equal(new Vec2(300, 400), Path.Sample(900));
    }

    [Fact]
    public void ProjectFindsTheArcDistanceOfTheNearestPoint()
    {
        // The nearest point is (120, 0) on the first leg.
        Assert.Equal(120f, Path.Project(new Vec2(120, -80)));
        // (360, 250) lies nearest (300, 250) on the second leg, so its distance is 300 + 250 =
        // 550.
        Assert.Equal(550f, Path.Project(new Vec2(360, 250)));
        // A point behind the start clamps to 0.
        Assert.Equal(0f, Path.Project(new Vec2(-90, 10)));
    }

    [Fact]
    public void RngRepeatsPerSeedAndDiffersAcrossSeeds()
    {
        static int[] Draws(ulong seed) { var rng = new Rng(seed); return [.. Enumerable.Range(0, 32).Select(_ => rng.Next(1000))]; }

        Assert.Equal(Draws(7), Draws(7));
        Assert.NotEqual(Draws(7), Draws(8));
        var inDisc = new Rng(3);
        // None of 200 draws from InCircle(50) may land farther than 50 from the origin.
        Assert.All(Enumerable.Range(0, 200).Select(_ => inDisc.InCircle(50)), p => Assert.True(p.Length <= 50f));
    }
}
