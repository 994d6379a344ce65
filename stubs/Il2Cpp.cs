// Stand-in for the game's winch (Il2Cpp.Winch from the game's interop assembly): its ends, lengths,
// reel and strength, its own rope, and its stock tick.
using System;
using JoofOTHFramework;
using UnityEngine;

namespace Il2Cpp;

public class Winch
{
    private static nint count;

    public readonly nint Pointer = ++count;
    public Rigidbody Car; // End a.
    public Rigidbody Hook; // End b: null while unhooked, kinematic when hooked to a tree or rock.
    public float Length, MinLength, MaxLength;
    public float Reel; // -1 reels in, 1 reels out.
    public float ReelSpeed; // Metres a second at full reel.
    public float MaxForce, Frequency, DampingRatio;
    public LineRenderer Rope;

    // Once a physics step.
    public void Tick()
    {
        WinchHooks.Before(this);
        Length = Math.Clamp(Length + Reel * ReelSpeed * Time.fixedDeltaTime, MinLength, MaxLength);
        if (Hook != null)
        {
            Pull();
        }
        WinchHooks.After(this);
    }

    // Where the straight distance passes Length, takes the stretch out within the step, capped by MaxForce.
    private void Pull()
    {
        var apart = Hook.position - Car.position;
        float distance = apart.magnitude;
        float invA = Car.isKinematic ? 0f : 1f / Car.mass;
        float invB = Hook.isKinematic ? 0f : 1f / Hook.mass;
        if (distance <= Length || invA + invB == 0f)
        {
            return;
        }
        var n = apart * (1f / distance);
        float speed = Vector3.Dot(Hook.velocity - Car.velocity, n);
        float dt = Time.fixedDeltaTime;
        float impulse = Math.Clamp((speed + (distance - Length) / dt) / (invA + invB), 0f, MaxForce * dt);
        Car.AddForceAtPosition(n * impulse, Car.position, ForceMode.Impulse);
        Hook.AddForceAtPosition(n * -impulse, Hook.position, ForceMode.Impulse);
    }
}
