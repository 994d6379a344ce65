using System;
using System.Collections.Generic;
using System.Numerics;

namespace RealisticWinch;

public struct Hit
{
    public Vector3 Point;
    public Vector3 Normal;

    public Hit(Vector3 point, Vector3 normal)
    {
        Point = point;
        Normal = normal;
    }
}

// What the rope can run into. RopeWrap implements it over the game's physics, so RopeMath keeps no
// Unity.
public interface IObstacles
{
    // The first surface along the ray (direction is unit) within distance.
    bool Raycast(Vector3 origin, Vector3 direction, float distance, out Hit hit);

    // Does anything lie within radius of point.
    bool Overlaps(Vector3 point, float radius);

    // The height of the ground up to distance below from, or null where there is none.
    float? GroundBelow(Vector3 from, float distance);
}

public class RopePath
{
    // Points the rope bends around, in order from end a to end b.
    public readonly List<Vector3> Points = new();

    // The direction the rope presses into each point (unit).
    public readonly List<Vector3> Into = new();
}

// How the tension impulse splits: Impulse is what the tick grants, ShareA what end A gets,
// ShareB what end B gets.
public readonly struct Tension
{
    public readonly float Impulse;
    public readonly float ShareA;
    public readonly float ShareB;

    public Tension(float impulse, float shareA, float shareB)
    {
        Impulse = impulse;
        ShareA = shareA;
        ShareB = shareB;
    }

    public static readonly Tension None = new(0f, 0f, 0f);
}

// The numbers, with no Unity in them.
public static class RopeMath
{
    public const float Radius = 0.1f; // Radius of the rope, and so how far it rests off whatever it bends over.
    public const float EndMargin = 0.3f; // Trimmed off a segment where it meets one of the rope's ends.
    public const float WrapMargin = 0.2f; // Trimmed off a segment at a bend point, so what it bends over doesn't block it.
    public const int MaxWraps = 32; // Safety limit, so a rope can never wrap around an object forever.

    public static float PathLength(Vector3 a, IReadOnlyList<Vector3> points, Vector3 b)
    {
        float length = 0f;
        var previous = a;
        foreach (var p in points)
        {
            length += Vector3.Distance(previous, p);
            previous = p;
        }
        return length + Vector3.Distance(previous, b);
    }

    // How much the path turns, in rad.
    public static float BendAngle(Vector3 a, IReadOnlyList<Vector3> points, Vector3 b)
    {
        float angle = 0f;
        var previous = a;
        for (int i = 0; i < points.Count; i++)
        {
            // A straight path adds 0; a single right-angle bend adds π/2.
            var next = i + 1 < points.Count ? points[i + 1] : b;
            angle += Angle(points[i] - previous, next - points[i]);
            previous = points[i];
        }
        return angle;
    }

    public static float Angle(Vector3 u, Vector3 v)
    {
        float l = u.Length(), m = v.Length();
        // Zero-length segments add no angle instead of dividing by zero.
        if (l < 1e-6f || m < 1e-6f)
        {
            return 0f;
        }
        // Rounding can push the cosine just past ±1, where Acos gives NaN.
        return MathF.Acos(Math.Clamp(Vector3.Dot(u, v) / (l * m), -1f, 1f));
    }

    internal static Vector3 Normalized(Vector3 v)
    {
        float l = v.Length();
        return l > 1e-6f ? v / l : Vector3.Zero;
    }

    // Is the straight segment from p to q running into anything, with its ends trimmed by
    // EndMargin or WrapMargin.
    public static bool Blocked(IObstacles world, Vector3 p, Vector3 q, bool trimStart, bool trimEnd, out Hit hit)
    {
        hit = default;
        var d = q - p;
        float length = d.Length();
        float start = trimStart ? EndMargin : WrapMargin;
        float stop = length - (trimEnd ? EndMargin : WrapMargin);
        // A segment too short to test is never blocked. A 2 m segment trimmed at both rope ends is
        // cast from 0.3 to 1.7 m.
        if (stop - start < 0.05f)
        {
            return false;
        }
        var direction = d / length;
        return world.Raycast(p + direction * start, direction, stop - start, out hit);
    }

    // The direction the rope pulls on point where it bends there (not normalized).
    public static Vector3 Bend(Vector3 prev, Vector3 point, Vector3 next)
    {
        // Zero when the rope runs straight through. It points into the inside of the bend:
        // neighbours at -X and +Y give (-1, 1, 0).
        return Normalized(prev - point) + Normalized(next - point);
    }

    // Is the bend still pressing where it was pressing when it was made.
    public static bool PressesIn(Vector3 prev, Vector3 point, Vector3 next, Vector3 into)
    {
        return Vector3.Dot(Bend(prev, point, next), into) > 0f;
    }

    // Keep the rope wrapped around everything it should be. A point comes off once the rope no
    // longer presses into it and the straight line past it is clear; a blocked segment gets a
    // new point. prev* are last frame's ends, used to find where the segment first touched.
    public static void UpdateWraps(IObstacles world, RopePath rope, Vector3 a, Vector3 b, Vector3 prevA, Vector3 prevB, bool hasPrev)
    {
        var points = rope.Points;
        var into = rope.Into;

        // Walks backwards so RemoveAt doesn't shift points still to be visited.
        for (int i = points.Count - 1; i >= 0; i--)
        {
            var prev = i == 0 ? a : points[i - 1];
            var next = i == points.Count - 1 ? b : points[i + 1];
            // A point stays while either the rope still presses on it or the straight line past it
            // is blocked.
            if (!PressesIn(prev, points[i], next, into[i]) && !Blocked(world, prev, next, i == 0, i == points.Count - 1, out _))
            {
                points.RemoveAt(i);
                into.RemoveAt(i);
            }
        }

        int added = 0;
        // Adds at most 4 points per call and never goes past MaxWraps. The bound is re-read after
        // every insert.
        for (int i = 0; i <= points.Count && added < 4 && points.Count < MaxWraps; i++)
        {
            bool toFirstEnd = i == 0;
            bool toSecondEnd = i == points.Count;
            var prev = toFirstEnd ? a : points[i - 1];
            var next = toSecondEnd ? b : points[i];
            if (!Blocked(world, prev, next, toFirstEnd, toSecondEnd, out _))
            {
                continue;
            }
            // Only segments ending at a rope end use last frame's position. Inner points are
            // stored, so their segment's start and end positions match. Without hasPrev FindWrap
            // gets an unmoved segment and lifts it.
            var prevFirst = toFirstEnd && hasPrev ? prevA : prev;
            var prevSecond = toSecondEnd && hasPrev ? prevB : next;
            if (!FindWrap(world, prevFirst, prevSecond, prev, next, toFirstEnd, toSecondEnd, out var point, out var normal)
                || Vector3.DistanceSquared(point, prev) < WrapMargin * WrapMargin || Vector3.DistanceSquared(point, next) < WrapMargin * WrapMargin)
            {
                continue;
            }
            // Falls back to the hit normal when the rope runs straight through the point.
            var bend = Bend(prev, point, next);
            points.Insert(i, point);
            into.Insert(i, bend.LengthSquared() > 1e-8f ? Normalized(bend) : -normal);
            added++;
            // Revisits this index so the new segment from prev to the new point is tested too.
            i--;
        }
    }

    // Where the rope first touches an obstacle while the segment moves from (p0, q0) to (p1, q1).
    // If (p0, q0) is already blocked, the rope is lifted above the middle of the obstacle until
    // it clears. normal points off the obstacle.
    public static bool FindWrap(IObstacles world, Vector3 p0, Vector3 q0, Vector3 p1, Vector3 q1,
                                bool fromCar, bool toEnd, out Vector3 point, out Vector3 normal)
    {
        point = normal = default;
        if (!Blocked(world, p0, q0, fromCar, toEnd, out _))
        {
            // Search for the first blocked position along the move.
            float clearAt = 0f, blockedAt = 1f;
            // 10 halvings resolve the first contact to 1/1024 of the move.
            for (int i = 0; i < 10; i++)
            {
                float t = (clearAt + blockedAt) * 0.5f;
                if (Blocked(world, Vector3.Lerp(p0, p1, t), Vector3.Lerp(q0, q1, t), fromCar, toEnd, out _))
                {
                    blockedAt = t;
                }
                else
                {
                    clearAt = t;
                }
            }
            if (!Blocked(world, Vector3.Lerp(p0, p1, blockedAt), Vector3.Lerp(q0, q1, blockedAt), fromCar, toEnd, out var slid))
            {
                return false;
            }
            normal = slid.Normal;
            // Offset by Radius so the rope rests on the surface instead of in it.
            point = PushOut(world, slid.Point + normal * Radius, normal);
            return true;
        }

        // Cast from both ends to find both faces. The trim flags swap because the ends swap.
        if (!Blocked(world, p1, q1, fromCar, toEnd, out var fromNow) || !Blocked(world, q1, p1, toEnd, fromCar, out var toNow))
        {
            return false;
        }
        // Halfway between where the segment hits from either end.
        var mid = (fromNow.Point + toNow.Point) * 0.5f;

        bool Clear(float s)
        {
            var lift = mid + Vector3.UnitY * s;
            return !Blocked(world, p1, lift, fromCar, false, out _) && !Blocked(world, lift, q1, false, toEnd, out _);
        }

        float start = -1f;
        // Climbs in 0.5 m steps, up to 50 m above the midpoint.
        for (int i = 1; i <= 100; i++)
        {
            if (Clear(0.5f * i))
            {
                start = 0.5f * i;
                break;
            }
        }
        if (start < 0f)
        {
            // No clear height found.
            return false;
        }
        // low is always a clear height. 8 halvings narrow it toward the lowest clear height: from
        // a start of 1.5 m, to about 6 mm.
        float low = start, high = 0f;
        for (int i = 0; i < 8; i++)
        {
            float height = (low + high) * 0.5f;
            if (Clear(height)) low = height; else high = height;
        }
        normal = Vector3.UnitY;
        point = mid + Vector3.UnitY * (low + Radius);
        return true;
    }

    // Backed off along the normal until it lies off whatever it was found hugging.
    private static Vector3 PushOut(IObstacles world, Vector3 p, Vector3 normal)
    {
        // At most 10 steps of Radius (1 m). The point is returned even if it still overlaps.
        for (int i = 0; i < 10 && world.Overlaps(p, 0.05f); p += normal * Radius, i++) { }
        return p;
    }

    // The tension impulse for this tick. sA and sB are how fast the ends move apart. A stretched
    // rope acts as a soft constraint at the given frequency and damping ratio; a slack one only
    // stops the ends from passing the rope length within the tick. Friction over the bends lowers
    // the share that reaches the far end. The impulse is capped at maxTension * dt.
    public static Tension Solve(float pathLength, float ropeLength, float sA, float sB, float bendAngle, float friction,
                                float invA, float invB, float frequency, float dampingRatio, float maxTension, float dt)
    {
        float stretch = pathLength - ropeLength;
        float u = sA + sB;
        float v = sA - sB;
        // Capstan-style loss e^(-μθ), faded in by sliding speed over Radius. At μ 0.3 over π/2 at
        // full slide about 0.62 passes. Near-zero sliding passes almost all.
        float pass = MathF.Exp(-MathF.Max(0f, friction) * bendAngle * Math.Clamp(MathF.Abs(v) / Radius, 0f, 1f));
        // The end moving away faster takes the full share, the other end the reduced one.
        float a = v >= 0f ? 1f : pass;
        float b = v >= 0f ? pass : 1f;
        float invEff = a * invA + b * invB;
        if (invEff < 1e-8f || dt <= 0f)
        {
            return Tension.None;
        }
        float k;
        if (stretch > 0f)
        {
            // Non-positive settings fall back to 3 Hz and critical damping.
            float hz = frequency > 0f ? frequency : 3f;
            float damping = dampingRatio > 0f ? dampingRatio : 1f;
            float w = 2f * MathF.PI * hz;
            float d = 2f * damping + dt * w;
            float gamma = dt * w * d;
            // At 3 Hz, damping 1 and dt 0.02: w ≈ 18.85, d ≈ 2.377, gamma ≈ 0.896, so about 47% of
            // the correction is applied per tick.
            k = gamma / (1f + gamma) * (u + w / d * stretch) / invEff;
        }
        else if (stretch + u * dt > 0f)
        {
            // Just enough to bring the ends to the rope length by the end of the tick. stretch
            // -0.1, u 10, dt 0.02 gives 5 / invEff.
            k = (u + stretch / dt) / invEff;
        }
        else
        {
            return Tension.None;
        }
        // The rope only pulls, never pushes.
        k = Math.Clamp(k, 0f, MathF.Max(0f, maxTension) * dt);
        return k > 0f ? new Tension(k, a, b) : Tension.None;
    }

    // A rope length that stays slack over the straight distance, by at least a metre.
    public static float SlackLength(float ropeLength, float straightDistance)
    {
        // Straight 5 m gives 6 m; straight 20 m gives 22 m.
        return MathF.Max(ropeLength, straightDistance + MathF.Max(1f, straightDistance * Radius));
    }

    // The maximum length raised so the slack length keeps the room left to reel out.
    public static float MaxForSlack(float ropeLength, float maxLength, float slackLength)
    {
        // Rope 10, max 30, slack 22 gives 42, keeping 20 m to reel out.
        return MathF.Max(maxLength, slackLength + MathF.Max(0f, maxLength - ropeLength));
    }

    // The real length after applying what the winch reeled this tick (lengthAfterTick minus
    // slackLength), kept within the length limits.
    public static float CarryOverReeling(float realLength, float slackLength, float lengthAfterTick, float minLength, float maxLength)
    {
        // Real 10, slack 22, reeled to 21.5 gives 9.5 before clamping.
        return Math.Clamp(realLength + (lengthAfterTick - slackLength), minLength, MathF.Max(maxLength, minLength));
    }

    // Points to draw the rope along path. Each segment sags as a parabola by its share of the
    // slack, and is kept just above the ground.
    public static List<Vector3> Sag(IReadOnlyList<Vector3> path, float ropeLength, IObstacles world)
    {
        float length = 0f;
        for (int i = 1; i < path.Count; i++)
        {
            length += Vector3.Distance(path[i - 1], path[i]);
        }
        float slack = MathF.Max(0f, ropeLength - length);

        // path needs at least one point; an empty path throws here.
        var points = new List<Vector3> { path[0] };
        for (int i = 1; i < path.Count; i++)
        {
            var p = path[i - 1];
            var q = path[i];
            float d = Vector3.Distance(p, q);
            // Slack is shared in proportion to segment length.
            float share = length > 0f ? slack * d / length : 0f;
            // Depth of a parabola whose arc is `share` longer than the segment.
            float sag = MathF.Sqrt(3f * d * share / 8f);
            // One step per 0.75 m, 2 to 40. A taut rope gets only the segment's end.
            int steps = slack > 0.01f ? Math.Clamp((int)MathF.Ceiling(d / 0.75f), 2, 40) : 1;
            for (int n = 1; n <= steps; n++)
            {
                float f = (float)n / steps;
                var point = Vector3.Lerp(p, q, f);
                // The segment's own end is never moved, so bend points stay exact.
                if (n < steps && sag > 0.01f)
                {
                    // 4f(1-f) is 1 at the midpoint and 0 at both ends.
                    float hang = sag * 4f * f * (1f - f);
                    var sagged = point - Vector3.UnitY * hang;
                    // Keep the rope just above the ground.
                    float? ground = world.GroundBelow(point + Vector3.UnitY * 1.5f, 1.5f + hang + 0.5f);
                    const float Gap = 0.03f;
                    if (ground.HasValue && ground.Value + Gap > sagged.Y)
                    {
                        sagged.Y = ground.Value + Gap;
                    }
                    point = sagged;
                }
                points.Add(point);
            }
        }
        return points;
    }
}
