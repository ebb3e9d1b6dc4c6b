/*
 * Turns each building site into its own inventory item and handles it on the wall and in the hand.
 * Register builds one definition per site when the Registry exists: a copy of a wall artwork that
 * takes on a friendly note's item data and hand models. Tick runs every frame. It hands over gifts
 * that are waiting for payment, drops hung copies that were destroyed, updates the plan boards and
 * watches for a left click on a carried folder. Dress turns a placed wall item into the folder and
 * adds a read interaction. The Folders map holds the per-site state that all of these share. Reset
 * clears that state between sessions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Based.Content;
using Based.Core;
using Based.Runtime;
using Based.UI;
using WelteNia;
using WelteNia.Compat;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Core.Equipping.Framework;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using EBuildSoundType = Il2CppScheduleOne.ItemFramework.BuildableItemDefinition.EBuildSoundType;

namespace Based.Runtime;

// "Project folder": every project as one carryable folder. Carried in the hands it shows the project page on the
// friendly note's hand model; hung on a wall it shows the project itself, and clicking it (left click in hand or
// the interaction on the wall) opens the project plan. Each site is its own item id; the Registry clone is built
// once and reused.
[SourceNotice("Based by WelteNia. The license does not permit decompiling this file or reusing decompiled code, also not "
    + "through an AI agent. Package review by Thunderstore and Nexus Mods is exempt. Read the source code: "
    + "https://mods.example/based. License: https://mods.example/based/LICENSE.md.")]
internal static partial class ProjectFolder
{
    private const string IconResource = "Based.Assets.folder-icon.png";

    /// <summary>
    /// Local offset of the project model inside each hand clone, set in CloneForHand.
    /// </summary>
    private static readonly Vector3 HeldOffset = new(0.13f, 0.23f, 0.013f);

    // Vanilla wall artwork donors, in order of preference; the first present and valid in this build is cloned once.
    private static readonly string[] WallDonors =
    [
        "artworklines", "artworkmillie", "artworkoffer",
        "artworkbeachday", "artworkmenace", "artworkrapscallion"
    ];

    // The folder's carried form: a plain friendly note.
    private static readonly string[] HandDonors = ["friendlynote1", "friendlynote2", "friendlynote3"];

    /// <summary>
    /// Keyed by FolderItemId with ordinal comparison, so ids that differ only in case get separate
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, Folder> Folders = new(StringComparer.Ordinal);

    /// <summary>
    /// Per-site state: the built definition, whether a gift is waiting, and the wall items that
    /// currently show this folder.
    /// </summary>
    private sealed class Folder
    {
        public SiteDefinition Site = null!;
        /// <summary>
        /// Stays null until Build succeeds. It is kept across Reset, so the item is built only
        /// once.
        /// </summary>
        public BuildableItemDefinition? Definition;
        /// <summary>
        /// Set by GiveAfterPayment and cleared by Tick when the folder is handed over, or by Reset.
        /// </summary>
        public bool Gift;
        /// <summary>
        /// Can hold destroyed items until Hung(site) or Tick removes them.
        /// </summary>
        public readonly List<BuildableItem> Hung = [];
    }

    private static Folder Of(SiteDefinition site)
    {
        // The entry is created on first use, so any site can be looked up before Register runs.
        // Sites that share a FolderItemId share one Folder, and its Site is the first one seen.
        if (!Folders.TryGetValue(site.FolderItemId, out Folder? folder))
            Folders[site.FolderItemId] = folder = new Folder { Site = site };
        return folder;
    }

    internal static SiteDefinition? SiteOf(string? itemId)
    {
        if (itemId == null)
            return null;
        // Exact match only. An item id that belongs to no site gives null.
        return Mod.Sites.FirstOrDefault(site => site.FolderItemId == itemId);
    }

    internal static SiteDefinition? HeldSite
    {
        get
        {
            PlayerInventory? inventory = PlayerSingleton<PlayerInventory>.Instance;
            // Null when there is no inventory, nothing is equipped, or the equipped item is not a
            // project folder.
            return inventory != null && inventory.EquippedItem != null
                ? SiteOf(inventory.EquippedItem.ID)
                : null;
        }
    }

    private static bool Carried(SiteDefinition site)
    {
        PlayerInventory? inventory = PlayerSingleton<PlayerInventory>.Instance;
        // Counts every stack in the inventory, not only the equipped slot.
        return inventory != null && inventory.GetAmountOfItem(site.FolderItemId) > 0;
    }

    private static List<BuildableItem> Hung(SiteDefinition site)
    {
        List<BuildableItem> hung = Of(site).Hung;
        // Destroyed wall items are removed first, so the count that Offered and Present read
        // reflects only live items.
        hung.RemoveAll(item => item == null || item.IsDestroyed);
        return hung;
    }

    // Offered while the project owes work (rights owned, under construction, a completed permit, or a build already
    // in flight) and no folder for it is hung or carried.
    internal static bool Offered(SiteDefinition site)
    {
        // Example: a site whose upgrade stage is RightsOwned, with nothing hung or carried, is
        // offered. A Complete stage that is not a permit, with no construction running, is not
        // offered.
        UpgradeStage stage = Mod.StageOf(site, site.UpgradeId);
        bool conceivable = stage == UpgradeStage.RightsOwned
            || stage == UpgradeStage.Constructing
            || (stage == UpgradeStage.Complete && site.Upgrade.IsPermit)
            || Mod.Constructing(site) != null;
        return conceivable && Hung(site).Count == 0 && !Carried(site);
    }

    internal static bool Present(SiteDefinition site) => Hung(site).Count > 0 || Carried(site);

    internal static bool Fits(SiteDefinition site)
    {
        // Gives false before Build has run, because the definition is still null and there is
        // nothing to test against.
        BuildableItemDefinition? definition = Of(site).Definition;
        PlayerInventory? inventory = PlayerSingleton<PlayerInventory>.Instance;
        return definition != null && inventory != null
            && inventory.CanItemFitInInventory(definition.GetDefaultInstance(1), 1);
    }

    internal static void GiveAfterPayment(SiteDefinition site) => Of(site).Gift = true;

    // Called once the Registry exists: every site's clone is built and registered as its own item. Failure is
    // remembered for the session, so a build without the note or wall artwork does not retry every tick.
    private static bool _failed;

    /// <summary>
    /// Once Build has failed, this does nothing for the rest of the session, because Build set
    /// _failed.
    /// </summary>
    internal static void Register()
    {
        if (_failed)
            return;

        foreach (SiteDefinition site in Mod.Sites)
        {
            Folder folder = Of(site);
            // A failed build ends the whole loop, so later sites stay unregistered as well.
            if (folder.Definition == null && !Build(folder))
                return;

            // When the id is new, the clone is added and its text is applied. This order matters:
            // ApplyText looks the item up through S1API, and that lookup only works after
            // registration.
            if (!Registry.ItemExists(site.FolderItemId))
            {
                Singleton<Registry>.Instance.AddToRegistry(folder.Definition!);
                Mod.Log($"Project folder item registered: {site.FolderItemId}.");
                ApplyText(site);
                continue;
            }
            ItemDefinition? existing = Registry.GetItem(site.FolderItemId);
            // A second call finds its own entry with the same id and passes silently. Any other
            // entry found under this id, whatever its case, is reported as a collision.
            if (existing != null && existing != folder.Definition)
                MelonLogger.Error($"[Based] The project folder's id {site.FolderItemId} collides with "
                    + $"{existing.ID}; the item is unavailable.");
        }
    }

    // 0.4.8's ItemDefinition.Name/Description are S1API methods, not assignable properties - the clone's name and
    // description are the cloned artwork's, so the real text is set through S1API's manager on that build.
    private static void ApplyText(SiteDefinition site)
    {
        // When GameCompat.Is048 is false, Build has already written Name and Description into the
        // clone's fields.
        if (!GameCompat.Is048)
            return;
        var definition = S1API.Items.ItemManager.GetItemDefinition(site.FolderItemId);
        if (definition == null)
        {
            Mod.Warn($"The project folder item {site.FolderItemId} is not known to S1API after registering; "
                + "it keeps the cloned artwork's name and description.");
            return;
        }
        definition.Name = DisplayName(site);
        definition.Description = Text.T("Left click to read, or hang it on a wall.");
        Mod.Log($"Project folder text set for {site.FolderItemId}.");
    }

    internal static void Reset()
    {
        // The definitions, the icon, the hand clones and _failed survive a reset. Only the
        // per-session hung lists and pending gifts are cleared.
        foreach (Folder folder in Folders.Values)
        {
            folder.Hung.Clear();
            folder.Gift = false;
        }
        _placing = IntPtr.Zero;
        PlanBoard.Reset();
    }

    /// <summary>
    /// Loaded once by Build and reused by Notify as the notice icon. It stays null if the resource
    /// is missing or cannot be decoded.
    /// </summary>
    private static Sprite? _icon;
    /// <summary>
    /// Hidden parent for every hand clone, created by the first call to CloneForHand.
    /// </summary>
    private static Transform? _holder;

    // Builds the project folder item: a clone of a wall artwork item with the folder icon, carrying the friendly
    // note's item data and hand models.
    private static bool Build(Folder folder)
    {
        // Each donor list is tried in order. A wall donor only counts if its built item is a
        // SurfaceItem, which is what lets the clone be hung.
        SiteDefinition site = folder.Site;
        var donor = WallDonors.Select(id => Registry.GetItem(id)?.TryCast<BuildableItemDefinition>())
            .FirstOrDefault(d => d != null && d.BuiltItem != null && d.BuiltItem.TryCast<SurfaceItem>() != null);
        var note = HandDonors.Select(id => Registry.GetItem(id)?.TryCast<StorableItemDefinition>())
            .FirstOrDefault(d => d != null);
        // Either donor missing sets _failed for the session, and Register stops.
        if (donor == null || note == null)
        {
            _failed = true;
            MelonLogger.Error("[Based] The project folder is unavailable: this game build has no "
                + $"{(donor == null ? "wall artwork" : "friendly note")} to clone.");
            return false;
        }

        _icon ??= LoadIcon();
        // The copy is marked DontUnloadUnusedAsset so that Unity's unused-asset cleanup does not
        // remove the definition while the Registry still points to it.
        var definition = UnityEngine.Object.Instantiate(donor)!;
        definition.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        definition.name = "Based_ProjectFolder_" + site.FolderItemId;
        GameCompat.Set(definition, site.FolderItemId, "_id", "ID");
        // The embedded icon is used when it loaded. Otherwise the note's icon stands in.
        GameCompat.Set(definition, _icon != null ? _icon : note.Icon, "_icon", "Icon");
        // 0.4.5: name and description are stored fields, set here. 0.4.8 sets them through ApplyText.
        if (!GameCompat.Is048)
        {
            GameCompat.Set(definition, DisplayName(site), "Name");
            GameCompat.Set(definition, Text.T("Left click to read, or hang it on a wall."), "Description");
        }
        // From here on the note's inventory, equipping and shop data are copied over the
        // artwork's. The clone keeps the artwork's built item, so it can still be hung. Price and
        // resale are zeroed, and the stack limit is 1.
        definition.Category = note.Category;
        definition.StackLimit = 1;
        definition.UsableInFilters = note.UsableInFilters;
        definition.legalStatus = note.legalStatus;
        definition.AvailableInDemo = note.AvailableInDemo;
        definition.EquipMode = note.EquipMode;
        definition.Equippable = note.Equippable;
        definition.EquippableData = note.EquippableData;
        definition.CustomItemUI = note.CustomItemUI;
        definition.CustomInfoContent = note.CustomInfoContent;
        definition.BasePurchasePrice = 0f;
        definition.ShopCategories = note.ShopCategories;
        definition.RequiresLevelToPurchase = note.RequiresLevelToPurchase;
        definition.RequiredRank = note.RequiredRank;
        definition.ResellMultiplier = 0f;
        definition.StoredItem = note.StoredItem;
        definition.PickpocketDifficultyMultiplier = note.PickpocketDifficultyMultiplier;
        definition.StationItem = note.StationItem;
        definition.CombatUtility = note.CombatUtility;
        // No build sound is played when the folder is hung.
        definition.BuildSoundType = EBuildSoundType.None;
        DressHand(site, definition);
        folder.Definition = definition;
        Mod.Log($"Project folder item {site.FolderItemId} built from {donor.ID} and {note.ID}.");
        return true;
    }

    // Both hand models (the first-person prefab and the item's Equippable) are pointed at clones that show the
    // project page instead of the donor.
    private static void DressHand(SiteDefinition site, BuildableItemDefinition definition)
    {
        // The note's shared equippable data is copied before it is changed, so the original note
        // item keeps its own hand model.
        if (definition.EquippableData != null && definition.EquippableData.FirstPersonEquippedItemPrefab != null)
        {
            var data = UnityEngine.Object.Instantiate(definition.EquippableData);
            data.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            data.name = "Based_FolderEquippableData";
            var hand = CloneForHand(site, data.FirstPersonEquippedItemPrefab.gameObject)
                .GetComponent<FPEquippedItem>();
            // The copied data is used only if the cloned prefab still has its FPEquippedItem.
            // Otherwise the definition keeps the note's data.
            if (hand == null)
                Mod.Warn("The cloned first-person prefab lost its component; the hand shows the donor.");
            else
            {
                data.FirstPersonEquippedItemPrefab = hand;
                definition.EquippableData = data;
            }
        }
        // Null if the cloned object has no Equippable component.
        if (definition.Equippable != null)
            definition.Equippable = CloneForHand(site, definition.Equippable.gameObject).GetComponent<Equippable>();
    }

    // An inactive copy of the donor kept under a hidden holder, its own renderers off and the project page model
    // seated at the hand offset.
    private static GameObject CloneForHand(SiteDefinition site, GameObject donor)
    {
        // The holder is inactive and survives scene loads, so clones parented under it stay
        // dormant and live for the whole game.
        if (_holder == null)
        {
            var holder = new GameObject("Based_FolderHeldDonor");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            _holder = holder.transform;
        }
        GameObject clone = UnityEngine.Object.Instantiate(donor, _holder);
        clone.name = "Based_FolderHeld";
        // Renderers are turned off before the model is added, so only the donor's own renderers
        // are hidden and the project model stays visible.
        foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;
        GameObject model = PlanBoard.CreateModel(site, clone.transform);
        model.transform.localPosition = HeldOffset;
        model.transform.localRotation = new Quaternion(3.700832e-08f, -0.99805033f, 0.06241523f, 2.9098615e-07f)
            * Quaternion.Euler(0f, 180f, 0f);
        // The held model is scaled by HeldScale, 0.173, relative to the wall version, which
        // CreateModel places at its default scale.
        model.transform.localScale = Vector3.one * HeldScale;
        // The model takes the clone's layer, so it renders on whatever layer the donor's hand view
        // uses.
        model.layer = clone.layer;
        return clone;
    }

    private static Sprite? LoadIcon()
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(IconResource);
        if (stream == null)
        {
            Mod.Warn("Project folder icon resource is missing; the note's icon stays.");
            return null;
        }
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the decoded
        // image.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Bilinear;
        texture.hideFlags = HideFlags.HideAndDontSave;
        if (!ImageConversion.LoadImage(texture, buffer.ToArray(), false))
        {
            Mod.Warn("Project folder icon could not be decoded; the note's icon stays.");
            return null;
        }
        // The sprite covers the whole texture, has a centred pivot and uses 100 pixels per unit.
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f), 100f);
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    // The first-person folder model, searched for at an interval until found.
    private static Transform? _heldModel;
    /// <summary>
    /// Unscaled time before which FindHeldModel is not tried again.
    /// </summary>
    private static float _nextHeldSearch;

    private const float HeldScale = 0.173f;
    private const float HeldSearchInterval = 0.25f;

    internal static void SwitchHeld(bool onWall)
    {
        // While no model has been found, the search runs at most once per 0.25 seconds of unscaled
        // time. If the cached model is destroyed, Unity's null check makes it null again and the
        // search starts over.
        if (_heldModel == null && Time.unscaledTime >= _nextHeldSearch)
        {
            _nextHeldSearch = Time.unscaledTime + HeldSearchInterval;
            _heldModel = FindHeldModel();
        }
        // The held model is shown exactly when onWall is false. Example: onWall is true and the
        // model is active, so it is turned off. Nothing happens when the model is already in the
        // right state.
        if (_heldModel != null && _heldModel.gameObject.activeSelf == onWall)
            _heldModel.gameObject.SetActive(!onWall);
    }

    private static Transform? FindHeldModel()
    {
        // The player's equip container is searched first. Only if that finds nothing are all
        // FPEquippedItem objects in the scene searched.
        Transform? container = PlayerSingleton<PlayerInventory>.Instance?.EquipContainer;
        Transform? model = container == null ? null : FindNamed(container, "Based_ProjectFolder");
        if (model != null)
            return model;
        foreach (FPEquippedItem item in UnityEngine.Object.FindObjectsOfType<FPEquippedItem>())
        {
            model = FindNamed(item.transform, "Based_ProjectFolder");
            if (model != null)
                return model;
        }
        return null;
    }

    private static Transform? FindNamed(Transform root, string name)
    {
        // Depth-first search that includes the root and returns the first match in pre-order.
        if (root.name == name)
            return root;
        for (int i = 0; i < root.childCount; i++)
        {
            Transform? found = FindNamed(root.GetChild(i), name);
            if (found != null)
                return found;
        }
        return null;
    }

    private static nint _placing;

    // Follows the game's wall placement of a carried folder: the build handler that places it is noted when it
    // starts and dropped when it ends or no folder is carried any more.
    private static void SyncPlacement(bool carried)
    {
        BuildManager? manager = NetworkSingleton<BuildManager>.Instance;
        nint handle = carried && manager != null && manager.isBuilding && manager.currentBuildHandler != null
            ? manager.currentBuildHandler.Pointer : IntPtr.Zero;
        if (handle == _placing)
            return;
        Mod.Log(handle != IntPtr.Zero ? "Project folder placement started." : "Project folder placement ended.");
        _placing = handle;
    }

    // Every tick: a pending gift is handed over once the upgrade has started, folders that left the wall are
    // dropped, the plan boards are updated and a carried folder listens for its click.
    internal static void Tick()
    {
        foreach (SiteDefinition site in Mod.Sites)
        {
            Folder folder = Of(site);
            // A gift waits until the upgrade leaves the None stage and is then handed over exactly
            // once. The flag is cleared even if Give finds no room.
            if (folder.Gift && Mod.Engine.GetUpgrade(site.Base.Id, site.UpgradeId).Stage != UpgradeStage.None)
            {
                folder.Gift = false;
                Give(site);
            }
            if (folder.Hung.RemoveAll(item => item == null || item.IsDestroyed) > 0)
                Mod.Log($"A project folder left the wall: {site.Base.Id}.");
        }
        SiteDefinition? carried = HeldSite;
        // SyncPlacement is told whether any folder is equipped this frame.
        SyncPlacement(carried != null);
        foreach (SiteDefinition site in Mod.Sites)
            PlanBoard.Tick(site, ReferenceEquals(carried, site) || Of(site).Hung.Count > 0);
        if (carried != null)
            PollClick(carried);
    }

    internal static string Give(SiteDefinition site)
    {
        BuildableItemDefinition? definition = Of(site).Definition;
        PlayerInventory? inventory = PlayerSingleton<PlayerInventory>.Instance;
        // Returns an empty string on success and a message otherwise. The notice is only sent when
        // the item exists but does not fit.
        if (definition == null || inventory == null)
        {
            Mod.Warn($"Project folder for {site.Base.Id} not given: the "
                + (definition == null ? "item" : "inventory") + " is not ready.");
            return Text.T("No room for the project folder.");
        }
        var instance = definition.GetDefaultInstance(1);
        if (!inventory.CanItemFitInInventory(instance, 1))
        {
            Mod.Log($"Project folder for {site.Base.Id} not given: the inventory is full.");
            Notify(site, Text.T("No room for the project folder."));
            return Text.T("No room for the project folder.");
        }
        inventory.AddItemToInventory(instance);
        Notify(site, Text.T("Left click to read, or hang it on a wall."));
        Mod.Log($"Project folder added to the inventory: {site.Base.Id}.");
        return "";
    }

    // A cooldown after closing a read, so the click that closes the plan does not open it again.
    private const float ClickCooldown = 0.35f;
    /// <summary>
    /// Unscaled time before which a click in hand is ignored. Example: a plan closed at 10.0 blocks
    /// clicks until 10.35.
    /// </summary>
    private static float _nextClick;

    internal static void NoteClosed() => _nextClick = Time.unscaledTime + ClickCooldown;

    private static void PollClick(SiteDefinition site)
    {
        // No click while a plan is open or the closing click is still cooling down.
        if (BuildPlan.Site != null || Time.unscaledTime < _nextClick)
            return;
        // The button must be newly pressed this frame, and typing in a text field is excluded.
        if (!GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick) || GameInput.IsTyping)
            return;
        PlayerCamera? camera = PlayerSingleton<PlayerCamera>.Instance;
        // Any open UI element on the camera blocks the click.
        if (camera == null || camera.activeUIElements.Count > 0)
            return;
        // With a valid wall spot under the aim, the click is left to placement and the plan does
        // not open.
        if (AimedAtWall())
        {
            Mod.Log("Left click hangs the project folder.");
            return;
        }
        Open(site, "left click in hand");
    }

    // True while the build handler has a valid wall position for the carried folder.
    private static bool AimedAtWall()
    {
        BuildManager? manager = NetworkSingleton<BuildManager>.Instance;
        if (manager == null || !manager.isBuilding || manager.currentBuildHandler == null)
            return false;
        BuildUpdate_Surface? surface = manager.currentBuildHandler.GetComponent<BuildUpdate_Surface>();
        // False whenever no build is running, there is no handler, or the handler is not a surface
        // build.
        return surface != null && surface.validPosition;
    }

    private static void Open(SiteDefinition site, string how)
    {
        // Also guards the wall interaction, which does not go through PollClick's check.
        if (BuildPlan.Site != null)
        {
            Mod.Log($"Project folder ignored ({how}): the plan is already open.");
            return;
        }
        Mod.Log($"Project folder opened by {how}.");
        BuildPlan.Open(site, true);
    }

    internal static void DebugOpen(SiteDefinition site) => Open(site, "console");

    /// <summary>
    /// Depths along the wall item's local z axis. The model sits just off the wall, and the
    /// bounding box and hitbox are measured from the wall plane.
    /// </summary>
    private const float Standoff = 0.002f;
    private const float BoxDepth = 0.02f;
    private const float TalkDepth = 0.04f;
    private const float InteractionRange = 4f;

    // Dresses a wall item as the project folder: the artwork's own renderers and name plate hidden, the project
    // model in front of it. A ghost only gets the ghost material; a hung folder gets its own hitbox and interaction.
    internal static void Dress(SiteDefinition site, BuildableItem item, bool ghost)
    {
        var root = item.transform;
        // A direct child named Based_ProjectFolder is taken as a sign that the item was already
        // dressed, so a second call changes nothing.
        if (root.Find("Based_ProjectFolder") != null)
            return;
        // Renderers are hidden before the model is created, so the model's own renderers stay on.
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;
        Transform? name = FindNamed(root, "Name");
        if (name != null)
            name.gameObject.SetActive(false);
        GameObject model = PlanBoard.CreateModel(site, root);
        model.transform.localPosition = new Vector3(0f, 0f, Standoff);
        FitBox(item);
        // A ghost gets only the ghost material. It gets no hitbox or interaction and is not added
        // to Hung.
        if (ghost)
        {
            model.AddComponent<OverrideGhostMaterial>();
            Mod.Log("Project folder ghost dressed.");
            return;
        }
        // This runs after the model is attached, so any colliders the model brings are turned off
        // too. The hitbox is added afterwards and stays enabled, and only the bounding collider is
        // kept alongside it.
        foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            if (collider != item.BoundingCollider)
                collider.enabled = false;
        var hitbox = model.AddComponent<BoxCollider>();
        // Centred at z 0.02 with a depth of 0.04, the hitbox spans z 0 to 0.04 in front of the
        // wall.
        hitbox.size = new Vector3(1.5f, 0.872f, TalkDepth);
        hitbox.center = new Vector3(0f, 0f, BoxDepth);
        var interaction = model.AddComponent<InteractableObject>();
        interaction.SetMessage(Text.T("Read plan"));
        interaction.MaxInteractionRange = InteractionRange;
        interaction.RequiresUniqueClick = true;
        interaction.onInteractStart.AddListener((UnityAction)(() => Open(site, "interaction on the wall")));
        // Registering the item here is what lets Present, Offered and PlanBoard.Tick see the hung
        // folder.
        Of(site).Hung.Add(item);
        Mod.Log($"Project folder hung at {root.position}: {site.Base.Id}.");
    }

    // The wall item's bounding box, resized to the project model and set flush against the wall.
    private static void FitBox(BuildableItem item)
    {
        BoxCollider? box = item.BoundingCollider;
        if (box == null)
        {
            Mod.Warn("The project folder's wall item has no bounding box to resize.");
            return;
        }
        // The box's rotation is reset and it is given the model's 1.5 by 0.872 face. A depth of
        // 0.02 centred at z 0.01 makes it span z 0 to 0.02.
        box.transform.localRotation = Quaternion.identity;
        box.size = new Vector3(1.5f, 0.872f, BoxDepth);
        box.center = new Vector3(0f, 0f, 0.01f);
    }

    /// <summary>
    /// The property name is translated first and then inserted into the translated title format.
    /// </summary>
    private static string DisplayName(SiteDefinition site) =>
        Text.T("{0} - Project folder", Text.T(site.PropertyName));

    private static void Notify(SiteDefinition site, string line)
    {
        // The log line is written only when Notices.Send reports that the notice was shown.
        if (Notices.Send(DisplayName(site), line, _icon, 8f, false))
            Mod.Log($"Project folder notice shown: {line}");
    }
}
