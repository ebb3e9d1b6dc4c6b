/*
 * Covers saving and loading, save and dialogue hooks, and host/client sync over text packets. Host
 * tests register a NetworkConnection under a client id in ServerManager.Clients, deliver a packet
 * as if it came from that peer, and read replies from its Outbox. The client test turns IsServer
 * off and delivers host packets. Packets are a prefix such as BASED-STATE1: or BASED-SECRET1:
 * followed by JSON, and peers are removed in finally.
 */
using Based.Core;
using Based.Runtime;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Dialogue;
using Newtonsoft.Json;
using S1API.Money;
using Xunit;

namespace Based.Tests;

/// <summary>Saves, the Harmony patches and host/client sync over the bus.</summary>
[Collection("started")]
public class SyncTests
{
    private readonly Started _started;
    public SyncTests(Started started) { _started = started; _started.Fresh(); }

    /// <summary>
    /// Sets cash to 10000 and buys the wing's rights, so the state differs from a fresh one.
    /// </summary>
    private static void BuyMingRights()
    {
        var ming = Started.Site("ming.sweatshop");
        GameWorld.Own("sweatshop");
        Money.ChangeCashBalance(10000 - Money.GetCashBalance());
        Mod.Purchase(ming, ming.UpgradeId, PurchaseKind.Rights);
    }

    [Fact]
    public void TheStateIsSavedWithItsIdentityAndRestoredOnLoad()
    {
        BuyMingRights();
        var saved = S1API.Saveables.Saves.Save();
        // The save is keyed by the full name of BasedSave and then by based_state, and its JSON
        // carries the current SaveId.
        string json = saved[typeof(Based.Persistence.BasedSave).FullName]["based_state"];
        Assert.Contains("\"SaveId\":\"" + Based.Persistence.BasedSave.SaveId + "\"", json);

        // Fresh returns the wing to RightsMissing; loading the saved data brings back RightsOwned.
        _started.Fresh();
        Assert.Equal(UpgradeStage.RightsMissing, Mod.Engine.GetUpgrade("ming.sweatshop", "ming.restaurant-wing").Stage);
        S1API.Saveables.Saves.Load(saved);
        Assert.Equal(UpgradeStage.RightsOwned, Mod.Engine.GetUpgrade("ming.sweatshop", "ming.restaurant-wing").Stage);
    }

    [Fact]
    public void SavingIsCancelledWhileTheModHasFailed()
    {
        var game = new UnityEngine.GameObject("SaveManager").AddComponent<SaveManager>();
        // The first save goes through. After Fail the second is cancelled, so the count stays at
        // 1.
        game.Save();
        Mod.Fail("a test", new System.InvalidOperationException("broken"));
        game.Save("slot");
        Assert.Equal(1, game.Saves);
    }

    [Fact]
    public void AContinueClickIsSwallowedWhileThePlanHoldsTheConversation()
    {
        var ming = Started.Site("ming.sweatshop");
        GameWorld.Own("sweatshop");
        _started.Frames(3);
        var npc = S1API.Entities.NPC.Get("ming");
        var controller = npc.gameObject.GetComponent<DialogueController>();
        controller.Choose(controller.Choices.Last(c => c.Conversation.name == ming.VendorContainerId && c.Enabled));
        _started.Frames(1);
        Assert.Same(ming, Based.UI.BuildPlan.Site);
        var handler = npc.gameObject.GetComponent<DialogueHandler>();
        // While the plan is open, a continue click leaves the dialogue running. EndPlan then
        // clears the site and ends the dialogue.
        handler.ContinueSubmitted();
        Assert.True(handler.IsDialogueInProgress);
        Mod.EndPlan();
        Assert.Null(Based.UI.BuildPlan.Site);
        Assert.False(handler.IsDialogueInProgress);
    }

    [Fact]
    public void WithMapExpansions120TheWingRegistersTheSinkAsAFixtureAndItsMoveAsOptional()
    {
        // The fixture reports MapExpansions as 1.2.0. The complete world state of based_ming_upper
        // has a property extension with fixtures, and its room-sink move is optional.
        var wing = MapExpansions.MapExpansionsApi.Registered["based_ming_upper"];
        var complete = wing.WorldStates.First(w => w.Id == "complete");
        Assert.Contains(complete.PropertyExtensions, e => e.Fixtures.Count > 0);
        Assert.True(complete.Moves.First(m => m.Id == "room-sink").Optional);
    }

    [Fact]
    public void TheHostAnswersAClientRequestWithASnapshot()
    {
        BuyMingRights();
        var peer = new UnityEngine.GameObject("Peer").AddComponent<NetworkConnection>();
        peer.ClientId = 2;
        InstanceFinder.ServerManager.Clients[2] = peer;
        try
        {
            // A request with the right prefix gets exactly one reply: a snapshot tagged with the
            // engine's current Revision.
            InstanceFinder.ServerManager.Deliver<BasedClientPacket>(peer, "BASED-STATE1:{\"Kind\":\"request\"}");
            string snapshot = Assert.Single(peer.Outbox);
            Assert.StartsWith("BASED-STATE1:", snapshot);
            Assert.Contains("\"Kind\":\"snapshot\"", snapshot);
            Assert.Contains("\"Revision\":" + Mod.Engine.Revision, snapshot);

            // A packet with any other prefix is ignored, so the outbox still holds one message.
            InstanceFinder.ServerManager.Deliver<BasedClientPacket>(peer, "OTHER:{\"Kind\":\"request\"}");
            Assert.Single(peer.Outbox);

            // The client reports its progress on that snapshot; the add-on is told, a stale report is not passed on.
            InstanceFinder.ServerManager.Deliver<BasedClientPacket>(peer, "BASED-STATE1:{\"Kind\":\"progress\",\"SaveId\":\"" + Based.Persistence.BasedSave.SaveId + "\",\"Revision\":" + Mod.Engine.Revision + "}");
            // A progress report with the current SaveId and revision is recorded for client 2. A
            // report with another SaveId leaves that record as it was.
            Assert.Equal(Mod.Engine.Revision, MapExpansions.MapExpansionsApi.Progress[2]);
            InstanceFinder.ServerManager.Deliver<BasedClientPacket>(peer, "BASED-STATE1:{\"Kind\":\"progress\",\"SaveId\":\"other\",\"Revision\":99}");
            Assert.Equal(Mod.Engine.Revision, MapExpansions.MapExpansionsApi.Progress[2]);
        }
        finally { InstanceFinder.ServerManager.Clients.Remove(2); }
    }

    [Fact]
    public void APeersDiscoveryOfTheHiddenCellarReachesTheHostsEngineAndAnEarlyStoryStepIsRefused()
    {
        var motel = Started.Site("donna.motelroom");
        Started.Finished(motel, "donna.motel-annex", "donna.motel-backroom", "donna.motel-dock");
        var peer = new UnityEngine.GameObject("Peer").AddComponent<NetworkConnection>();
        peer.ClientId = 3;
        InstanceFinder.ServerManager.Clients[3] = peer;
        try
        {
            // Each secret packet gets a fresh Id and targets the motel cellar on behalf of player
            // peer, with an optional story step.
            string Secret(string kind, int step = 0) => "BASED-SECRET1:" + JsonConvert.SerializeObject(new { Kind = kind, Id = System.Guid.NewGuid().ToString("N"), BaseId = motel.Base.Id, UpgradeId = "donna.motel-cellar", PlayerId = "peer", Step = step });
            // A discovery marks the cellar Discovered on the host and is answered with a single
            // accepted reply.
            InstanceFinder.ServerManager.Deliver<BasedClientPacket>(peer, Secret("discover"));
            Assert.True(Mod.Engine.GetUpgrade(motel.Base.Id, "donna.motel-cellar").Discovered);
            Assert.Contains("\"Accepted\":true", Assert.Single(peer.Outbox));

            // The story of a cellar not yet dug is refused, and answered so.
            InstanceFinder.ServerManager.Deliver<BasedClientPacket>(peer, Secret("story", 1));
            // Story step 1 is refused: StoryStep stays 0 and the second reply carries Accepted
            // false.
            Assert.Equal(0, Mod.Engine.GetUpgrade(motel.Base.Id, "donna.motel-cellar").StoryStep);
            Assert.Contains("\"Accepted\":false", peer.Outbox[1]);

            // An ack gets no reply, so the outbox stays at two.
            InstanceFinder.ServerManager.Deliver<BasedClientPacket>(peer, Secret("ack"));
            Assert.Equal(2, peer.Outbox.Count);
        }
        finally { InstanceFinder.ServerManager.Clients.Remove(3); }
    }

    [Fact]
    public void AClientTakesANewerSnapshotAndIgnoresAnOlderOne()
    {
        // The newer snapshot is at revision 40 and has the wing's rights paid. The client adopts
        // both that revision and the host's SaveId.
        var state = Mod.Engine.ExportState();
        state.Revision = 40;
        state.Upgrades.First(u => u.UpgradeId == "ming.restaurant-wing").Stage = UpgradeStage.RightsOwned;
        state.Upgrades.First(u => u.UpgradeId == "ming.restaurant-wing").RightsPaid = 1000;
        string Packet(BasedState s) => "BASED-STATE1:" + JsonConvert.SerializeObject(new { Kind = "snapshot", SaveId = "host-save", Revision = s.Revision, State = s });
        // Turning IsServer off makes this instance act as a client; finally turns it back on for
        // later tests.
        InstanceFinder.NetworkManager.IsServer = false;
        try
        {
            InstanceFinder.NetworkManager.ClientManager.Deliver<BasedHostPacket>(Packet(state));
            Assert.Equal(40, Mod.Engine.Revision);
            Assert.Equal("host-save", Based.Persistence.BasedSave.SaveId);

            // An older snapshot at revision 5 is ignored: the revision stays 40 and the wing stays
            // RightsOwned.
            var older = Mod.Engine.ExportState();
            older.Revision = 5;
            older.Upgrades.First(u => u.UpgradeId == "ming.restaurant-wing").Stage = UpgradeStage.RightsMissing;
            older.Upgrades.First(u => u.UpgradeId == "ming.restaurant-wing").RightsPaid = 0;
            InstanceFinder.NetworkManager.ClientManager.Deliver<BasedHostPacket>(Packet(older));
            Assert.Equal(40, Mod.Engine.Revision);
            Assert.Equal(UpgradeStage.RightsOwned, Mod.Engine.GetUpgrade("ming.sweatshop", "ming.restaurant-wing").Stage);
        }
        finally { InstanceFinder.NetworkManager.IsServer = true; }
    }
}
