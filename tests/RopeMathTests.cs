using System;
using System.Collections.Generic;
using System.Numerics;
using RealisticWinch;
using UnityEngine.SceneManagement;
using Xunit;

public class RopeMathTests
{
    [Fact]
    public void MeasuresThePathAndHowMuchItTurns()
    {
        var corner = new List<Vector3> { new(10f, 0f, 0f) };
        Assert.Equal(20f, RopeMath.PathLength(Vector3.Zero, corner, new(10f, 10f, 0f)), 0.001f);
        Assert.Equal(MathF.PI / 2f, RopeMath.BendAngle(Vector3.Zero, corner, new(10f, 10f, 0f)), 0.001f);
        Assert.Equal(0f, RopeMath.Angle(Vector3.Zero, Vector3.UnitX));
        Assert.Equal(new Vector3(-1f, 1f, 0f), RopeMath.Bend(new(-1f, 0f, 0f), Vector3.Zero, new(0f, 1f, 0f)));
    }

    [Fact]
    public void TensionOnlyPullsAndOnlyWhereAnEndCanMove()
    {
        // Slack but closing within the tick: just enough to stop at the rope length.
        Assert.Equal(5f, RopeMath.Solve(9.9f, 10f, 5f, 5f, 0f, 0f, 0.5f, 0.5f, 3f, 1f, 1000f, 0.02f).Impulse, 0.001f);
        // Slack and staying slack.
        Assert.Equal(0f, RopeMath.Solve(9f, 10f, 1f, 0f, 0f, 0f, 1f, 1f, 3f, 1f, 1000f, 0.02f).Impulse);
        // Stretched, but the ends close fast enough on their own: the rope never pushes.
        Assert.Equal(0f, RopeMath.Solve(10.1f, 10f, -50f, -50f, 0f, 0f, 1f, 1f, 3f, 1f, 1000f, 0.02f).Impulse);
        // Both ends fixed.
        Assert.Equal(0f, RopeMath.Solve(11f, 10f, 0f, 0f, 0f, 0f, 0f, 0f, 3f, 1f, 1000f, 0.02f).Impulse);
        // Unset spring settings act as 3 Hz, critically damped.
        Assert.Equal(RopeMath.Solve(11f, 10f, 0f, 0f, 0f, 0f, 1f, 1f, 3f, 1f, 1000f, 0.02f).Impulse,
            RopeMath.Solve(11f, 10f, 0f, 0f, 0f, 0f, 1f, 1f, 0f, -1f, 1000f, 0.02f).Impulse);
    }

    [Fact]
    public void TheStockTickGetsSlackAndKeepsItsRoomToReel()
    {
        Assert.Equal(6f, RopeMath.SlackLength(0f, 5f));
        Assert.Equal(30f, RopeMath.SlackLength(30f, 5f));
        Assert.Equal(42f, RopeMath.MaxForSlack(10f, 30f, 22f));
        Assert.Equal(5f, RopeMath.CarryOverReeling(10f, 22f, 10f, 5f, 30f));
    }

    [Fact]
    public void SagsAParabolaByTheSlackButDrawsATautRopeStraight()
    {
        SceneManager.LoadScene("Open air");
        var path = new List<Vector3> { new(0f, 10f, 0f), new(6f, 10f, 0f) };
        Assert.Equal(path, RopeMath.Sag(path, 6f, RopeWrap.World));
        var sagged = RopeMath.Sag(path, 7f, RopeWrap.World);
        Assert.Equal(9, sagged.Count);
        // The midpoint of a 6 m segment with 1 m slack hangs sqrt(3 * 6 * 1 / 8) = 1.5 m.
        Assert.Equal(8.5f, sagged[4].Y, 0.001f);
        Assert.Equal(path[1], sagged[8]);
    }
}
