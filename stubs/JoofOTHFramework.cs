// Stand-in for the JoofOTHFramework mod framework: its network channels, the hooks around the
// stock winch tick, and whether the game is quitting.
using System;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppFusion;

namespace JoofOTHFramework;

public static class HillNet
{
    // The handler registered for each channel.
    public static readonly Dictionary<string, Delegate> Channels = new();

    public static void Register<T>(string channel, Action<PlayerRef, string, T> handler) => Channels[channel] = handler;

    // Hands on what came in since the last call. Here no session sends anything.
    public static void Tick() { }
}

public static class WinchHooks
{
    public static event Action<Winch> BeforeTick;
    public static event Action<Winch> AfterTick;

    internal static void Before(Winch winch) => BeforeTick?.Invoke(winch);

    internal static void After(Winch winch) => AfterTick?.Invoke(winch);
}

public static class Core
{
    public static bool Quitting { get; set; }
}
