/*
 * Checks the location generator and its tools on fixed seeds. Each of the seven locations must
 * keep spawn and altar in bounds, be walkable to the altar and repeat exactly for a seed. The walk
 * check is probed on a hand-built world, and Make's retry choice is recomputed from six single
 * attempts. Line smoothing, sampling and colour parsing are checked on small inputs.
 */
using System.Linq;
using DeadGodLocations.Gen;
using Xunit;

namespace DeadGodLocations.Tests;

public class GenTests
{
    /// <summary>
    /// Cell arrays are indexed row * N + column, so i % N is the column, as the chasm, bridge and
    /// ramp below rely on.
    /// </summary>
    const int N = LocationData.N;

    [Theory]
    [InlineData(0)] [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)] [InlineData(5)] [InlineData(6)]
    public void MakesEveryWorldWalkableAndSeeded(int loc)
    {
        LocationData data = Generator.Make(loc, 1);
        foreach (V2 p in new[] { data.Spawn, data.Altar }) { Assert.InRange(p.x, 0, 560); Assert.InRange(p.y, 0, 560); }
        // Check may fail for other reasons on some seeds; only a failure to reach the altar breaks
        // this test.
        Assert.DoesNotContain(Tools.Check(data, 196.0).Reasons, r => r.StartsWith("до алтаря"));
        Assert.Equal(Generator.OptionsFor(data.Title)["home"], data.Sites[0].Kind);
        Assert.NotEmpty(data.Paths);
        Assert.Equal(data.Paths.Count, data.PathIsTrail.Count);
        // A chute meets a path once, though on seed 1 the volcano's meets one at nearby points well above height 0.
        foreach (Fall fall in data.Falls)
            Assert.All(fall.Crossings, c => Assert.Single(fall.Crossings, o => new V2(o.at.x, o.at.z).DistanceTo(new V2(c.at.x, c.at.z)) < 6.0));
        // The same seed must give the same fingerprint, and seed 2 a different one.
        Assert.Equal(data.Fingerprint(), Generator.Make(loc, 1).Fingerprint());
        Assert.NotEqual(data.Fingerprint(), Generator.Make(loc, 2).Fingerprint());
    }

    [Fact]
    public void CheckWantsTheAltarFarAndReachedOnFoot()
    {
        var d = new LocationData { Liquid = "none", VoidBelow = true, Spawn = new V2(40, 280), Altar = new V2(520, 280) };
        Assert.True(Tools.Check(d, 196).Ok);
        // Every row gets a six-column band at -100, so Check now reports exactly one reason, that
        // the altar cannot be reached.
        for (int i = 0; i < N * N; i++) if (i % N >= 140 && i % N < 146) d.Heights[i] = -100; // a chasm across
        Assert.StartsWith("до алтаря", Tools.Check(d, 196).Reasons.Single());
        // With DeckH all NaN, only the cells set below have a deck; they span columns 138 to 147
        // in row 140, two past each side of the chasm.
        d.DeckH = Enumerable.Repeat(float.NaN, N * N).ToArray();
        for (int x = 138; x < 148; x++) { d.Deck[140 * N + x] = 1; d.DeckH[140 * N + x] = 0; } // a bridge over it
        Assert.True(Tools.Check(d, 196).Ok);
        // Columns from 200 on rise to 12 in one step, which again cuts the way on foot.
        for (int i = 0; i < N * N; i++) if (i % N >= 200) d.Heights[i] = 12; // a cliff
        Assert.StartsWith("до алтаря", Tools.Check(d, 196).Reasons.Single());
        // Columns 190 to 199 climb 1.2 per cell, from 1.2 up to 12, meeting the cliff top at its
        // own height.
        for (int x = 190; x < 200; x++) d.Heights[140 * N + x] = (x - 189) * 1.2f; // a ramp up it
        Assert.True(Tools.Check(d, 196).Ok);
        // The altar now lies 160 from the spawn, less than the 196 passed to Check, and the only
        // reason left says the altar is too close.
        d.Altar = new V2(200, 280);
        Assert.StartsWith("алтарь слишком", Tools.Check(d, 196).Reasons.Single());
    }

    [Fact]
    public void MakeKeepsTheBestAttemptWhenNonePasses()
    {
        // Dead Lands on this seed fails Check on all six attempts.
        const int loc = 6, seed = 26969;
        // Attempt a uses seed + a * 100003, is snapped with 30 and scored 1000 per
        // unreachable-altar reason, 100 per altar-distance reason and 1 per other reason.
        var scores = Enumerable.Range(0, 6).Select(a =>
        {
            LocationData once = Generator.MakeOnce(loc, seed + a * 100003);
            Tools.SnapSites(once, 30.0);
            return Tools.Check(once, 196.0).Reasons.Sum(r => r.StartsWith("до алтаря") ? 1000 : r.StartsWith("алтарь слишком") ? 100 : 1);
        }).ToList();
        Assert.DoesNotContain(0, scores);
        // Make must keep the lowest-scoring attempt; IndexOf picks the first of equal minimums.
        Assert.Equal(scores.IndexOf(scores.Min()), Generator.Make(loc, seed).Retries);
    }

    [Fact]
    public void LinesKeepTheirEnds()
    {
        V2[] line = { new V2(0, 0), new V2(10, 0), new V2(10, 10) };
        // However the corner is rounded, both ends of the line must stay where they were.
        V2[] smooth = Tools.SmoothLine(line, 3);
        Assert.Equal(line[0], smooth[0]);
        Assert.Equal(line[2], smooth[^1]);
        // The line is 10 + 10 = 20 long, so a step of 1.0 gives 21 samples, from 0 to 20. The
        // corner at (10, 0) falls on a sample, so every gap is exactly 1.
        var samples = Tools.Samples(line, 1.0);
        Assert.Equal(21, samples.Count);
        Assert.Equal(line[2], samples[^1]);
        // Zip pairs each sample with the one before it; distances are compared to three decimals.
        Assert.All(samples.Skip(1).Zip(samples), p => Assert.Equal(1.0, p.First.DistanceTo(p.Second), 3));
    }

    [Fact]
    public void ColourCodesReadOrGiveBlack()
    {
        // An empty code reads as opaque black, and "#ff8000" gives red 1, green 128/255, blue 0
        // and alpha 1.
        Assert.Equal(new Col(0f, 0f, 0f, 1f), Col.Html(""));
        Assert.Equal(new Col(1f, 128 / 255f, 0f, 1f), Col.Html("#ff8000"));
    }
}
