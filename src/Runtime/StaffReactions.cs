/*
 * Host-side requests to turn a courier's head or show an emotion are serialized as a prefixed JSON
 * packet and sent to every player connection. Each receiving client, the host's own included,
 * finds the employee by GUID in OnClient and either queues a timed head turn or applies an emotion
 * override. Held poses never travel as packets: only the host keeps them in a list and drives the
 * networked animation bool, reasserting it once a second and lowering it on expiry or when the
 * employee starts moving. Tick must run every frame everywhere, and clients also use it to send
 * their held item to the host once a second, which stores it per player for TryRemoteHand.
 * Initialize hooks the two bus handlers; Reset lowers raised poses and clears all shared state.
 */
using System;
using System.Collections.Generic;
using Il2CppFishNet;
using Newtonsoft.Json;
using UnityEngine;

namespace Based.Runtime;

/// <summary>
/// Makes couriers and staff visibly take in what the player does.
///
/// The host owns the truth of their world, so the host is also the one that turns a
/// head and raises a hand. A look or an emote travels: the host says it once on the native
/// wire and every client, the host's own included, plays it on its copy of the courier.
/// A held pose (an idle dance, hands up) rides the NPC's networked animation bool, so a
/// dancing courier really dances on every screen.
/// </summary>
internal static class StaffReactions
{
    /// <summary>
    /// Prefix that marks a reaction packet on the shared bus; OnClient ignores any payload that
    /// does not start with it (ordinal comparison), and the JSON follows right after it.
    /// </summary>
    private const string Wire = "based/react:";
    // Clients tell the host which hand the local player holds, for everyone's NPC stock.
    private const string HandWire = "based/hand:";

    /// <summary>
    /// Wire shape of one reaction, with one-letter JSON names to keep messages short. Player and
    /// TargetNpc are alternatives: OnClient uses TargetNpc when it is non-empty and only otherwise
    /// searches players by code.
    /// </summary>
    private sealed class Packet
    {
        [JsonProperty("n")] public string Npc = "";
        [JsonProperty("k")] public string Kind = ""; // look | emote
        [JsonProperty("p")] public string Player = ""; // the player to look at
        [JsonProperty("v")] public string Value = ""; // emotion
        [JsonProperty("s")] public float Seconds;
        [JsonProperty("t")]
        public string TargetNpc = ""; // the person to look at, if not a player
    }

    /// <summary>
    /// A head turn playing on this machine until Until, which is local Time.time. Tick re-applies
    /// it every frame and drops it when time is up or the employee or target is gone.
    /// </summary>
    private sealed class Look
    {
        internal Il2CppScheduleOne.Employees.Employee Employee;
        internal Transform Target;
        internal float Until;
    }

    /// <summary>
    /// A pose held on the host only. NextAssert starts at 0, so the first Tick after Hold sets the
    /// bool at once.
    /// </summary>
    private sealed class Pose
    {
        internal Il2CppScheduleOne.Employees.Employee Employee;
        /// <summary>Our Animator parameter, never a game hash we cannot see.</summary>
        internal string Bool = "";
        internal float Until;
        internal float NextAssert;
    }

    /// <summary>
    /// Animator bool names for Dance; one is picked at random per call.
    /// </summary>
    private static readonly string[] Dances = { "IsDancing1", "IsDancing2", "IsDancing3" };
    private static readonly List<Look> _looks = new();
    private static readonly List<Pose> _poses = new();

    /// <summary>Player id to the hand that player holds, as its client reports it.</summary>
    private static readonly Dictionary<string, (string Kind, string Name)> _hands =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Time.time before which a client does not check its hand again, giving at most one report per
    /// second.
    /// </summary>
    private static float _nextHand;
    /// <summary>
    /// Last "kind|name" sent to the host, so an unchanged hand is not resent; Reset empties it so
    /// the first check after a reset always sends.
    /// </summary>
    private static string _sentHand = "";
    private static bool _started;

    /// <summary>
    /// Call once: each extra call adds the handlers again, and every packet would then be handled
    /// once per subscription.
    /// </summary>
    internal static void Initialize()
    {
        NativeBus.ClientReceived += OnClient;
        NativeBus.HostReceived += OnHost;
    }

    internal static void Reset()
    {
        // Put down whatever we raised. A held pose sent to the host would otherwise stay.
        foreach (Pose p in _poses)
        {
            // Lowering goes through the networked setter, so clients see the pose drop too.
            // Entries exist only on the host, because Hold refuses on clients.
            SetBool(p.Employee, p.Bool, false);
        }

        _looks.Clear();
        _poses.Clear();
        _hands.Clear();
        _sentHand = "";
        _started = false;
    }

    // ----- asking, on the host

    internal static void LookAt(Il2CppScheduleOne.Employees.Employee employee,
        Il2CppScheduleOne.PlayerScripts.Player player, float seconds) =>
        Send(employee, "look", player, "", seconds);

    /// <summary>
    /// Turns a courier to face a colleague instead of a player. A player look still goes through
    /// <see cref="LookAt(Il2CppScheduleOne.Employees.Employee, Il2CppScheduleOne.PlayerScripts.Player, float)"/>.
    /// </summary>
    internal static void LookAt(Il2CppScheduleOne.Employees.Employee employee,
        Il2CppScheduleOne.Employees.Employee colleague, float seconds) =>
        Send(employee, "look", null, "", seconds, colleague);

    /// <summary>
    /// Only takes effect on the host, because Send returns on clients; each client checks the
    /// emotion name against its own emotion manager.
    /// </summary>
    internal static void Emote(Il2CppScheduleOne.Employees.Employee employee, string emotion, float seconds) =>
        Send(employee, "emote", null, emotion, seconds);

    internal static void Dance(Il2CppScheduleOne.Employees.Employee employee, float seconds)
    {
        // The int overload of Random.Range excludes the upper bound, so the index is 0, 1 or 2.
        string dance = Dances[UnityEngine.Random.Range(0, Dances.Length)];
        Hold(employee, dance, seconds);
        // This log line runs even when Hold refused because the call came from a client.
        Mod.Log($"Reaction: {employee.FirstName} dances ({dance}) for {(int)seconds} s.");
    }

    internal static void HandsUp(Il2CppScheduleOne.Employees.Employee employee, float seconds)
    {
        Hold(employee, "HandsUp", seconds);
        Mod.Log($"Reaction: {employee.FirstName} raises the hands for {(int)seconds} s.");
    }

    /// <summary>What a player replicates as their hand, if they reported one.</summary>
    internal static bool TryRemoteHand(Il2CppScheduleOne.PlayerScripts.Player player, out string kind, out string name)
    {
        kind = name = "";
        // False for a null PlayerCode or a player that never reported. ReportHand never runs on
        // the server, so on the host its own player is never found here.
        if (player.PlayerCode == null || !_hands.TryGetValue(player.PlayerCode, out (string Kind, string Name) hand))
        {
            return false;
        }

        (kind, name) = hand;
        return true;
    }

    // ----- every tick, on host and clients

    internal static void Tick()
    {
        float now = Time.time;
        // Returns at once on the host and, on a client, sends at most once per second.
        ReportHand(now);

        // 1) Head turns play out on whoever renders them. On a client that is the client's
        //    own copy of the courier, which is what the player watches.
        for (int i = _looks.Count - 1; i >= 0; i--)
        {
            Look l = _looks[i];
            if (now >= l.Until || l.Employee == null || l.Target == null)
            {
                _looks.RemoveAt(i);
                continue;
            }

            try
            {
                // Aims 1.6 m above the target's transform position, with priority 7. This is
                // re-applied every frame, so the look holds for the whole duration.
                l.Employee.Avatar?.LookController?.OverrideLookTarget(
                    l.Target.position + Vector3.up * 1.6f, 7, false);
            }
            catch (Exception e)
            {
                Mod.Warn($"Reaction: head turn of {l.Employee.FirstName} failed and stops: {e.Message}");
                // A failing head turn is dropped for good, rather than warning again every frame.
                _looks.RemoveAt(i);
            }
        }

        // 2) Held poses (dance, hands up). These ride a replicated bool, so only the host
        //    holds them; the value reaches every client by itself.
        if (!InstanceFinder.IsServer)
        {
            return;
        }

        for (int i = _poses.Count - 1; i >= 0; i--)
        {
            Pose p = _poses[i];
            if (p.Employee == null)
            {
                _poses.RemoveAt(i);
                continue;
            }

            // An employee without a Movement component counts as not walking.
            bool walking = p.Employee.Movement != null && p.Employee.Movement.IsMoving;
            if (now >= p.Until || walking)
            {
                // A courier handed a package while dancing or with the hands up has to
                // get up: a pose is never worth stalling a delivery for.
                SetBool(p.Employee, p.Bool, false);
                if (walking)
                {
                    Mod.Log($"Reaction: {p.Employee.FirstName} stops {p.Bool}: it walks.");
                }

                _poses.RemoveAt(i);
                continue;
            }

            // Assert again once a second, so a setter that failed once still lands.
            if (now >= p.NextAssert)
            {
                // Worked timing: a pose added at t=10 has NextAssert 0, so the bool is set on the
                // first tick, then again at about 11, 12 and so on, until Until or movement ends
                // it.
                p.NextAssert = now + 1f;
                SetBool(p.Employee, p.Bool, true);
            }
        }
    }

    /// <summary>
    /// Validates and records a pose; Tick does the actual setting, so nothing visible happens until
    /// the next Tick.
    /// </summary>
    private static void Hold(Il2CppScheduleOne.Employees.Employee employee, string animatorBool, float seconds)
    {
        // A pose is a replicated bool. On a client it would be set on a copy the server
        // never sees, and the next server sync flips it straight back. Only the host sets it.
        if (!InstanceFinder.IsServer)
        {
            Mod.Warn($"Reaction: {animatorBool} asked on a client; only the host sets it.");
            return;
        }

        // One pose per courier and bool; a second dance just replaces the first one.
        _poses.RemoveAll(p =>
            p.Employee != null && p.Employee.Pointer == employee.Pointer && p.Bool == animatorBool);

        // The RemoveAll above matches on the native Pointer and the exact bool name. A repeat of
        // the same bool restarts its timer, while a different bool for the same employee is kept
        // alongside.
        _poses.Add(new Pose { Employee = employee, Bool = animatorBool, Until = Time.time + seconds, NextAssert = 0f });
    }

    private static void SetBool(Il2CppScheduleOne.Employees.Employee employee, string animatorBool, bool value)
    {
        // Failures are only logged; Tick's once-a-second reassert retries a raise, but a failed
        // lowering is not retried because the entry is removed.
        try
        {
            // Setting an animation bool through the networked setter replicates it to every client.
            employee.SetAnimationBool_Networked(null, animatorBool, value);
        }
        catch (Exception e)
        {
            Mod.Warn($"Reaction: {animatorBool}={value} for {employee.FirstName} failed: {e.Message}");
        }
    }

    // ----- the wire

    private static void Send(Il2CppScheduleOne.Employees.Employee employee, string kind,
        Il2CppScheduleOne.PlayerScripts.Player? player, string value, float seconds,
        Il2CppScheduleOne.Employees.Employee? colleague = null)
    {
        // Reactions travel from the host: it is the one with the courier's true position,
        // and its NPCs are the ones every client renders.
        if (!InstanceFinder.IsServer)
        {
            // Clients return silently here, unlike Hold, which warns.
            return;
        }

        // Npc carries the GUID as a string, and Find on the receiver compares it to
        // GUID.ToString(). Player is empty for a colleague look, and TargetNpc is empty for a
        // player look.
        Packet packet = new()
        {
            Npc = employee.GUID.ToString(),
            Kind = kind,
            Player = player?.PlayerCode ?? "",
            Value = value,
            Seconds = seconds,
            TargetNpc = colleague != null ? colleague.GUID.ToString() : ""
        };
        string message = Wire + JsonConvert.SerializeObject(packet);

        // Counts only successful sends, for the log line.
        int sent = 0;
        // The host's own player is in this list too, which is how the host's local client receives
        // and plays the reaction.
        var all = Il2CppScheduleOne.PlayerScripts.Player.PlayerList;
        for (int i = 0; all != null && i < all.Count; i++)
        {
            // Players without a connection are skipped and not counted.
            var peer = all[i]?.Connection;
            if (peer == null)
            {
                continue;
            }

            try
            {
                NativeBus.SendToPeer(peer.ClientId, message);
                sent++;
            }
            catch (Exception e)
            {
                Mod.Warn($"Reaction: {kind} to peer {peer.ClientId} failed: {e.Message}");
            }
        }

        string target = kind == "look" ? $"looks at {(colleague != null ? colleague.FirstName : player?.PlayerName ?? "?")}" : $"{kind} {value}";
        Mod.Log($"Reaction: {employee.FirstName} {target} for {(int)seconds} s ({sent} peers).");
    }

    /// <summary>On a client, including the host's own listen client.</summary>
    private static void OnClient(string payload)
    {
        // Other features share this bus, so a payload without the reaction prefix is left for
        // them.
        if (!payload.StartsWith(Wire, StringComparison.Ordinal))
        {
            return;
        }

        Packet? packet;
        try
        {
            packet = JsonConvert.DeserializeObject<Packet>(payload.Substring(Wire.Length));
        }
        catch (Exception e)
        {
            Mod.Warn($"Reaction: unreadable message from the host: {e.Message}");
            return;
        }

        // JsonConvert returns null for a JSON null literal instead of throwing.
        if (packet == null)
        {
            Mod.Warn("Reaction: empty message from the host.");
            return;
        }

        // The employee is found by GUID in this machine's EmployeeManager; one it does not list is
        // dropped with a warning.
        Il2CppScheduleOne.Employees.Employee? employee = Find(packet.Npc);
        if (employee == null)
        {
            Mod.Warn($"Reaction: {packet.Kind} for unknown employee {packet.Npc} dropped.");
            return;
        }

        switch (packet.Kind)
        {
            case "look":
            {
                Transform? target = null;
                if (!string.IsNullOrEmpty(packet.TargetNpc))
                {
                    // Every unit knows every colleague by guid, so the same packet turns a
                    // courier to face a cleaner on any screen.
                    Il2CppScheduleOne.Employees.Employee? colleague = Find(packet.TargetNpc);
                    // A colleague that is not found leaves target null, and the warning below
                    // drops the look.
                    target = colleague != null ? colleague.transform : null;
                }
                else
                {
                    // A linear search by PlayerCode, stopping at the first match.
                    var all = Il2CppScheduleOne.PlayerScripts.Player.PlayerList;
                    for (int i = 0; all != null && i < all.Count; i++)
                    {
                        if (all[i] != null && all[i].PlayerCode == packet.Player)
                        {
                            target = all[i].transform;
                            break;
                        }
                    }
                }

                if (target == null)
                {
                    // Only one of the two ids is non-empty, so the concatenation prints whichever
                    // applies.
                    Mod.Warn($"Reaction: look target {packet.Player}{packet.TargetNpc} not found.");
                    return;
                }

                // One look per employee: a new look replaces the old one rather than stacking.
                _looks.RemoveAll(l => l.Employee != null && l.Employee.Pointer == employee.Pointer);
                // Until uses this machine's own clock plus the sent duration, so host and client
                // clocks need not agree.
                _looks.Add(new Look { Employee = employee, Target = target, Until = Time.time + packet.Seconds });
                break;
            }
            case "emote":
            {
                try
                {
                    Il2CppScheduleOne.AvatarFramework.Emotions.AvatarEmotionManager? manager =
                        employee.Avatar?.EmotionManager;
                    if (manager == null)
                    {
                        Mod.Warn($"Reaction: {employee.FirstName} has no emotion manager.");
                        return;
                    }

                    // Unknown emotion names are refused here rather than passed to
                    // AddEmotionOverride.
                    if (!manager.HasEmotion(packet.Value))
                    {
                        Mod.Warn($"Reaction: emotion {packet.Value} is unknown to this game version.");
                        return;
                    }

                    // The override is tagged with EmotionLabel and has priority 5, for the
                    // packet's duration.
                    manager.AddEmotionOverride(packet.Value, EmotionLabel, packet.Seconds, 5);
                }
                catch (Exception e)
                {
                    Mod.Warn($"Reaction: emotion {packet.Value} for {employee.FirstName} failed: {e.Message}");
                }

                break;
            }
            default:
                Mod.Warn($"Reaction: unknown kind {packet.Kind} from the host.");
                return;
        }

        // The host already logged the reaction in Send, so only clients log it again here.
        if (!InstanceFinder.IsServer)
        {
            Mod.Log($"Reaction: {employee.FirstName} {packet.Kind} {packet.Value} here for {(int)packet.Seconds} s.");
        }
    }

    /// <summary>
    /// Label attached to every emotion override this class adds.
    /// </summary>
    private const string EmotionLabel = "based_watch";

    private const int LookPriority = 7;

    // ----- hands: every client tells the host which hand its player holds

    private static void ReportHand(float now)
    {
        // Only a connected client reports, and only when its once-a-second gate is open.
        if (now < _nextHand || InstanceFinder.IsServer || !NativeBus.IsConnected)
        {
            return;
        }

        // The next check is scheduled before the local-player check, so a missing local player is
        // retried a second later.
        _nextHand = now + 1f;
        var local = Il2CppScheduleOne.PlayerScripts.Player.Local;
        if (local == null)
        {
            return;
        }

        (string kind, string name) = ChatterFacts.LocalHand(local);
        // Key format is kind, a '|', then name; OnHost splits it at the first '|'.
        string key = kind + "|" + name;
        if (key == _sentHand)
        {
            return;
        }

        try
        {
            NativeBus.SendToHost(HandWire + key);
            // _sentHand changes only after a send that did not throw, so a failed report is tried
            // again on the next one-second check.
            _sentHand = key;
            if (!_started)
            {
                _started = true;
                Mod.Log("Reaction: this client reports its hand to the host.");
            }
        }
        catch (Exception e)
        {
            Mod.Warn($"Reaction: hand report to the host failed: {e.Message}");
        }
    }

    private static void OnHost(int peer, string payload)
    {
        if (!payload.StartsWith(HandWire, StringComparison.Ordinal))
        {
            return;
        }

        // The bus maps the connection to a player id; a peer it cannot map is dropped.
        string playerId = NativeBus.PeerPlayerId(peer);
        if (string.IsNullOrEmpty(playerId))
        {
            Mod.Warn($"Reaction: hand report from unknown peer {peer} dropped.");
            return;
        }

        string body = payload.Substring(HandWire.Length);
        int sep = body.IndexOf('|');
        // Splits at the first '|': "a|b|c" gives kind "a" and name "b|c", and a body without '|'
        // becomes the kind with an empty name.
        _hands[playerId] = sep < 0 ? (body, "") : (body.Substring(0, sep), body.Substring(sep + 1));
    }

    /// <summary>
    /// A linear scan of all employees comparing GUID strings; returns null when the manager or its
    /// list is missing or nothing matches.
    /// </summary>
    private static Il2CppScheduleOne.Employees.Employee? Find(string guid)
    {
        var mgr = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Employees.EmployeeManager>.Instance;
        if (mgr?.AllEmployees == null)
        {
            return null;
        }

        foreach (var employee in mgr.AllEmployees)
        {
            if (employee == null)
            {
                continue;
            }

            if (employee.GUID.ToString() == guid)
            {
                return employee;
            }
        }

        return null;
    }
}
