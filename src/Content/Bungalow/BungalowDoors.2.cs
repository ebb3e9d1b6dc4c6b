/*
 * Keeps four copied bungalow doors and passes the game loop, debug commands and network messages
 * on to them. Init subscribes the host and client handlers once, and Tick then advances every door
 * on each call. Each incoming payload goes to the doors in turn until one claims it by its wire
 * prefix.
 */
using MelonLoader;
using UnityEngine;
using Based.Runtime;
using System;
using System.Collections.Generic;

namespace Based.Content.Bungalow;

internal static class BungalowDoors
{
    private const string House = "@Properties/Bungalow/bungalow/";

    /// <summary>
    /// The flag makes repeated calls harmless, so the handlers never get attached twice and never
    /// handle a message twice.
    /// </summary>
    internal static void Init()
    {
        if (_subscribed) return;
        NativeBus.HostReceived += OnHost;
        NativeBus.ClientReceived += OnClient;
        _subscribed = true;
    }

    internal static void Tick()
    {
        // Each door is guarded on its own, so one door throwing is logged and does not stop the
        // doors after it.
        foreach (var door in All)
            try { door.Tick(); }
            catch (Exception exception) { MelonLogger.Error("[Based] " + door.Name + " tick failed: " + exception); }
    }

    /// <summary>
    /// An optional door name in args[1] moves the action to args[2]. For example,
    /// ["d","hall","open"] opens Hall, ["d","close"] closes Sunroom, and ["d"] reports Sunroom's
    /// state.
    /// </summary>
    internal static string Debug(List<string> args)
    {
        var door = Sunroom;
        int offset = 1;

        if (args.Count > 1)
        {
            var named = args[1] switch { "sunroom" => Sunroom, "storey" => Storey, "landing" => Landing, "hall" => Hall, _ => null };
            if (named is not null) { door = named; offset = 2; }
        }

        return door.Name.ToLowerInvariant() + " " + door.Debug(args.Count > offset ? args[offset] : "state");
    }

    private static readonly Vector3 Up = new Vector3(0, 3f, 0);

    internal static readonly CopiedDoor Sunroom = new("Sunroom door", "BASED-DOOR1:", "based_bungalow_sunroom",
        "@Properties/Bungalow/bungalow/Sliding Glass Door", new Vector3(-183.08f, -3.7f, 111.93f),
        swing: false, states: new[] { "complete" });

    // The same slide one floor up.
    internal static readonly CopiedDoor Storey = new("Upper storey door", "BASED-DOOR2:", "based_bungalow_storey",
        "@Properties/Bungalow/bungalow/Sliding Glass Door", new Vector3(-176.08f, -3.7f, 111.93f) + Up,
        swing: false, states: new[] { "complete" });

    /// <summary>
    /// A null copy root makes the door look for its copy 3 units above the house door it copies.
    /// </summary>
    internal static readonly CopiedDoor Landing = new("Upper landing door", "BASED-DOOR3:", "based_bungalow_storey",
        "@Properties/Bungalow/bungalow/Classical Wooden door", null,
        swing: true, states: BungalowStorey.WallStates);

    internal static readonly CopiedDoor Hall = new("Upper hall door", "BASED-DOOR4:", "based_bungalow_storey",
        "@Properties/Bungalow/bungalow/Classical Wooden door (1)", null,
        swing: true, states: BungalowStorey.WallStates);

    /// <summary>
    /// Static fields initialise in the order they are written, so this array has to come after the
    /// four doors or it would hold nulls.
    /// </summary>
    private static readonly CopiedDoor[] All = { Sunroom, Storey, Landing, Hall };

    #region Network

    private static bool _subscribed;

    /// <summary>
    /// The first door whose prefix matches claims the payload, including a malformed one, so the
    /// search stops there.
    /// </summary>
    private static void OnHost(int peer, string payload)
    {
        foreach (var door in All) if (door.OnHost(peer, payload)) return;
    }

    private static void OnClient(string payload)
    {
        foreach (var door in All) if (door.OnClient(payload)) return;
    }

    #endregion
}
