/*
 * Drives the mod's screens and dialogue hooks inside a started game: the vendor's plan surface,
 * notices, the project folder items, the foreman's tips and Ray's menus. Every test resets the
 * shared Started fixture to a fresh session, then advances frames so the mod's updates and
 * coroutines run before anything is read. The plan surface is driven by string calls such as
 * plan.state, plan.rights and plan.buy. Its replies and emitted events are JSON, read with
 * JObject.
 */
using Based.Core;
using Based.Runtime;
using Based.UI;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Dialogue;
using Newtonsoft.Json.Linq;
using S1API.Money;
using Sideload.Api;
using Xunit;
using ChoiceList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Dialogue.DialogueChoiceData>;

namespace Based.Tests;

/// <summary>The plan on screen and on the wall, notices, the project folder and Ray's menus.</summary>
[Collection("started")]
public class PlanTests
{
    private readonly Started _started;
    /// <summary>
    /// Fresh runs before every test, so each one starts from a fresh engine.
    /// </summary>
    public PlanTests(Started started) { _started = started; _started.Fresh(); }

    /// <summary>
    /// Owns the sweatshop and lets three frames pass before reading Ming's choices. It then takes
    /// the last enabled choice whose conversation is the site's vendor container, which opens the
    /// plan.
    /// </summary>
    private void OpenMingPlan()
    {
        var ming = Started.Site("ming.sweatshop");
        GameWorld.Own("sweatshop");
        _started.Frames(3);
        var controller = S1API.Entities.NPC.Get("ming").gameObject.GetComponent<DialogueController>();
        controller.Choose(controller.Choices.Last(c => c.Conversation.name == ming.VendorContainerId && c.Enabled));
        _started.Frames(1);
    }

    [Fact]
    public void TheVendorsPlanShowsTheSiteAndBuysThroughItsButtons()
    {
        OpenMingPlan();
        // Taking the vendor choice mounts the plan under the id based-build-plan.
        SurfaceHandle plan = Surfaces.Mounted["based-build-plan"];
        var state = JObject.Parse(plan.Call("plan.state", null));
        Assert.Equal("ming.sweatshop", (string)state["site"]);
        // builds[0] is the restaurant wing, still without rights; builds[1] is a different build,
        // the sweatshop's loading dock.
        Assert.Equal("RightsMissing", (string)state["builds"][0]["stage"]);
        Assert.Equal("Loading dock: Sweatshop", (string)state["builds"][1]["name"]);
        Assert.NotEmpty(state["rooms"]);

        // ChangeCashBalance adds a delta, so adding 10000 minus the balance sets the balance to
        // exactly 10000.
        Money.ChangeCashBalance(10000 - Money.GetCashBalance());
        // plan.rights replies with an empty string on success. The new stage is seen only after
        // frames pass, in the last plan.changed event.
        Assert.Equal("", plan.Call("plan.rights", "ming.restaurant-wing"));
        _started.Frames(3);
        var changed = plan.Emitted.Last(e => e.Key == "plan.changed");
        Assert.Equal("RightsOwned", (string)JObject.Parse(changed.Value)["builds"][0]["stage"]);

        // With 500 in cash the buy does not go through, and the refusal is read from the payment
        // field of the plan's state.
        Money.ChangeCashBalance(500 - Money.GetCashBalance());
        plan.Call("plan.buy", "ming.restaurant-wing");
        _started.Frames(3);
        Assert.Equal("Not enough cash.", (string)JObject.Parse(plan.Call("plan.state", null))["payment"]);

        // Closing clears BuildPlan.Site and unmounts the surface.
        plan.Call("plan.close", null);
        Assert.Null(BuildPlan.Site);
        Assert.False(Surfaces.Mounted.ContainsKey("based-build-plan"));
    }

    [Fact]
    public void ANoticeIsShownAndItsBoxWidenedToItsText()
    {
        var manager = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppInterop.Runtime.NotificationsManager>.Instance;
        string title = "A rather long construction notice title";
        // Send returns true when the notice is shown. The newest entry is the last child of the
        // notification container.
        Assert.True(Notices.Send(title, "short", null, 5f, false));
        var entry = manager.EntryContainer.GetChild(manager.EntryContainer.childCount - 1);
        var frame = (UnityEngine.RectTransform)entry.Find("Container");
        Assert.Equal(title, entry.Find("Container/Title").GetComponent<Il2CppInterop.Runtime.TextMeshProUGUI>().text);
        // A positive width with a pivot x of 0 keeps the box's left edge fixed, so widening it
        // grows the box to the right.
        Assert.True(frame.sizeDelta.x > 0f);
        Assert.Equal(0f, frame.pivot.x);
    }

    [Fact]
    public void EachSitesProjectFolderIsAnItemOfItsOwn()
    {
        // For every site, the folder id resolves to a buildable item that maps back to the same
        // site and stacks to at most one.
        foreach (var site in Mod.Sites)
        {
            var item = Registry.GetItem(site.FolderItemId) as Il2CppScheduleOne.ItemFramework.BuildableItemDefinition;
            Assert.NotNull(item);
            Assert.Same(site, ProjectFolder.SiteOf(site.FolderItemId));
            Assert.Equal(1, item.StackLimit);
        }
        // Another item under a folder's id, whatever its case, is reported as a collision.
        string id = Mod.Sites[0].FolderItemId;
        var own = Registry.GetItem(id);
        // The intruding item uses the upper-case form of the id, so the collision check has to
        // compare ids regardless of case.
        var other = new Il2CppInterop.Runtime.ItemDefinition { ID = id.ToUpperInvariant() };
        Il2CppScheduleOne.DevUtilities.Singleton<Registry>.Instance.AddToRegistry(other);
        // Fresh reruns the mod's start, which is where the collision is logged. The finally block
        // puts the site's own item back under the id for later tests.
        try
        {
            _started.Fresh();
            Assert.Contains(MelonLoader.MelonLogger.Log, l => l.Contains("collides with " + other.ID));
        }
        finally { Il2CppScheduleOne.DevUtilities.Singleton<Registry>.Instance.AddToRegistry(own); }
    }

    [Fact]
    public void TheForemanOffersTipsWhileTheBuildRunsAndACashTipIsPaidToTheBuild()
    {
        // Order buys rights and construction, so the build is running when the foreman is asked
        // for a tip.
        var ming = Started.Site("ming.sweatshop");
        Started.Order(ming, ming.UpgradeId, "sweatshop", 10000);
        _started.Frames(3);
        float cash = Money.GetCashBalance();
        // Picks the first cash tip. Cash must fall by exactly the amount the engine records in the
        // upgrade's Tips, and that amount must be above zero.
        S1API.Entities.NPC.Get("based_ming_foreman").Dialogue.SelectChoice("based_tip_cash_0");
        _started.Frames(2);
        int tip = Mod.Engine.GetUpgrade(ming.Base.Id, ming.UpgradeId).Tips;
        Assert.True(tip > 0);
        Assert.Equal(cash - tip, Money.GetCashBalance());
    }

    [Fact]
    public void RaySellsACopyOfALostPlanAsTheSitesProjectFolder()
    {
        var ming = Started.Site("ming.sweatshop");
        GameWorld.Own("sweatshop");
        Money.ChangeCashBalance(10000 - Money.GetCashBalance());
        Mod.Purchase(ming, ming.UpgradeId, PurchaseKind.Rights);
        _started.Frames(3);
        var ray = S1API.Entities.NPC.Get("ray_hoffman");
        var controller = ray.gameObject.GetComponent<DialogueController>();
        // The lost-plans choice opens Ray's list of copies. Each copy choice is named
        // based_ray_copy_ plus the base id, and this one costs 200.
        controller.Choose(controller.Choices.Last(c => c.ChoiceText == "I lost my building plans."));
        float cash = Money.GetCashBalance();
        ray.Dialogue.SelectChoice("based_ray_copy_" + ming.Base.Id);
        var inventory = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
        Assert.Equal(1, inventory.GetAmountOfItem(ming.FolderItemId));
        Assert.Equal(cash - 200, Money.GetCashBalance());
    }

    [Fact]
    public void AHeldFolderShowsItsPageAndAFolderHungOnAWallOpensThePlan()
    {
        var ming = Started.Site("ming.sweatshop");
        GameWorld.Own("sweatshop");
        var inventory = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
        // Empties every hotbar slot so that Give has room for the folder and FindIndex finds the
        // folder's slot.
        foreach (var slot in inventory.hotbarSlots) slot.ChangeQuantity(-slot.Quantity);
        Assert.Equal("", ProjectFolder.Give(ming));
        // With the folder equipped, three frames later the site's board surface is mounted and
        // reports the site.
        inventory.EquippedItemSlotIndex = inventory.hotbarSlots.FindIndex(s => s.ItemInstance?.ID == ming.FolderItemId);
        _started.Frames(3);
        Assert.Equal("ming.sweatshop", (string)JObject.Parse(Surfaces.Mounted[ming.BoardSurfaceId].Call("plan.state", null))["site"]);

        // A SurfaceItem initialised from the equipped folder gets a child named
        // Based_ProjectFolder. Interacting with that child opens the plan in standalone mode.
        var wall = new UnityEngine.GameObject("Wall item").AddComponent<Il2CppScheduleOne.Building.SurfaceItem>();
        wall.InitializeSurfaceItem(inventory.EquippedItem, "guid", "surface", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
        var folder = wall.transform.Find("Based_ProjectFolder");
        Assert.NotNull(folder);
        folder.GetComponent<Il2CppScheduleOne.Interaction.InteractableObject>().onInteractStart.Invoke();
        Assert.Same(ming, BuildPlan.Site);
        Assert.True(BuildPlan.Standalone);
        // Ends the standalone plan so later tests do not start with it open.
        Mod.EndPlan();
    }

    [Fact]
    public void RaysMenuListsTheExpansionOnlyOnItsOpeningNodeForAnOwnedProperty()
    {
        // On the ENTRY node the expansion offer is added to an owned property's list while the
        // existing bye choice stays last. Any other node, such as PRICES, gets nothing.
        GameWorld.Own("bungalow");
        _started.Frames(3);
        var ray = S1API.Entities.NPC.Get("ray_hoffman").gameObject.GetComponent<DialogueController>();
        var opening = new ChoiceList();
        opening.Add(new DialogueChoiceData { ChoiceLabel = "bye" });
        ray.ModifyChoiceList("ENTRY", ref opening);
        Assert.Contains(opening.ToArray(), c => c.ChoiceLabel == "based_ray_expand_offer");
        Assert.Equal("bye", opening[opening.Count - 1].ChoiceLabel);

        var other = new ChoiceList();
        ray.ModifyChoiceList("PRICES", ref other);
        Assert.Empty(other.ToArray());
    }
}
