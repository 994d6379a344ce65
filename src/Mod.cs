/*
 * Sets up three user settings, registers a network channel, and wraps each winch tick with
 * RopeWrap. Before a tick, RopeWrap.BeforeStock may return a state, which is stored per winch.
 * After the tick, that state is handed to RopeWrap.AfterStock. Each frame it also ticks HillNet
 * and creates a hidden, persistent object carrying the RopeWrap component when none exists.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using Il2CppFusion;
using JoofOTHFramework;
using UnityEngine;

namespace RealisticWinch;

public class Mod : MelonMod
{
    internal const string Channel = "RealisticWinch";
    internal static MelonLogger.Instance Log;

    internal static MelonPreferences_Entry<bool> Wrap;
    internal static MelonPreferences_Entry<float> Friction;
    internal static MelonPreferences_Entry<bool> Visual;

    private GameObject host;

    /// <summary>
    /// Keyed by winch pointer. An entry exists only when BeforeStock returned non-null, and
    /// AfterTick removes it, so a state never leaks into a later tick.
    /// </summary>
    private static readonly Dictionary<nint, RopeWrap.StockState> stock = new();

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        var settings = MelonPreferences.CreateCategory(Channel);
        Wrap = settings.CreateEntry("Wrap", true,
            description: "The winch rope bends around rocks, trees and terrain instead of passing through them, like a rope over a pulley. Lets two winched trucks hang off each other over an arch. In multiplayer the host needs RealisticWinch too.");
        Friction = settings.CreateEntry("Friction", 0.3f,
            description: "Friction where the rope bends over something (0 = frictionless pulley). Higher = the far side feels less of the pull.");
        Visual = settings.CreateEntry("Visual", true,
            description: "Draw the winch rope following its bends and lying on the ground when slack, instead of the game's rope.");

        // Register the channel; incoming messages are ignored.
        HillNet.Register<object>(Channel, (_, _, _) => { });

        WinchHooks.BeforeTick += w =>
        {
            var state = RopeWrap.BeforeStock(w);
            if (state != null)
            {
                stock[w.Pointer] = state;
            }
        };
        WinchHooks.AfterTick += w =>
        {
            if (stock.Remove(w.Pointer, out var state))
            {
                RopeWrap.AfterStock(w, state);
            }
        };
    }

    public override void OnUpdate()
    {
        HillNet.Tick();
        // HillNet.Tick runs every frame. The host object is built only while none exists and the
        // game isn't quitting.
        if (host != null || Core.Quitting)
        {
            return;
        }
        host = new GameObject(Channel)
        {
            hideFlags = HideFlags.HideAndDontSave | HideFlags.DontSaveInEditor
        };
        // Keeps the RopeWrap component alive across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<RopeWrap>();
    }
}
