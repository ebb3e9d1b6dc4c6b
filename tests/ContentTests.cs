/*
 * Checks the building sites end to end through the shared started fixture. Each test orders
 * upgrades with Build or Started.Order, moves the game on by whole nights or single frames, and
 * then checks what the running or finished build leaves behind: world states, crew, quests,
 * litter, audio, dialogue, storage grids, loading docks and rewritten save data. The constructor
 * calls Fresh before every test, and Frames gives per-frame behaviour time to react to a change.
 */
using System.Security.Cryptography;
using System.Text;
using Based.Core;
using Il2CppScheduleOne;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MapExpansions;
using MelonLoader;
using S1API.Money;
using Xunit;

namespace Based.Tests;

/// <summary>The building sites: their world dressing, crews, quests and the storage grid move.</summary>
[Collection("started")]
public class ContentTests
{
    /// <summary>
    /// xUnit gives every class in the "started" collection this one fixture instance and runs those
    /// classes one after another, so state left in it carries over unless Fresh resets it.
    /// </summary>
    private readonly Started _started;
    public ContentTests(Started started) { _started = started; _started.Fresh(); }

    /// <summary>
    /// Looks up the site by its base id, then orders the given upgrade against the given property
    /// code.
    /// </summary>
    private static void Build(string baseId, string upgradeId, string property) => Started.Order(Started.Site(baseId), upgradeId, property);

    private void Nights(int count) => _started.Nights(count);

    /// <summary>
    /// First throws when no property has the code, so a mistyped code fails the test here rather
    /// than at a later assertion.
    /// </summary>
    private static Il2CppScheduleOne.Property.Property Property(string code) => Il2CppScheduleOne.Property.Property.Properties.ToArray().First(p => p.PropertyCode == code);

    [Fact]
    public void FinishedBuildsOfTheStorageUnitAndTheMotelApplyTheirWorldStates()
    {
        var storage = Started.Site("ray.storageunit");
        Build(storage.Base.Id, storage.Base.Upgrades[0].Id, "storageunit");
        Build(storage.Base.Id, storage.Base.Upgrades[1].Id, "storageunit");
        var motel = Started.Site("donna.motelroom");
        Build(motel.Base.Id, motel.UpgradeId, "motelroom");
        // A single frame after the order, the motel annex already reports its in-progress state
        // "felling"; the finished states are checked only after four nights.
        _started.Frames(1);
        Assert.Equal("felling", MapExpansionsApi.GetWorldState("based_motel_annex"));
        Nights(4);
        Assert.Equal("a-complete", MapExpansionsApi.GetWorldState("based_storage_upper"));
        Assert.Equal("complete", MapExpansionsApi.GetWorldState("based_motel_annex"));
        Assert.True(MapExpansionsApi.IsWorldStateApplied("based_motel_annex"));
    }

    [Fact]
    public void AFinishedBuildLeavesLitterOnTheFloorOfItsNewRooms()
    {
        var ming = Started.Site("ming.sweatshop");
        // Only rooms of kind New count, since the litter is expected in the added wing and not in
        // rooms that already stood.
        var rooms = ming.PlanOf(ming.UpgradeId).Where(r => r.Kind == Content.PlanRoomKind.New).ToList();
        float floorY = ming.StaffPlaces[0].At.y;
        // The collider's top face lies exactly at the staff place's height (centre 0.05 below,
        // thickness 0.1), and it covers the bounding box of all new rooms.
        var floor = new UnityEngine.GameObject("Wing floor").AddComponent<UnityEngine.BoxCollider>();
        float minX = rooms.Min(r => r.MinX), maxX = rooms.Max(r => r.MaxX), minZ = rooms.Min(r => r.MinZ), maxZ = rooms.Max(r => r.MaxZ);
        floor.transform.position = new UnityEngine.Vector3((minX + maxX) / 2f, floorY - 0.05f, (minZ + maxZ) / 2f);
        floor.size = new UnityEngine.Vector3(maxX - minX, 0.1f, maxZ - minZ);
        var trash = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Trash.TrashManager>.Instance;
        // Clearing the trash list first means the later count holds only litter left by this
        // build.
        trash._trashItems.Clear();
        try
        {
            Build(ming.Base.Id, ming.UpgradeId, "sweatshop");
            Nights(ming.Upgrade.ConstructionCycles);
            Assert.True(trash._trashItems.Count >= 8);
            // Each item must fall inside one room's own rectangle; the bounding box alone would
            // also accept spots between rooms.
            Assert.All(trash._trashItems, item => Assert.Contains(rooms, r =>
                item.transform.position.x >= r.MinX && item.transform.position.x <= r.MaxX && item.transform.position.z >= r.MinZ && item.transform.position.z <= r.MaxZ));
        }
        finally { UnityEngine.Object.Destroy(floor.gameObject); }
    }

    [Fact]
    public void TheMorningAfterABuildingNightPlaysTheHammering()
    {
        var ming = Started.Site("ming.sweatshop");
        Build(ming.Base.Id, ming.UpgradeId, "sweatshop");
        _started.Frames(3);
        // The null-conditional skips the clear when the audio object does not exist yet; clearing
        // otherwise ensures that only the following morning's clips are counted.
        UnityEngine.GameObject.Find("Based.MorningWork")?.GetComponent<UnityEngine.AudioSource>().Played.Clear();
        Nights(1);
        _started.Frames(16);
        var source = UnityEngine.GameObject.Find("Based.MorningWork").GetComponent<UnityEngine.AudioSource>();
        Assert.Contains(source.Played, clip => clip.name == "Wood impact 1");
        // Exactly seven clips must play that morning, so a repeated or skipped hammering sound
        // fails the test.
        Assert.Equal(7, source.Played.Count);
    }

    [Fact]
    public void TheCrewWorksOnTheSiteOnlyWhileTheBuildRunsInWorkingHours()
    {
        var ming = Started.Site("ming.sweatshop");
        // A body the crew attaches off duty is hidden with its colliders, and shown with them at work.
        var body = S1API.Entities.NPC.Get(Content.Ming.MingWorkers.ForemanId).gameObject.AddComponent<UnityEngine.BoxCollider>();
        _started.Fresh();
        Assert.False(body.enabled);
        // 1000 falls inside the crew's working hours and 2000 outside them, as the two active
        // counts below show.
        Il2CppScheduleOne.GameTime.TimeManager.Instance.CurrentTime = 1000;
        Build(ming.Base.Id, ming.UpgradeId, "sweatshop");
        Nights(1);
        Assert.Equal(3, ming.Crew.ActiveCount);
        Assert.True(body.enabled);
        Il2CppScheduleOne.GameTime.TimeManager.Instance.CurrentTime = 2000;
        _started.Frames(3);
        Assert.Equal(0, ming.Crew.ActiveCount);
        Assert.False(body.enabled);
        Il2CppScheduleOne.GameTime.TimeManager.Instance.CurrentTime = 1000;
        // The build finishes within these nights, and a finished build leaves no crew on site even
        // at 1000.
        Nights(ming.Upgrade.ConstructionCycles);
        Assert.Equal(0, ming.Crew.ActiveCount);
    }

    [Fact]
    public void TheSiteQuestFollowsTheStagesOfItsBuild()
    {
        var ming = Started.Site("ming.sweatshop");
        Build(ming.Base.Id, ming.UpgradeId, "sweatshop");
        _started.Frames(3);
        // Last picks the most recently added quest of that name, which is the one created by this
        // order.
        var quest = S1API.Quests.QuestManager.Quests.Last(q => q.Name == "Expansion: Sweatshop");
        Assert.Equal(S1API.Quests.Constants.QuestState.Active, quest.State);
        // Right after the order, the first entry is already done and the second is the running
        // one.
        Assert.Equal(S1API.Quests.Constants.QuestState.Completed, quest.QuestEntries[0].State);
        Assert.Equal(S1API.Quests.Constants.QuestState.Active, quest.QuestEntries[1].State);
        Nights(ming.Upgrade.ConstructionCycles);
        _started.Frames(3);
        Assert.Equal(S1API.Quests.Constants.QuestState.Completed, quest.State);
        Assert.All(quest.QuestEntries, e => Assert.Equal(S1API.Quests.Constants.QuestState.Completed, e.State));
    }

    [Fact]
    public void TheStorysPermitIsOfferedAtTheVendorWhileTheStoryWaitsAndPaysItOn()
    {
        var motel = Started.Site("donna.motelroom");
        GameWorld.Own("motelroom");
        // The cellar is moved to story step 1 so that the rent choice is offered as an enabled
        // option.
        Started.Finished(motel, "donna.motel-cellar");
        Mod.Engine.AdvanceStory(motel.Base.Id, "donna.motel-cellar", 1);
        _started.Frames(3);
        var donna = S1API.Entities.NPC.Get("donna_martin").gameObject.GetComponent<Il2CppScheduleOne.Dialogue.DialogueController>();
        // The choice is found by its exact text, price included, so the text must match the
        // dialogue word for word.
        var rent = donna.Choices.Last(c => c.ChoiceText == "Pay Mr. Vance's back rent ($1,994)");
        Assert.True(rent.Enabled);

        // Adds the difference, so the balance is exactly 5000 whatever the previous tests left.
        Money.ChangeCashBalance(5000 - Money.GetCashBalance());
        donna.Choose(rent);
        _started.Frames(3);
        // 5000 − 1994 = 3006 remain, and the payment moves the story from step 1 to step 2, which
        // disables the choice.
        Assert.Equal(5000 - 1994, Money.GetCashBalance());
        Assert.Equal(2, Mod.Engine.GetUpgrade(motel.Base.Id, "donna.motel-cellar").StoryStep);
        Assert.False(rent.Enabled);
    }

    [Fact]
    public void LookingThroughTheGlowingVentOnARainyNightDiscoversTheCellar()
    {
        var motel = Started.Site("donna.motelroom");
        // The three other motel upgrades are each built to completion before the cellar's reveal
        // count of nights starts.
        foreach (string id in new[] { "donna.motel-annex", "donna.motel-backroom", "donna.motel-dock" })
        {
            Started.Order(motel, id, "motelroom");
            Nights(motel.UpgradeOf(id).ConstructionCycles);
        }
        Nights(motel.UpgradeOf("donna.motel-cellar").RevealAfterSleeps);
        // Rain at 2200 gives the rainy night the vent needs; Dry in the finally block stops the
        // weather from reaching later tests even when an assertion throws.
        Started.RainAt(2200);
        try
        {
            _started.Frames(4);
            var look = UnityEngine.GameObject.Find("Based_MotelSecretLight/Look").GetComponent<Il2CppScheduleOne.Interaction.InteractableObject>();
            // The interaction event is invoked directly, with no player looking at the vent.
            look.onInteractStart.Invoke();
            Assert.True(Mod.Engine.GetUpgrade(motel.Base.Id, "donna.motel-cellar").Discovered);
        }
        finally
        {
            Started.Dry();
        }
    }

    [Fact]
    public void TheFinishedLoftBringsTheUpperFloorsGridAsTheStorageUnitsSecond()
    {
        var storage = Started.Site("ray.storageunit");
        Build(storage.Base.Id, "ray.storageunit-permit", "storageunit");
        Build(storage.Base.Id, "ray.storageunit-loft", "storageunit");
        // Three nights finish both the permit and the loft, after which the storage unit holds two
        // grids.
        Nights(3);
        var grids = Property("storageunit").Grids;
        Assert.Equal(2, grids.Count);
        // The upper floor's grid must be the property's second grid (index 1) and carry the GUID
        // derived from "storage-east-floor".
        Assert.Equal(Grid("storage-east-floor"), grids[1].GUID);
        Assert.Contains(MelonLogger.Log, l => l.Contains("state 'a-complete': the upper floor's grid is grid 1"));
    }

    [Fact]
    public void TheFinishedCarportsSecondBayReadsTwo()
    {
        var bungalow = Started.Site("ray.bungalow");
        Build(bungalow.Base.Id, "ray.bungalow-permit", "bungalow");
        Build(bungalow.Base.Id, "ray.bungalow-carport", "bungalow");
        Nights(2);
        var docks = Property("bungalow").LoadingDocks;
        // The carport adds a second loading dock, and its decal material carries the "2" marking.
        Assert.Equal(2, docks.Length);
        Assert.Equal("Loading dock decal mat 2", docks[1].GetComponentInChildren<UnityEngine.Rendering.Universal.DecalProjector>().material.name);
        Assert.Contains(MelonLogger.Log, l => l.Contains("the second bay's marking reads \"2\""));
    }

    /// <summary>
    /// MD5 yields 16 bytes, which is exactly what the Guid byte constructor needs, so the same
    /// extension id always gives the same GUID for the test to compare against.
    /// </summary>
    private static Guid Grid(string extensionId) =>
        new(MD5.HashData(Encoding.UTF8.GetBytes("mapexpansions/based_storage_upper/grid/" + extensionId)));

    [Fact]
    public void SavedItemsOfARemovedStorageFloorMoveOntoTheUpperGridWhenTheSaveLoads()
    {
        // One shelf sits on the removed loft floor's grid and one on an unrelated random grid,
        // both at the same origin (3, 4).
        var loft = new DynamicSaveData { DataType = "ShelfData", BaseData = "{\"GUID\":\"item-1\",\"GridGUID\":\"" + Grid("storage-loft-floor") + "\",\"OriginCoordinate\":{\"x\":3,\"y\":4}}" };
        var elsewhere = new DynamicSaveData { DataType = "ShelfData", BaseData = "{\"GUID\":\"item-2\",\"GridGUID\":\"" + Guid.NewGuid() + "\",\"OriginCoordinate\":{\"x\":3,\"y\":4}}" };
        // Load rewrites BaseData in place, so the assertions read the same records passed in.
        new PropertyLoader().Load(new PropertyData { PropertyCode = "storageunit", Objects = new[] { loft, elsewhere } }, "save");
        // The loft shelf moves to the east floor's grid, and its x shifts from 3 to 14 while y
        // stays 4.
        Assert.Contains("\"GridGUID\":\"" + Grid("storage-east-floor") + "\"", loft.BaseData);
        Assert.Contains("\"x\":14", loft.BaseData);
        Assert.Contains("\"y\":4", loft.BaseData);
        // A record on any other grid keeps its grid and never receives the east floor's GUID.
        Assert.DoesNotContain(Grid("storage-east-floor").ToString(), elsewhere.BaseData);
    }
}
