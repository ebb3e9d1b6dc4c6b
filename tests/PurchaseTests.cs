/*
 * Checks buying, undoing and nightly construction through Mod's static entry points, with a fresh
 * session for each test. Mod.Purchase replies with an empty string or a player-facing reason, and
 * stages are read back from Mod.Engine. Nights are advanced with TimeManager.Sleep, sometimes with
 * frames in between. Cash is set to an exact amount before each purchase so that debits and
 * refunds can be checked to the unit.
 */
using Based.Core;
using Il2CppScheduleOne;
using S1API.Money;
using Xunit;

namespace Based.Tests;

/// <summary>Buying, undoing and building through the night, as the vendor's plan calls Mod.</summary>
[Collection("started")]
public class PurchaseTests
{
    private readonly Started _started;
    public PurchaseTests(Started started) { _started = started; _started.Fresh(); }

    private static UpgradeStage Stage(string baseId, string upgradeId) => Mod.Engine.GetUpgrade(baseId, upgradeId).Stage;

    /// <summary>
    /// Sets the balance to an exact amount, since ChangeCashBalance adds a delta.
    /// </summary>
    private static void Cash(float amount) => Money.ChangeCashBalance(amount - Money.GetCashBalance());

    [Fact]
    public void BuyingRightsThenConstructionDebitsTheCashAndStartsTheBuild()
    {
        var ming = Started.Site("ming.sweatshop");
        GameWorld.Own("sweatshop");
        Cash(10000);
        Assert.Equal("", Mod.Purchase(ming, ming.UpgradeId, PurchaseKind.Rights));
        Assert.Equal(UpgradeStage.RightsOwned, Stage(ming.Base.Id, ming.UpgradeId));
        Assert.Equal("", Mod.Purchase(ming, ming.UpgradeId, PurchaseKind.Construction));
        Assert.Equal(UpgradeStage.Constructing, Stage(ming.Base.Id, ming.UpgradeId));
        // Both prices are debited: from 10000 the balance falls by the rights price plus the
        // construction price.
        Assert.Equal(10000 - ming.Upgrade.RightsPrice - ming.Upgrade.ConstructionPrice, Money.GetCashBalance());
    }

    [Fact]
    public void PurchasesAreRefusedWithTheirOwnReasons()
    {
        var storage = Started.Site("ray.storageunit");
        Il2CppScheduleOne.Property.Property.OwnedProperties.Clear();
        // With no property owned, Purchase replies with the site's own BuyFirst text.
        Assert.Equal(storage.BuyFirst, Mod.Purchase(storage, storage.UpgradeId, PurchaseKind.Rights));

        GameWorld.Own("storageunit");
        // With 1 in cash the reply is still empty, yet nothing changes: the stage stays
        // RightsMissing and the cash stays 1. An empty reply therefore does not prove the purchase
        // was applied.
        Cash(1);
        Assert.Equal("", Mod.Purchase(storage, storage.UpgradeId, PurchaseKind.Rights));
        Assert.Equal(UpgradeStage.RightsMissing, Stage(storage.Base.Id, storage.UpgradeId));
        Assert.Equal(1, Money.GetCashBalance());

        Cash(100000);
        // The loft is the second upgrade. Ordering its construction without its rights leaves both
        // its stage and the 100000 balance unchanged.
        string loft = storage.Base.Upgrades[1].Id;
        Mod.Purchase(storage, loft, PurchaseKind.Construction);
        Assert.Equal(UpgradeStage.RightsMissing, Stage(storage.Base.Id, loft));
        Assert.Equal(100000, Money.GetCashBalance());
    }

    [Fact]
    public void AnOrderIsRefusedWhileItemsOrVehiclesStandWhereTheBuildGoes()
    {
        var ming = Started.Site("ming.sweatshop");
        GameWorld.Own("sweatshop");
        Cash(10000);
        Mod.Purchase(ming, ming.UpgradeId, PurchaseKind.Rights);
        // A buildable item with a collider, placed at the centre of the first keep-clear box,
        // blocks construction. The reply names it in the translated message, the item is outlined
        // and the stage stays RightsOwned.
        var shelf = new UnityEngine.GameObject("Shelf").AddComponent<Il2CppScheduleOne.EntityFramework.BuildableItem>();
        shelf.transform.position = ming.KeepClearOf(ming.UpgradeId)[0].center;
        shelf.gameObject.AddComponent<UnityEngine.BoxCollider>();
        // The shelf is destroyed in finally so it cannot block later tests.
        try
        {
            Assert.Equal(Based.UI.Text.T("Move {0} off the red walls.", "\"Shelf\""), Mod.Purchase(ming, ming.UpgradeId, PurchaseKind.Construction));
            Assert.True(shelf.Outlined);
            Assert.Equal(UpgradeStage.RightsOwned, Stage(ming.Base.Id, ming.UpgradeId));
        }
        finally { UnityEngine.Object.Destroy(shelf.gameObject); }

        var motel = Started.Site("donna.motelroom");
        GameWorld.Own("motelroom");
        // The annex and backroom are restored as finished before the dock is ordered. A
        // player-owned vehicle inside the dock's vehicle-clear box is then named in the reply by
        // its VehicleName.
        Started.Finished(motel, "donna.motel-annex", "donna.motel-backroom");
        var van = new UnityEngine.GameObject("Van").AddComponent<S1API.Entities.LandVehicle>();
        van.IsPlayerOwned = true;
        van.VehicleName = "Veeper";
        van.transform.position = motel.VehicleClearOf("donna.motel-dock")[0].center;
        van.gameObject.AddComponent<UnityEngine.BoxCollider>();
        try
        {
            Assert.Contains("Veeper", Mod.Purchase(motel, "donna.motel-dock", PurchaseKind.Construction));
            Assert.Equal(UpgradeStage.RightsMissing, Stage(motel.Base.Id, "donna.motel-dock"));
        }
        finally { UnityEngine.Object.Destroy(van.gameObject); }
    }

    [Fact]
    public void SleepMovesTheBuildThroughItsPhasesAndAppliesItsWorldState()
    {
        var ming = Started.Site("ming.sweatshop");
        Started.Order(ming, ming.UpgradeId, "sweatshop", 10000);
        // One sleep plus a frame moves the world state to breakthrough. The remaining
        // ConstructionCycles − 1 nights finish the build, so the first night counts as a cycle:
        // with 3 cycles, two more nights reach Complete.
        S1API.GameTime.TimeManager.Sleep();
        _started.Frames(1);
        Assert.Equal("breakthrough", MapExpansions.MapExpansionsApi.GetWorldState("based_ming_upper"));
        _started.Nights(ming.Upgrade.ConstructionCycles - 1);
        Assert.Equal(UpgradeStage.Complete, Stage(ming.Base.Id, ming.UpgradeId));
        Assert.Equal("complete", MapExpansions.MapExpansionsApi.GetWorldState("based_ming_upper"));
    }

    [Fact]
    public void UndoOfABuildWithMissingPartsRefundsItsPrice()
    {
        var ming = Started.Site("ming.sweatshop");
        Started.Order(ming, ming.UpgradeId, "sweatshop", 10000);
        _started.Nights(ming.Upgrade.ConstructionCycles);
        float before = Money.GetCashBalance();
        // Undo after every cycle has run returns the build to RightsOwned and refunds only the
        // construction price; the rights stay paid.
        Mod.Undo(ming, ming.UpgradeId);
        Assert.Equal(UpgradeStage.RightsOwned, Stage(ming.Base.Id, ming.UpgradeId));
        Assert.Equal(before + ming.Upgrade.ConstructionPrice, Money.GetCashBalance());
    }

    [Fact]
    public void ARainyNightCostsABuildOpenToTheWeatherOneNightOnce()
    {
        var bungalow = Started.Site("ray.bungalow");
        GameWorld.Own("bungalow");
        Cash(100000);
        // Rights are bought for the bungalow's first upgrade and construction for its second; the
        // first dry night completes one cycle.
        Mod.Purchase(bungalow, bungalow.Base.Upgrades[0].Id, PurchaseKind.Rights);
        string storey = bungalow.Base.Upgrades[1].Id;
        Mod.Purchase(bungalow, storey, PurchaseKind.Construction);
        S1API.GameTime.TimeManager.Sleep();
        Assert.Equal(1, Mod.Engine.GetUpgrade(bungalow.Base.Id, storey).CompletedCycles);

        // RainAt installs a storm with rain active for the whole 1440 minutes and sets the clock
        // to 2200. The rainy night adds no cycle and marks the build rained out, but the next
        // night under the same storm counts, giving 2. Dry runs in finally.
        Started.RainAt(2200);
        try
        {
            S1API.GameTime.TimeManager.Sleep();
            Assert.Equal(1, Mod.Engine.GetUpgrade(bungalow.Base.Id, storey).CompletedCycles);
            Assert.True(Mod.Engine.GetUpgrade(bungalow.Base.Id, storey).WasRainedOut());
            S1API.GameTime.TimeManager.Sleep();
            Assert.Equal(2, Mod.Engine.GetUpgrade(bungalow.Base.Id, storey).CompletedCycles);
        }
        finally
        {
            Started.Dry();
        }
    }

    [Fact]
    public void AFailureStopsPurchasesUndoAndTheNight()
    {
        var ming = Started.Site("ming.sweatshop");
        GameWorld.Own("sweatshop");
        Cash(10000);
        // After Fail, purchase and undo both reply with the paused message, a night's sleep leaves
        // the engine's Revision unchanged and the 10000 in cash is untouched.
        Mod.Fail("a test", new System.InvalidOperationException("broken"));
        string paused = Based.UI.Text.T("Construction paused because the expansion could not be applied.");
        Assert.Equal(paused, Mod.Purchase(ming, ming.UpgradeId, PurchaseKind.Rights));
        Assert.Equal(paused, Mod.Undo(ming, ming.UpgradeId));
        long revision = Mod.Engine.Revision;
        S1API.GameTime.TimeManager.Sleep();
        Assert.Equal(revision, Mod.Engine.Revision);
        Assert.Equal(10000, Money.GetCashBalance());
    }
}
