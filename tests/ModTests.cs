/*
 * Runs the winch mod end to end: each test builds a fresh Hill, steps it one frame with the shared
 * mod, and then checks the rope's wrap points, the body velocities, the lengths and the drawn
 * line. The static constructor writes a settings file before loading, so every setting but
 * Friction takes its default. Tests that change a static setting put it back in a finally block,
 * because settings, hooks and hosts outlive each test and the tests run one at a time.
 */
using System.IO;
using System.Linq;
using JoofOTHFramework;
using RealisticWinch;
using UnityEngine;
using Xunit;

// The engine, the hooks and the settings are shared, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ModTests
{
    private static readonly Mod mod;

    // Loaded once, as MelonLoader does, over a settings file that sets only Friction.
    static ModTests()
    {
        Directory.CreateDirectory("UserData");
        // Only Friction is written, so Wrap and Visual must come out of their defaults, and the
        // first test expects both to be true.
        File.WriteAllText("UserData/MelonPreferences.cfg", "[RealisticWinch]\n# Higher = less pull\nFriction = 0.5\n");
        mod = Hill.Load();
    }

    /// <summary>
    /// Finds this hill's rope state, keyed by the winch's Pointer, which the frame is expected to
    /// have filled.
    /// </summary>
    private static RopeWrap.Rope Rope(Hill hill) => RopeWrap.Ropes[hill.Winch.Pointer];

    [Fact]
    public void SettingsComeFromTheFileElseTheirDefaults()
    {
        Assert.True(Mod.Wrap.Value);
        Assert.True(Mod.Visual.Value);
        Assert.Equal(0.5f, Mod.Friction.Value);
    }

    [Fact]
    public void RegistersTheChannelAndBuildsTheHostOnceButNotWhileQuitting()
    {
        Assert.True(HillNet.Channels.ContainsKey(Mod.Channel));
        var loaded = new Mod();
        int hosts = UnityEngine.Object.FindObjectsOfType<RopeWrap>().Length;
        // An update made while quitting must leave the RopeWrap count unchanged.
        Core.Quitting = true;
        loaded.OnUpdate();
        Core.Quitting = false;
        Assert.Equal(hosts, UnityEngine.Object.FindObjectsOfType<RopeWrap>().Length);
        // Two updates after quitting ends must add exactly one host, so the second call must not
        // build another.
        loaded.OnUpdate();
        loaded.OnUpdate();
        Assert.Equal(hosts + 1, UnityEngine.Object.FindObjectsOfType<RopeWrap>().Length);
    }

    [Fact]
    public void WrapsOverTheRockAndComesOffOnceTheStraightLineClears()
    {
        var hill = new Hill();
        hill.Frame(mod);
        var point = Assert.Single(Rope(hill).Path.Points);
        // The single wrap point sits at x = 10, just above height 2.
        Assert.Equal(10f, point.X, 0.01f);
        Assert.InRange(point.Y, 2.1f, 2.4f);
        // With the car raised to y = 5 the straight line clears the rock, so the point must come
        // off.
        hill.Winch.Car.position = new(0f, 5f, 0f);
        hill.Frame(mod);
        Assert.Empty(Rope(hill).Path.Points);
    }

    [Fact]
    public void SweptDownOntoTheRockRestsOnBothTopCorners()
    {
        var hill = new Hill();
        hill.Winch.Car.position = new(0f, 5f, 0f);
        hill.Frame(mod);
        Assert.Empty(Rope(hill).Path.Points);
        // Lowering the car from 5 to 0.5 sweeps the rope down onto the rock, so it must catch on
        // both top corners, near x = 9 and x = 11.
        hill.Winch.Car.position = new(0f, 0.5f, 0f);
        hill.Frame(mod);
        var points = Rope(hill).Path.Points;
        Assert.Equal(2, points.Count);
        Assert.InRange(points[0].X, 8.8f, 9.2f);
        Assert.InRange(points[1].X, 10.8f, 11.2f);
        Assert.All(points, p => Assert.InRange(p.Y, 1.95f, 2.3f));
    }

    [Fact]
    public void PullsAlongTheBentPathWithFrictionLoweringTheFarEndsShare()
    {
        float HookPull(float friction)
        {
            Mod.Friction.Value = friction;
            var hill = new Hill();
            hill.Winch.Length = 18f;
            hill.Winch.Hook.isKinematic = false;
            hill.Winch.Hook.mass = 2000f;
            // The truck backs away, so the rope slides over the rock toward it.
            hill.Winch.Car.velocity = new(-2f, 0f, 0f);
            hill.Frame(mod);
            Assert.Single(Rope(hill).Path.Points);
            // The backing truck is slowed from -2 but not reversed, and the hook is lifted.
            Assert.InRange(hill.Winch.Car.velocity.x, -1.9f, 0f);
            Assert.True(hill.Winch.Hook.velocity.y > 0f);
            return -hill.Winch.Hook.velocity.x;
        }

        try
        {
            float frictionless = HookPull(0f);
            // With friction at 0.5, the hook's pull must fall between half and 95% of the
            // frictionless pull.
            Assert.InRange(HookPull(0.5f), 0.5f * frictionless, 0.95f * frictionless);
        }
        finally
        {
            Mod.Friction.Value = 0.5f;
        }
    }

    [Fact]
    public void ReelingCountsOnTheRealLengthWhileWrapped()
    {
        var hill = new Hill();
        hill.Winch.Reel = -1f;
        hill.Frame(mod);
        Assert.Single(Rope(hill).Path.Points);
        // Reeling in at rate -1 for one fixed step from a length of 21 must give 21 minus
        // fixedDeltaTime, with MaxLength left at 40.
        Assert.Equal(21f - Time.fixedDeltaTime, hill.Winch.Length, 0.001f);
        Assert.Equal(40f, hill.Winch.MaxLength);
    }

    [Fact]
    public void WrapOffLeavesTheStockWinchAlone()
    {
        Mod.Wrap.Value = false;
        try
        {
            var hill = new Hill();
            hill.Winch.Length = 18f;
            hill.Frame(mod);
            Assert.Empty(Rope(hill).Path.Points);
            Assert.Equal(18f, hill.Winch.Length);
            // The stock tick pulls the truck straight at the tree, through the rock.
            Assert.True(hill.Winch.Car.velocity.x > 0f);
        }
        finally
        {
            Mod.Wrap.Value = true;
        }
    }

    [Fact]
    public void DrawsTheRopeOverItsWrapPointAndOnTheGroundInPlaceOfTheGames()
    {
        var hill = new Hill();
        hill.Winch.Length = 30f;
        hill.Frame(mod);
        var rope = Rope(hill);
        var drawn = Enumerable.Range(0, rope.Line.positionCount).Select(rope.Line.GetPosition).ToList();
        var point = rope.Path.Points[0];
        Assert.Contains(drawn, p => p.x == point.X && p.y == point.Y);
        // The lowest drawn position lies just above the ground, between 0.01 and 0.05.
        Assert.InRange(drawn.Min(p => p.y), 0.01f, 0.05f);
        Assert.True(rope.Line.enabled);
        Assert.False(hill.Winch.Rope.enabled);
        // Turning Visual off on the same hill must hide the mod's line and turn the game's rope
        // back on.
        Mod.Visual.Value = false;
        try
        {
            hill.Frame(mod);
            Assert.False(rope.Line.enabled);
            Assert.True(hill.Winch.Rope.enabled);
        }
        finally
        {
            Mod.Visual.Value = true;
        }
    }
}
