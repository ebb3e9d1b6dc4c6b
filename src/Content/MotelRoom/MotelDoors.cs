/*
 * The annex's copied door: the motel unit's wooden door, copied into the annex, gets a stand-in
 * leaf that swings as the host says. Init hooks the network bus once; Tick and Reset go through
 * the door, as BungalowDoors does for the bungalow's.
 */
using Based.Content.Bungalow;
using Based.Runtime;
using MelonLoader;

namespace Based.Content.MotelRoom;

internal static class MotelDoors
{
    /// <summary>
    /// Bound while the annex stands, finished or with its cellar. The copy stands where the
    /// annex places the motel unit: the room's door shifted by the annex's UnitShift.
    /// </summary>
    internal static readonly CopiedDoor Annex = new(
        "Annex door", "BASED-DOOR5:", MotelDefinition.ExpansionId,
        "@Properties/MotelRoom/MotelRoom/Classical Wooden door", copyRoot: null, swing: true,
        "complete", "cellar") { Offset = new UnityEngine.Vector3(0f, 0f, -5.72f) };

    private static bool _subscribed;

    internal static void Init()
    {
        if (_subscribed) return;
        NativeBus.HostReceived += (peer, payload) => Annex.OnHost(peer, payload);
        NativeBus.ClientReceived += payload => Annex.OnClient(payload);
        _subscribed = true;
    }

    internal static void Tick()
    {
        try { Annex.Tick(); }
        catch (System.Exception ex) { MelonLogger.Error("[Based] " + Annex.Name + " tick failed: " + ex); }
    }

    internal static void Reset() => Annex.Reset();
}
