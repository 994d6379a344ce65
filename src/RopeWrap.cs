using System;
using System.Collections.Generic;
using Il2Cpp;
using MelonLoader;
using UnityEngine;
using Vec = System.Numerics.Vector3;

namespace RealisticWinch;

// Bends each winch's rope around what it runs into, pulls along that bent path around the stock
// winch tick, and draws the rope.
[RegisterTypeInIl2Cpp]
public class RopeWrap : MonoBehaviour
{
    // What the stock tick must not see, kept from BeforeStock to AfterStock.
    public class StockState
    {
        public float Length; // The real rope length.
        public float MaxLength;
        public float Slack; // The length the stock tick got instead.
    }

    // A winch seen ticking with its hook attached.
    internal class Rope
    {
        public readonly RopePath Path = new();
        public Winch Winch;
        public Vec A, B; // Last tick's ends.
        public bool HasPrev;
        public LineRenderer Line;
    }

    // By the winch's native pointer.
    internal static readonly Dictionary<nint, Rope> Ropes = new();
    internal static readonly IObstacles World = new PhysicsObstacles();

    // Il2Cpp builds injected types natively and reaches them through this.
    public RopeWrap(IntPtr pointer) : base(pointer) { }

    public static StockState BeforeStock(Winch w)
    {
        bool hooked = w.Hook != null;
        if (!Ropes.TryGetValue(w.Pointer, out var rope))
        {
            if (!hooked)
            {
                return null;
            }
            Ropes[w.Pointer] = rope = new Rope { Winch = w };
        }
        if (!hooked || !Mod.Wrap.Value)
        {
            // Without wrap points the stock winch works alone.
            rope.Path.Points.Clear();
            rope.Path.Into.Clear();
            rope.HasPrev = false;
            return null;
        }
        Vec a = ToVec(w.Car.position), b = ToVec(w.Hook.position);
        RopeMath.UpdateWraps(World, rope.Path, a, b, rope.A, rope.B, rope.HasPrev);
        rope.A = a;
        rope.B = b;
        rope.HasPrev = true;
        if (rope.Path.Points.Count == 0)
        {
            return null;
        }
        // A rope slack over the straight line, so the stock tick neither pulls nor stops reeling.
        var state = new StockState { Length = w.Length, MaxLength = w.MaxLength, Slack = RopeMath.SlackLength(w.Length, Vec.Distance(a, b)) };
        w.Length = state.Slack;
        w.MaxLength = RopeMath.MaxForSlack(state.Length, state.MaxLength, state.Slack);
        return state;
    }

    public static void AfterStock(Winch w, StockState state)
    {
        // What the stock tick reeled counts on the real length.
        w.Length = RopeMath.CarryOverReeling(state.Length, state.Slack, w.Length, w.MinLength, state.MaxLength);
        w.MaxLength = state.MaxLength;
        var rope = Ropes[w.Pointer];
        var points = rope.Path.Points;
        // Each end is pulled toward its neighbouring wrap point.
        var toA = RopeMath.Normalized(points[0] - rope.A);
        var toB = RopeMath.Normalized(points[^1] - rope.B);
        var tension = RopeMath.Solve(RopeMath.PathLength(rope.A, points, rope.B), w.Length,
            -Vec.Dot(ToVec(w.Car.velocity), toA), -Vec.Dot(ToVec(w.Hook.velocity), toB),
            RopeMath.BendAngle(rope.A, points, rope.B), Mod.Friction.Value, InverseMass(w.Car), InverseMass(w.Hook),
            w.Frequency, w.DampingRatio, w.MaxForce, Time.fixedDeltaTime);
        Pull(w.Car, toA * tension.Impulse * tension.ShareA);
        Pull(w.Hook, toB * tension.Impulse * tension.ShareB);
    }

    // Draws each rope along its bends, sagging by its slack onto the ground, in place of the game's.
    private void LateUpdate()
    {
        foreach (var rope in Ropes.Values)
        {
            var w = rope.Winch;
            bool draw = Mod.Visual.Value && w.Hook != null;
            var line = rope.Line ??= NewLine();
            line.enabled = draw;
            w.Rope.enabled = !draw;
            if (!draw)
            {
                continue;
            }
            var path = new List<Vec> { ToVec(w.Car.position) };
            path.AddRange(rope.Path.Points);
            path.Add(ToVec(w.Hook.position));
            var points = RopeMath.Sag(path, w.Length, World);
            line.positionCount = points.Count;
            for (int i = 0; i < points.Count; i++)
            {
                line.SetPosition(i, ToUnity(points[i]));
            }
        }
    }

    // Under the host object, so the line is kept across scene loads with it.
    private LineRenderer NewLine()
    {
        var holder = new GameObject("Rope");
        holder.transform.SetParent(transform);
        return holder.AddComponent<LineRenderer>();
    }

    private static void Pull(Rigidbody body, Vec impulse) => body.AddForceAtPosition(ToUnity(impulse), body.position, ForceMode.Impulse);

    // Kinematic bodies, such as a hook on a tree, don't move.
    private static float InverseMass(Rigidbody body) => body.isKinematic ? 0f : 1f / body.mass;

    private static Vec ToVec(Vector3 v) => new(v.x, v.y, v.z);

    private static Vector3 ToUnity(Vec v) => new(v.X, v.Y, v.Z);

    // The rope runs into whatever the game's physics can hit.
    private class PhysicsObstacles : IObstacles
    {
        public bool Raycast(Vec origin, Vec direction, float distance, out Hit hit)
        {
            bool found = Physics.Raycast(ToUnity(origin), ToUnity(direction), out var info, distance);
            hit = new Hit(ToVec(info.point), ToVec(info.normal));
            return found;
        }

        public bool Overlaps(Vec point, float radius) => Physics.CheckSphere(ToUnity(point), radius);

        public float? GroundBelow(Vec from, float distance) =>
            Physics.Raycast(ToUnity(from), new Vector3(0f, -1f, 0f), out var info, distance) ? info.point.y : null;
    }
}
