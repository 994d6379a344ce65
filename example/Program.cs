// Does the host's part: loads the mod as MelonLoader does and runs a winch in a small scene as the
// game would, printing what the mod makes of it every second.
using System;
using System.Linq;
using Il2Cpp;
using RealisticWinch;
using UnityEngine;
using UnityEngine.SceneManagement;

var mod = Hill.Load();
var hill = new Hill();
for (int frame = 1; frame <= 600; frame++)
{
    // Reels out for 3 s, so the rope lies slack on the ground, then reels in.
    hill.Winch.Reel = frame <= 150 ? 1f : -1f;
    hill.Frame(mod);
    if (frame % 50 == 0)
    {
        var rope = RopeWrap.Ropes[hill.Winch.Pointer];
        var drawn = Enumerable.Range(0, rope.Line.positionCount).Select(rope.Line.GetPosition).ToList();
        Console.WriteLine($"{frame * Time.fixedDeltaTime,4:0}s  wraps [{string.Join(" ", rope.Path.Points.Select(p => $"({p.X:0.00}, {p.Y:0.00}, {p.Z:0.00})"))}]"
            + $"  rope {hill.Winch.Length:0.00} m  truck {hill.Winch.Car.velocity.magnitude:0.00} m/s"
            + $"  drawn {drawn.Count} points, lowest {drawn.Min(p => p.y):0.00} m over the ground");
    }
}

// The game's part: a truck winched to a tree, with a rock between them, on flat ground.
public class Hill
{
    public readonly Winch Winch;

    public Hill()
    {
        SceneManager.LoadScene("Hill");
        Box(new(0f, -0.5f, 0f), new(200f, 1f, 200f)); // The ground, its top at 0.
        Box(new(10f, 1f, 0f), new(2f, 2f, 6f)); // The rock, 2 m high.
        var truck = new GameObject("Truck").AddComponent<Rigidbody>();
        truck.position = new(0f, 0.5f, 0f);
        truck.mass = 2000f;
        var hook = new GameObject("Hook").AddComponent<Rigidbody>();
        hook.position = new(20f, 1f, 0f);
        hook.isKinematic = true; // Hooked to the tree.
        Winch = new Winch
        {
            Car = truck, Hook = hook, Length = 21f, MinLength = 2f, MaxLength = 40f, ReelSpeed = 1f,
            MaxForce = 30000f, Frequency = 3f, DampingRatio = 1f,
            Rope = new GameObject("Winch rope").AddComponent<LineRenderer>()
        };
    }

    // As MelonLoader loads a mod.
    public static Mod Load()
    {
        var mod = new Mod();
        mod.OnInitializeMelon();
        return mod;
    }

    public void Frame(Mod mod)
    {
        mod.OnUpdate();
        Winch.Tick();
        // The truck's wheels keep it on the flat ground.
        Winch.Car.velocity = new(Winch.Car.velocity.x, 0f, Winch.Car.velocity.z);
        Engine.Frame();
    }

    private static void Box(Vector3 center, Vector3 size)
    {
        var box = new GameObject("Box").AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }
}
