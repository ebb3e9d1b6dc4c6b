/*
 * Holds the four copied doors as fixed instances and routes work to them. Init hooks the network
 * bus once, and Tick and Reset go through every door. Each incoming host or client message is
 * offered to the doors in order until one claims it by its wire prefix. The sliding doors look for
 * their copy at pinned positions, while the two swinging doors look relative to their house doors
 * and share the storey's wall states.
 */
using System.Collections.Generic;
using Based.Runtime;
using MelonLoader;
using UnityEngine;

namespace Based.Content.Bungalow;

/// <summary>
/// Stand-in leaves for the bungalow's copied doors: two sliding glass doors on
/// the south front and two swinging doors on the upper storey. The host holds
/// each door's state and hands it to every peer; each stand-in carries its own
/// interactable that opens or closes it.
/// </summary>
internal static class BungalowDoors
{
    /// <summary>
    /// Every house door path starts with this scene path, and CopiedDoor names the copy after the
    /// path's last segment.
    /// </summary>
    private const string House = "@Properties/Bungalow/bungalow/";
    private static readonly Vector3 Up = new(0f, 3f, 0f);

    internal static readonly CopiedDoor Sunroom = new(
        "Sunroom door", "BASED-DOOR1:", "based_bungalow_sunroom",
        House + "Sliding Glass Door", new Vector3(-183.08f, -3.70f, 111.93f),
        swing: false, "complete");

    internal static readonly CopiedDoor Storey = new(
        "Upper storey door", "BASED-DOOR2:", "based_bungalow_storey",
        House + "Sliding Glass Door", new Vector3(-176.08f, -3.70f, 111.93f) + Up,
        swing: false, "complete");

    // The copies in each upper doorway. No pinned root: each copy is looked
    // for at its house door's position plus the door's Offset.
    internal static readonly CopiedDoor Landing = new(
        "Upper landing door", "BASED-DOOR3:", "based_bungalow_storey",
        House + "Classical Wooden door", copyRoot: null, swing: true,
        BungalowStorey.WallStates);

    internal static readonly CopiedDoor Hall = new(
        "Upper hall door", "BASED-DOOR4:", "based_bungalow_storey",
        House + "Classical Wooden door (1)", copyRoot: null, swing: true,
        BungalowStorey.WallStates);

    /// <summary>
    /// Messages are offered in this order; each wire prefix differs, so a message is claimed by one
    /// door.
    /// </summary>
    private static readonly CopiedDoor[] All = { Sunroom, Storey, Landing, Hall };
    private static bool _subscribed;

    internal static void Init()
    {
        // Without the guard, a second Init would add the handlers again and every message would be
        // handled twice.
        if (_subscribed) return;
        NativeBus.HostReceived += OnHost;
        NativeBus.ClientReceived += OnClient;
        _subscribed = true;
    }

    internal static void Tick()
    {
        foreach (CopiedDoor door in All)
        {
            // Each door's failure is caught on its own, so one failing door still lets the others
            // bind and move.
            try { door.Tick(); }
            catch (System.Exception ex) { MelonLogger.Error("[Based] " + door.Name + " tick failed: " + ex); }
        }
    }

    internal static void Reset()
    {
        foreach (CopiedDoor door in All) door.Reset();
    }

    /// <summary>Arguments after the first: sunroom|storey|landing|hall, then state|open|close.</summary>
    internal static string Debug(List<string> args)
    {
        CopiedDoor door = Sunroom;
        int i = 1;
        if (args.Count > 1)
        {
            // A second argument that names no door is taken as the action: [cmd, open] opens the
            // sunroom door, and [cmd, hall] reports the hall door's state.
            CopiedDoor named = args[1] switch
            {
                "sunroom" => Sunroom,
                "storey" => Storey,
                "landing" => Landing,
                "hall" => Hall,
                _ => null
            };
            if (named != null) { door = named; i = 2; }
        }
        string action = args.Count > i ? args[i] : "state";
        return door.Name.ToLowerInvariant() + " " + door.Debug(action);
    }

    private static void OnHost(int peer, string payload)
    {
        foreach (CopiedDoor door in All)
        {
            if (door.OnHost(peer, payload)) return;
        }
    }

    private static void OnClient(string payload)
    {
        foreach (CopiedDoor door in All)
        {
            if (door.OnClient(payload)) return;
        }
    }
}
