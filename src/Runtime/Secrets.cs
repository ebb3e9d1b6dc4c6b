/*
 * Turns three player actions on hidden builds (discovery, first viewing and a story step) into
 * packets that only the host applies to Mod.Engine. It also handles the pre-sleep bookkeeping of
 * builds whose reveal is ready. On the host, Submit goes straight to Apply; elsewhere it parks the
 * packet in Waiting under a fresh id, and Tick sends each due one to the host behind the Wire
 * marker. ReceiveHost validates and applies the packet, then answers by id, and ReceiveClient
 * drops the matching entry, which ends its resends. Listen must run before answers can be handled,
 * and Tick must be called repeatedly for resends to happen.
 */
using System.Collections.Generic;
using System.Linq;
using Based.Content;
using Based.Core;
using Based.UI;
using Newtonsoft.Json;
using S1API.Entities;
using UnityEngine;

namespace Based.Runtime;

/// <summary>
/// Discovery, observation and story of a hidden build, counted by the host in
/// multiplayer. Every change is an action with its own id: the host applies it
/// and answers every time, the others resend every couple of seconds until they
/// hear back. The host saves the result. Missed-night notices are recorded on
/// the host, and the vendor texts the discovery and missed-night lines.
/// </summary>
internal static class Secrets
{
    /// <summary>The one-time actions, counted by the host and written to the save.</summary>
    private sealed class Packet
    {
        /// <summary>
        /// Holds discover, seen or story for actions, or ack for the host's answers.
        /// </summary>
        public string Kind { get; set; } = "";
        public string Id { get; set; } = ""; // the action id, unique per action
        public string BaseId { get; set; } = "";
        public string UpgradeId { get; set; } = "";
        /// <summary>
        /// On the host, this is replaced by the peer's id from NativeBus whenever the bus knows
        /// one.
        /// </summary>
        public string PlayerId { get; set; } = "";
        /// <summary>
        /// Used only by story actions; zero otherwise.
        /// </summary>
        public int Step { get; set; }
        /// <summary>
        /// Accepted and Reason are filled in only for ack packets.
        /// </summary>
        public bool Accepted { get; set; }
        public string Reason { get; set; } = "";
    }

    /// <summary>An action waiting for the host's answer; resent until one arrives.</summary>
    private sealed class Pending
    {
        public Packet Packet = null!;
        /// <summary>
        /// Starts at zero, so the first Tick after Submit sends at once.
        /// </summary>
        public float NextSend;
        /// <summary>
        /// Counts sends so far; from the second send on, each one is logged as a resend.
        /// </summary>
        public int Sends;
    }

    /// <summary>
    /// Open actions keyed by their id, so an ack removes exactly its own action and a later
    /// duplicate ack finds nothing.
    /// </summary>
    private static readonly Dictionary<string, Pending> Waiting = [];

    /// <summary>Starts listening; called once after the first scene load.</summary>
    internal static void Listen()
    {
        // Each call adds the handlers again, so a second call would handle every message twice.
        NativeBus.HostReceived += ReceiveHost;
        NativeBus.ClientReceived += ReceiveClient;
    }

    /// <summary>Forgets the actions still waiting for the host's answer.</summary>
    internal static void Reset()
    {
        // Cleared actions are never resent, so anything the host had not answered yet is dropped.
        Waiting.Clear();
    }

    /// <summary>
    /// The hidden builds whose reveal is ready, one pair of site and upgrade id
    /// each; taken before the night begins.
    /// </summary>
    internal static List<(SiteDefinition Site, string Key)> WaitingTonight()
    {
        // Each follow-up of a site is checked on its own, so one site can yield several pairs.
        var pairs = new List<(SiteDefinition, string)>();
        foreach (var site in Mod.Sites)
        {
            foreach (var follow in site.FollowUps)
            {
                var stage = site.UpgradeOf(follow.UpgradeId);
                // Only hidden stages count, and the engine decides readiness per base and upgrade.
                if (stage.Hidden && Mod.Engine.IsRevealReady(site.Base.Id, follow.UpgradeId))
                {
                    pairs.Add((site, follow.UpgradeId));
                }
            }
        }
        return pairs;
    }

    /// <summary>
    /// Records the missed-night notices of the waiting hidden builds on the host.
    /// <paramref name="cycle"/> numbers the sleep; <paramref name="rained"/>
    /// decides whether the night counts at all, a dry night records nothing.
    /// Returns the vendor texts to send afterwards.
    /// </summary>
    internal static List<System.Action> RecordMissed(long cycle, List<(SiteDefinition Site, string Key)> waiting,
        bool rained, string source)
    {
        // Returns actions instead of texting at once, so the caller chooses when the vendor texts
        // go out.
        var lines = new List<System.Action>();
        if (waiting.Count == 0)
        {
            return lines;
        }
        foreach (var pair in waiting)
        {
            var site = pair.Site;
            var key = pair.Key;
            var name = site.Base.Id + "/" + key;
            // A dry night is logged per build but never reaches the engine, so it leaves no notice
            // and no text.
            if (!rained)
            {
                Mod.Log("Hidden build " + name + " waited through sleep cycle " + cycle
                    + " without rain (" + source + "): no light showed, no notice.");
                continue;
            }
            // When the engine does not apply the notice, its reason is logged and no text is
            // queued for that build.
            var result = Mod.Engine.RecordNotice(site.Base.Id, key, cycle);
            if (!result.Applied)
            {
                Mod.Log("Hidden build " + name + ": no missed-night notice for sleep cycle "
                    + cycle + ": " + result.Reason + ".");
                continue;
            }
            // A follow-up without a missed line still gets its notice recorded, but adds no text.
            var line = site.FollowUp(key)?.MissedLine ?? "";
            Mod.Log("Hidden build " + name + " was missed in the rainy night of sleep cycle "
                + cycle + " (" + source + "); revision " + result.Revision + ".");
            if (line.Length > 0)
            {
                // Each lambda captures the site, line and name of its own iteration.
                lines.Add(() => VendorText(site, line, "missed-night notice of " + name));
            }
        }
        return lines;
    }

    /// <summary>
    /// Found by the player — counted by the host, and answered with the
    /// vendor's discovery line if one is defined.
    /// </summary>
    internal static void Discover(SiteDefinition site, string upgradeId)
    {
        Submit("discover", site, upgradeId);
    }

    /// <summary>Records the one-time event of a hidden build for the player; counted by the host.</summary>
    internal static void MarkSeen(SiteDefinition site, string upgradeId)
    {
        Submit("seen", site, upgradeId);
    }

    /// <summary>Moves the story of a hidden build to a step; counted by the host.</summary>
    internal static void AdvanceStory(SiteDefinition site, string upgradeId, int step)
    {
        Submit("story", site, upgradeId, step);
    }

    private static void Submit(string kind, SiteDefinition site, string upgradeId, int step = 0)
    {
        // A fresh GUID in N format (32 hex digits, no dashes) gives distinct actions distinct ids,
        // while resends of one action share its id.
        var packet = new Packet
        {
            Kind = kind,
            Id = System.Guid.NewGuid().ToString("N"),
            BaseId = site.Base.Id,
            UpgradeId = upgradeId,
            PlayerId = NativeBus.LocalPlayerId,
            Step = step,
        };
        // When the bus reports no local player id, the action is attributed to "local".
        if (packet.PlayerId.Length == 0)
        {
            packet.PlayerId = "local";
        }
        // On the host nothing is queued and no answer is sent; the result is applied directly.
        if (NativeBus.IsHost)
        {
            Apply(-1, packet); // sender the host: the event belongs to it already
            return;
        }
        // Queued first, then sent by the Tick call below, whose due check passes because NextSend
        // is still zero.
        Waiting[packet.Id] = new Pending { Packet = packet };
        Mod.Log("Secret " + kind + " " + packet.Id + " for " + packet.BaseId + "/" + upgradeId + " goes to the host.");
        Tick();
    }

    /// <summary>Resends each waiting action to the host until it is answered.</summary>
    internal static void Tick()
    {
        if (NativeBus.IsHost || Waiting.Count == 0)
        {
            return;
        }
        // Unscaled time keeps resends going while the game's time scale is changed or set to zero.
        var now = UnityEngine.Time.unscaledTime;
        // Only actions whose resend time has come are sent; the filtered set is copied to an array
        // before sending.
        foreach (var pending in Waiting.Values.Where(p => now >= p.NextSend).ToArray())
        {
            // Re-armed before sending: an action sent at 10.0 s is due again at 12.0 s unless its
            // answer removes it first.
            pending.NextSend = now + ResendInterval;
            pending.Sends++;
            NativeBus.SendToHost(Wire + JsonConvert.SerializeObject(pending.Packet));
            if (pending.Sends > 1)
            {
                Mod.Log("Secret " + pending.Packet.Kind + " " + pending.Packet.Id + " sent to the host again (" + pending.Sends + ").");
            }
        }
    }

    // Applies a secret action on the host — single player or multiplayer host —
    // and marks the save as changed when it is accepted.
    private static bool Apply(int peer, Packet packet)
    {
        // Peer -1 stands for the host's own actions coming from Submit.
        var sender = peer < 0 ? "the host" : "peer " + peer;
        var name = packet.BaseId + "/" + packet.UpgradeId;
        var site = Mod.Sites.FirstOrDefault(s => s.Base.Id == packet.BaseId);
        if (site is null)
        {
            Mod.Warn("Secret " + packet.Kind + " from " + sender + " names the unknown base " + packet.BaseId + "; ignored.");
            return false;
        }
        TransitionResult result;
        switch (packet.Kind)
        {
            case "discover":
                result = Mod.Engine.Discover(packet.BaseId, packet.UpgradeId);
                // A repeat of an action already counted, such as a resend whose answer was lost,
                // returns true without marking the save or texting again, so the peer still gets
                // an accepted answer.
                if (result.Reason == "already-discovered")
                {
                    Mod.Log("Hidden build " + name + " found by " + sender + ": it was found already.");
                    return true;
                }
                break;
            case "seen":
                result = Mod.Engine.MarkSeen(packet.BaseId, packet.UpgradeId, packet.PlayerId, false);
                if (result.Reason == "already-seen")
                {
                    Mod.Log("One-time event of " + name + " for " + packet.PlayerId + " was recorded already.");
                    return true;
                }
                break;
            case "story":
                result = Mod.Engine.AdvanceStory(packet.BaseId, packet.UpgradeId, packet.Step);
                if (result.Reason == "already-at-step")
                {
                    Mod.Log("Story of " + name + " from " + sender + ": already at step " + packet.Step + " or later.");
                    return true;
                }
                break;
            default:
                Mod.Warn("Secret packet from " + sender + " has the unknown kind '" + packet.Kind + "'; ignored.");
                return false;
        }
        // Any other engine refusal is logged with its reason and answered as refused.
        if (!result.Applied)
        {
            var refused = packet.Kind switch
            {
                "seen" => "One-time event of " + name + " for " + packet.PlayerId + " from " + sender,
                "story" => "Story of " + name + " to step " + packet.Step + " from " + sender,
                _ => "Hidden build " + name + " found by " + sender,
            };
            Mod.Warn(refused + " refused: " + result.Reason + ".");
            return false;
        }
        // Only an applied change marks the save as changed.
        Mod.Changed();
        switch (packet.Kind)
        {
            case "discover":
                Mod.Log("Hidden build " + name + " discovered by " + sender + " (" + packet.PlayerId
                    + "); revision " + result.Revision + ".");
                // The discovery line is texted here, on the machine that applied the action, and
                // only when the engine applied the discovery.
                var line = site.FollowUp(packet.UpgradeId)?.DiscoveredLine ?? "";
                if (line.Length > 0)
                {
                    VendorText(site, line, "discovery line of " + name);
                }
                break;
            case "seen":
                Mod.Log("One-time event of " + name + " recorded for " + packet.PlayerId + " from " + sender
                    + "; revision " + result.Revision + ".");
                break;
            case "story":
                Mod.Log("Story of " + name + " moved to step " + packet.Step + " by " + sender
                    + "; revision " + result.Revision + ".");
                break;
        }
        return true;
    }

    /// <summary>
    /// Sends a phone text of the site's vendor; when the vendor is not in this
    /// save, the text goes out as a notification instead.
    /// </summary>
    internal static void VendorText(SiteDefinition site, string key, string what)
    {
        // The key is resolved through Text.T first, so the text and the notification fallback
        // carry the same body.
        var body = Text.T(key);
        try
        {
            var npc = NPC.Get(site.VendorNpcId);
            if (npc is null)
            {
                Mod.Warn("The vendor " + site.VendorNpcId + " is not in this save; the " + what
                    + " goes out as a notification.");
                // The site's property name, also resolved through Text.T, serves as the
                // notification title.
                Notices.Send(Text.T(site.PropertyName), body, null, 8f, false);
                return;
            }
            npc.SendTextMessage(body, null, 1f, true);
            Mod.Log("The " + what + " texted by " + site.VendorNpcId + ": " + body);
        }
        catch (System.Exception exception)
        {
            // Failures are logged instead of thrown, so a failed text does not stop the caller,
            // such as a loop running the RecordMissed results.
            Mod.Error("The " + what + " could not be sent: " + exception);
        }
    }

    // ----- messages between the host and the others
    // One JSON object behind this marker.
    private const string Wire = "BASED-SECRET1:";

    // Resend interval for an unanswered action, in seconds.
    private const float ResendInterval = 2f;

    // The host side.
    private static void ReceiveHost(int peer, string payload)
    {
        // Messages without the marker are left alone.
        if (!payload.StartsWith(Wire, System.StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            var packet = JsonConvert.DeserializeObject<Packet>(payload[Wire.Length..])
                         ?? throw new System.InvalidOperationException("Empty secret packet.");
            // Only action kinds are accepted from peers; an ack or an unknown kind is rejected
            // before anything is applied.
            switch (packet.Kind)
            {
                case "discover":
                case "seen":
                case "story":
                    break;
                default:
                    throw new System.InvalidOperationException("Unexpected secret packet kind '" + packet.Kind + "'.");
            }
            var storyName = NativeBus.PeerPlayerId(peer);
            if (storyName.Length > 0)
            {
                packet.PlayerId = storyName; // the peer's own name, not whatever it claims
            }
            // Every valid action gets an answer, whether accepted or refused, and the answer
            // echoes the action id so the peer can stop resending.
            var accepted = Apply(peer, packet);
            NativeBus.SendToPeer(peer, Wire + JsonConvert.SerializeObject(new Packet
            {
                Kind = "ack",
                Id = packet.Id,
                Accepted = accepted,
                Reason = accepted ? "counted" : "refused",
            }));
        }
        catch (System.Exception exception)
        {
            // A malformed message gets no answer, so the peer keeps resending it.
            Mod.Warn("Rejected secret message from peer " + peer + ": " + exception.Message);
        }
    }

    // The peer side: answers to its own submissions, if any.
    private static void ReceiveClient(string payload)
    {
        // The host ignores answers, since it never queues actions of its own.
        if (NativeBus.IsHost || !payload.StartsWith(Wire, System.StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            var packet = JsonConvert.DeserializeObject<Packet>(payload[Wire.Length..])
                         ?? throw new System.InvalidOperationException("Empty secret answer.");
            if (packet.Kind != "ack")
            {
                throw new System.InvalidOperationException("Unexpected secret answer kind '" + packet.Kind + "'.");
            }
            // The host answers every resend, so once the first answer has arrived, later ones for
            // the same id land here and are only logged.
            if (!Waiting.Remove(packet.Id, out var pending))
            {
                Mod.Log("Secret answer " + packet.Id + " ignored: no open action with that id.");
                return;
            }
            // Either way the action has left Waiting, so a refused action is not resent.
            if (packet.Accepted)
            {
                Mod.Log("Secret " + pending.Packet.Kind + " " + packet.Id + " counted by the host after "
                    + pending.Sends + " send(s).");
            }
            else
            {
                Mod.Warn("Secret " + pending.Packet.Kind + " " + packet.Id + " refused by the host.");
            }
        }
        catch (System.Exception exception)
        {
            Mod.Warn("Rejected secret answer from the host: " + exception.Message);
        }
    }

    /// <summary>Status for the debug panel and logs.</summary>
    internal static string Describe()
    {
        return "secret actions waiting for the host: " + Waiting.Count;
    }
}
