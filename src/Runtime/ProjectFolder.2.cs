using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Based.Content;
using Based.Core;
using Based.UI;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Containers;
using Il2CppScheduleOne.Core.Equipping.Framework;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace Based.Runtime;

/// <summary>
/// The plan folder: an item the game hangs like any sign. Left click in hand opens the plan;
/// a hung folder is a picture on the wall that reads the plan when clicked. One definition per
/// site, built once from two donors the game ships anyway: a wall artwork, which the game
/// itself resizes to a picture and hangs by left click, and a note whose model is the folder.
/// </summary>
internal static partial class ProjectFolder
{
    private const string IconResource = "Based.Assets.folder-icon.png";
    private const float Standoff = 0.002f;
    private const float BoxDepth = 0.02f;
    private const float TalkDepth = 0.04f;
    private const float InteractionRange = 4f;
    private const float ClickCooldown = 0.35f;

    private static readonly string[] WallDonors =
    {
        "artworklines", "artworkmillie", "artworkoffer", "artworkbeachday", "artworkmenace", "artworkrapscallion"
    };

    private static readonly string[] HandDonors = { "friendlynote1", "friendlynote2", "friendlynote3" };

    private static readonly Dictionary<string, Folder> Folders = new Dictionary<string, Folder>(StringComparer.Ordinal);

    private static Sprite _icon;
    private static Transform _holder;
    private static nint _placing;
    private static float _nextClick;
    private static bool _failed;

    private sealed class Folder
    {
        public Based.Content.SiteDefinition Site;
        public BuildableItemDefinition Definition;
        public bool Gift;
        public readonly List<BuildableItem> Hung = new List<BuildableItem>();
    }

    private static Folder Of(Based.Content.SiteDefinition site)
    {
        if (!Folders.TryGetValue(site.FolderItemId, out Folder folder))
        {
            folder = new Folder { Site = site };
            Folders[site.FolderItemId] = folder;
        }

        return folder;
    }

    /// <summary>The site whose folder is in hand, or null.</summary>
    internal static Based.Content.SiteDefinition HeldSite
    {
        get
        {
            PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
            return inventory == null || inventory.EquippedItem == null
                ? null
                : SiteOf(inventory.EquippedItem.ID);
        }
    }

    /// <summary>The site whose folder item has this id; null when the item is not ours.</summary>
    internal static Based.Content.SiteDefinition SiteOf(string itemId)
    {
        return itemId == null ? null : Mod.Sites.FirstOrDefault(site => site.FolderItemId == itemId);
    }

    private static bool Carried(Based.Content.SiteDefinition site)
    {
        PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
        return inventory != null && inventory.GetAmountOfItem(site.FolderItemId) != 0;
    }

    private static List<BuildableItem> Hung(Based.Content.SiteDefinition site)
    {
        List<BuildableItem> hung = Of(site).Hung;
        // Unity objects that were destroyed compare equal to null, so both checks prune entries
        // that no longer hang.
        hung.RemoveAll(item => item == null || item.IsDestroyed);
        return hung;
    }

    /// <summary>The folder is offered while the upgrade waits to start or is in progress, and
    /// none of it is hung or carried.</summary>
    internal static bool Offered(Based.Content.SiteDefinition site, UpgradeStage stage) =>
        (stage == UpgradeStage.WaitingForStart || stage == UpgradeStage.InProgress) &&
        Hung(site).Count == 0 && !Carried(site);

    /// <summary>Something of the folder exists, hung or held.</summary>
    internal static bool Present(Based.Content.SiteDefinition site) =>
        Hung(site).Count > 0 || Carried(site);

    /// <summary>Whether the folder's item would fit into the inventory.</summary>
    internal static bool Fits(Based.Content.SiteDefinition site)
    {
        BuildableItemDefinition definition = Of(site).Definition;
        PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
        return definition != null && inventory != null &&
               inventory.CanItemFitInInventory(definition.GetDefaultInstance(1), 1);
    }

    /// <summary>The folder is given on a later tick, once the upgrade has started.</summary>
    internal static void GiveAfterPayment(Based.Content.SiteDefinition site)
    {
        Of(site).Gift = true;
    }

    /// <summary>Forgets the hung folders and pending gifts of the last session.</summary>
    internal static void Reset()
    {
        foreach (Folder folder in Folders.Values)
        {
            folder.Hung.Clear();
            folder.Gift = false;
        }

        // The pending placement handle is cleared so nothing from the last session carries over.
        _placing = IntPtr.Zero;
        PlanBoard.Reset();
    }

    #region item

    /// <summary>Builds each site's folder item once and adds it to the registry while the
    /// registry is up.</summary>
    internal static void Register()
    {
        // Once the donors were found missing, every later call returns at once instead of logging
        // the same error again.
        if (_failed)
        {
            return;
        }

        foreach (Based.Content.SiteDefinition site in Mod.Sites)
        {
            Folder folder = Of(site);
            // A site is built only once; a failed build stops registration of every later site as
            // well, since the donors it lacked are shared by all.
            if (folder.Definition == null && !Build(folder))
            {
                return;
            }

            // The definition is added only while the registry does not yet know the id, so calling
            // this again after the registry is rebuilt adds it anew without duplicates.
            if (!Registry.ItemExists(site.FolderItemId))
            {
                Singleton<Registry>.Instance.AddToRegistry(folder.Definition);
                Mod.Log($"Project folder item registered: {site.FolderItemId}.");
                continue;
            }

            // The id is already known: report it when another item holds it.
            ItemDefinition existing = Registry.GetItem(site.FolderItemId);
            // Any item under this id other than the folder's own is reported, whatever its case.
            if (existing != null && existing != folder.Definition)
            {
                MelonLogger.Error($"[Based] The project folder's id {site.FolderItemId} collides with " +
                                  $"{existing.ID}; the item is unavailable.");
            }
        }
    }

    /// <summary>The wall item is the artwork the game itself resizes; what the picture shows is
    /// the folder's own model, dressed on the placed item and on the ghost alike.</summary>
    private static bool Build(Folder folder)
    {
        Based.Content.SiteDefinition site = folder.Site;
        // Only an artwork whose built item is a SurfaceItem is taken, since that is what the game
        // hangs on walls and what DressHungFolder patches.
        BuildableItemDefinition artwork = WallDonors
            .Select(id => Registry.GetItem(id)?.TryCast<BuildableItemDefinition>())
            .FirstOrDefault(d => d != null && d.BuiltItem != null && d.BuiltItem.TryCast<SurfaceItem>() != null);
        StorableItemDefinition note = HandDonors
            .Select(id => Registry.GetItem(id)?.TryCast<StorableItemDefinition>())
            .FirstOrDefault(d => d != null);
        if (artwork == null || note == null)
        {
            // Without both donors the folder stays unavailable for the rest of the session.
            _failed = true;
            MelonLogger.Error("[Based] The project folder is unavailable: this game build has no " +
                              (artwork == null ? "wall artwork" : "friendly note") + " to clone.");
            return false;
        }

        if (_icon is null)
        {
            _icon = LoadIcon();
        }

        // The wall item is a copy of the artwork; the hand and the shop fields come from the note.
        BuildableItemDefinition definition = Object.Instantiate(artwork);
        // DontUnloadUnusedAsset keeps the cloned definition alive across scene loads even while
        // nothing references it.
        definition.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        definition.name = "Based_ProjectFolder_" + site.FolderItemId;
        definition.ID = site.FolderItemId;
        definition.Name = DisplayName(site);
        definition.Description = Text.T("Left click to read, or hang it on a wall.");
        definition.Icon = _icon != null ? _icon : note.Icon;
        definition.Category = note.Category;
        // A stack limit of 1 keeps each folder a single item; price and resale are set to zero so
        // the folder is neither sold nor resold for money.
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
        // The build sound type is reset to its default value instead of the artwork's.
        definition.BuildSoundType = default(BuildableItemDefinition.EBuildSoundType);

        DressHand(site, definition);

        folder.Definition = definition;
        Mod.Log($"Project folder item {site.FolderItemId} built from {artwork.ID} and {note.ID}.");
        return true;
    }

    /// <summary>The folder icon embedded in the assembly, or null when it is missing or unreadable.</summary>
    private static Sprite LoadIcon()
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(IconResource))
        {
            if (stream == null)
            {
                Mod.Warn("Project folder icon resource is missing; the note's icon stays.");
                return null;
            }

            using (MemoryStream bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                // The 2x2 size is only a placeholder; LoadImage replaces it with the decoded
                // image's size, which the sprite rectangle then uses.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.filterMode = FilterMode.Bilinear;
                texture.hideFlags = HideFlags.HideAndDontSave;
                if (!ImageConversion.LoadImage(texture, bytes.ToArray(), false))
                {
                    Mod.Warn("Project folder icon could not be decoded; the note's icon stays.");
                    return null;
                }

                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f);
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
        }
    }

    private static string DisplayName(Based.Content.SiteDefinition site)
    {
        return Text.T("{0} - Project folder", Text.T(site.PropertyName));
    }

    #endregion

    #region hand

    /// <summary>The hand shows the site's model: the equippable is a clone of the note's, whose
    /// donor model is hidden, with the folder's held model parented under the very component
    /// that holds the first-person pose.</summary>
    private static void DressHand(Based.Content.SiteDefinition site, BuildableItemDefinition definition)
    {
        EquippableData noteData = definition.EquippableData;
        // The equippable data is cloned rather than edited, so the note items keep their own
        // first-person model.
        if (noteData != null && noteData.FirstPersonEquippedItemPrefab != null)
        {
            EquippableData data = Object.Instantiate(noteData);
            data.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            data.name = "Based_FolderEquippableData";
            GameObject donor = CloneForHand(site, noteData.FirstPersonEquippedItemPrefab.gameObject);
            FPEquippedItem hand = donor.GetComponent<FPEquippedItem>();
            // When the clone has no FPEquippedItem, the definition keeps the note's equippable
            // data and the hand shows the note.
            if (hand == null)
            {
                Mod.Warn("The cloned first-person prefab lost its component; the hand shows the donor.");
            }
            else
            {
                data.FirstPersonEquippedItemPrefab = hand;
                definition.EquippableData = data;
            }
        }

        if (definition.Equippable != null)
        {
            definition.Equippable = CloneForHand(site, definition.Equippable.gameObject)
                .GetComponent<Equippable>();
        }
    }

    #region showcase

    /// <summary>The held folder's place on the held item.</summary>
    private static readonly Vector3 HeldOffset = new(0.130f, 0.230f, 0.013f);

    private const float HeldScale = 0.173f;

    private static Transform _heldModel;
    private static float _nextHeldSearch;
    private const float HeldSearchInterval = 0.25f;

    /// <summary>Hides the held folder's model while it is being hung on a wall, and shows it
    /// again otherwise.</summary>
    internal static void SwitchHeld(bool onWall)
    {
        // The search runs at most once every quarter second while no held model is known, so a
        // frame where the hand is not yet built costs one tree walk per interval rather than one
        // per frame.
        if (_heldModel == null && Time.unscaledTime >= _nextHeldSearch)
        {
            _nextHeldSearch = Time.unscaledTime + HeldSearchInterval;
            _heldModel = FindHeldModel();
        }

        // While it is placed on the wall, the hand's folder would show as a second one.
        if (_heldModel != null && _heldModel.gameObject.activeSelf == onWall)
        {
            _heldModel.gameObject.SetActive(!onWall);
        }
    }

    /// <summary>Searches the equip container first, then every first-person item.</summary>
    private static Transform FindHeldModel()
    {
        Transform container = PlayerSingleton<PlayerInventory>.Instance?.EquipContainer;
        Transform folder = container == null ? null : FindNamed(container, "Based_ProjectFolder");
        if (folder != null)
        {
            return folder;
        }

        FPEquippedItem[] hands = Object.FindObjectsOfType<FPEquippedItem>();
        for (int i = 0; i < hands.Length; i++)
        {
            folder = FindNamed(hands[i].transform, "Based_ProjectFolder");
            if (folder != null)
            {
                return folder;
            }
        }

        return null;
    }

    private static Transform FindNamed(Transform root, string name)
    {
        if (root.name == name)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindNamed(root.GetChild(i), name);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>A hidden copy of the donor with its renderers off, carrying the site's model
    /// in the held pose and on the donor's layer.</summary>
    private static GameObject CloneForHand(Based.Content.SiteDefinition site, GameObject donor)
    {
        if (_holder == null)
        {
            GameObject holder = new GameObject("Based_FolderHeldDonor");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            _holder = holder.transform;
        }

        // Clones are parented under an inactive holder kept across scenes, so they never appear or
        // run in the world; they serve only as prefabs.
        GameObject clone = Object.Instantiate(donor, _holder);
        clone.name = "Based_FolderHeld";
        // The donor's renderers are turned off but kept, so its components and first-person pose
        // still work while only the folder model is seen.
        foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }

        GameObject model = PlanBoard.CreateModel(site, clone.transform);
        model.transform.localPosition = HeldOffset;
        // The held pose is a fixed rotation turned a further half turn about the vertical axis, so
        // the model faces the other way from the raw quaternion; changing either factor changes
        // how the folder sits in the hand.
        model.transform.localRotation =
            new Quaternion(3.700832E-08f, -0.99805033f, 0.06241523f, 2.9098615E-07f) * Quaternion.Euler(0f, 180f, 0f);
        model.transform.localScale = Vector3.one * HeldScale;
        // The model takes the clone's layer so it renders with the first-person item and not as
        // world geometry.
        model.layer = clone.layer;
        return clone;
    }
    #endregion

    #endregion

    #region wall

    /// <summary>Dresses a wall item, or its ghost, as the site's folder; the item's own
    /// interaction is dropped and clicking the picture opens the plan. Several may hang at
    /// once, one picture each.</summary>
    internal static void Dress(Based.Content.SiteDefinition site, BuildableItem item, bool ghost)
    {
        Transform root = item.transform;
        // A child named Based_ProjectFolder marks an item already dressed, which keeps a repeated
        // call from adding a second model, collider or listener.
        if (root.Find("Based_ProjectFolder") != null)
        {
            return; // Already dressed.
        }

        // The donor's own look is hidden rather than destroyed.
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }

        Transform name = FindNamed(root, "Name");
        if (name != null)
        {
            name.gameObject.SetActive(false);
        }

        GameObject model = PlanBoard.CreateModel(site, root);

        // The folder sits just off the wall.
        model.transform.localPosition = new Vector3(0f, 0f, Standoff);

        FitBox(item);

        if (ghost)
        {
            // The ghost gets the game's ghost material.
            model.AddComponent<OverrideGhostMaterial>();
            Mod.Log("Project folder ghost dressed.");
            return;
        }

        // Every collider but the bounding box is switched off, so the donor's own interaction
        // no longer competes with the folder's.
        foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
        {
            if (collider != item.BoundingCollider)
            {
                collider.enabled = false;
            }
        }

        // The click lands on the picture itself.
        BoxCollider click = model.AddComponent<BoxCollider>();
        click.size = new Vector3(1.5f, 0.872f, TalkDepth);
        click.center = new Vector3(0f, 0f, BoxDepth);
        InteractableObject interaction = model.AddComponent<InteractableObject>();
        interaction.SetMessage(Text.T("Read plan"));
        interaction.MaxInteractionRange = InteractionRange;
        // RequiresUniqueClick means holding the button does not keep re-firing the interaction.
        interaction.RequiresUniqueClick = true;
        interaction.onInteractStart.AddListener((UnityAction)new Action(() => Open(site, "interaction on the wall")));

        Folder folder = Of(site);
        // Only real items are recorded as hung; a ghost returns before this and never counts as a
        // folder on the wall.
        folder.Hung.Add(item);
        Mod.Log($"Project folder hung at {root.position}: {site.Base.Id}.");
    }

    /// <summary>Resizes the wall item's bounding box to the folder's picture.</summary>
    private static void FitBox(BuildableItem item)
    {
        BoxCollider box = item.BoundingCollider;
        if (box == null)
        {
            Mod.Warn("The project folder's wall item has no bounding box to resize.");
            return;
        }

        // The box's rotation is reset so its size lies along the item's own axes; its centre at
        // 0.010 puts the 0.02-deep box flush against the wall.
        box.transform.localRotation = Quaternion.identity;
        box.size = new Vector3(1.5f, 0.872f, BoxDepth);
        box.center = new Vector3(0f, 0f, 0.010f);
    }
    #endregion

    #region placing

    /// <summary>Gives an owed folder once the upgrade has started, forgets destroyed hung
    /// folders, and updates the boards and the click in hand.</summary>
    internal static void Tick()
    {
        foreach (Based.Content.SiteDefinition site in Mod.Sites)
        {
            Folder folder = Of(site);
            // The gift waits until the upgrade's stage has left its default value; handing it over
            // earlier would give the folder before the upgrade has started.
            if (folder.Gift && Mod.Engine.GetUpgrade(site.Base.Id, site.UpgradeId).Stage !=
                default(UpgradeStage))
            {
                // The flag is cleared before Give runs, so a full inventory does not retry every
                // tick; the player is told once and the folder is not given later by this route.
                folder.Gift = false;
                Give(site);
            }

            // Destroyed hung items are dropped here every tick so that Offered and the board
            // update see only folders still on a wall; Hung does the same pruning when asked
            // directly.
            if (folder.Hung.RemoveAll(item => item == null || item.IsDestroyed) > 0)
            {
                Mod.Log($"A project folder left the wall: {site.Base.Id}.");
            }
        }

        Based.Content.SiteDefinition held = HeldSite;
        SyncPlacement(held != null);

        // A site's board is updated while its folder is held or hung.
        foreach (Based.Content.SiteDefinition site in Mod.Sites)
        {
            // Each site's board is ticked with an active flag: true while its folder is the one in
            // hand or at least one copy of it hangs, false otherwise.
            PlanBoard.Tick(site, site == held || Of(site).Hung.Count > 0);
        }

        if (held != null)
        {
            PollClick(held);
        }
    }

    /// <summary>Puts the folder into the inventory; returns an empty string, or the reason it
    /// was not given.</summary>
    internal static string Give(Based.Content.SiteDefinition site)
    {
        BuildableItemDefinition definition = Of(site).Definition;
        PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
        if (definition == null || inventory == null)
        {
            Mod.Warn($"Project folder for {site.Base.Id} not given: the " +
                     (definition == null ? "item" : "inventory") + " is not ready.");
            // Both a missing definition and a missing inventory report the no-room message to the
            // caller, while the log tells the two apart.
            return Text.T("No room for the project folder.");
        }

        ItemInstance instance = definition.GetDefaultInstance(1);
        if (!inventory.CanItemFitInInventory(instance, 1))
        {
            Mod.Log($"Project folder for {site.Base.Id} not given: the inventory is full.");
            Notify(site, Text.T("No room for the project folder."));
            return Text.T("No room for the project folder.");
        }

        inventory.AddItemToInventory(instance);
        Notify(site, Text.T("Left click to read, or hang it on a wall."));
        Mod.Log($"Project folder added to the inventory: {site.Base.Id}.");
        // An empty string means the folder was given; any other value is a reason that can be
        // shown to the player.
        return "";
    }

    /// <summary>The click that closed the plan does not open it again.</summary>
    internal static void NoteClosed()
    {
        _nextClick = Time.unscaledTime + ClickCooldown;
    }

    private static void Notify(Based.Content.SiteDefinition site, string line)
    {
        NotificationsManager notifications = Singleton<NotificationsManager>.Instance;
        if (notifications == null)
        {
            Mod.Warn("No notification shown: the notification manager is not ready.");
            return;
        }

        notifications.SendNotification(DisplayName(site), line, _icon, 8f, false);
    }

    /// <summary>Left click with the folder in hand opens the plan, unless the plan is open, the
    /// click cooldown runs, the player types or a menu is up, or the folder is aimed at a wall.</summary>
    private static void PollClick(Based.Content.SiteDefinition site)
    {
        // The cooldown set by NoteClosed stops the click that closed the plan from reopening it;
        // with a cooldown of 0.35 seconds, a close at time 10.0 blocks clicks until 10.35.
        if (BuildPlan.Site != null || Time.unscaledTime < _nextClick)
        {
            return;
        }

        if (!GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick) || GameInput.IsTyping)
        {
            return;
        }

        PlayerCamera camera = PlayerSingleton<PlayerCamera>.Instance;
        if (camera == null || camera.activeUIElements.Count > 0)
        {
            return;
        }

        // Aimed at a valid wall spot, the click hangs the folder instead.
        if (AimedAtWall())
        {
            Mod.Log("Left click hangs the project folder.");
            return;
        }

        Open(site, "left click in hand");
    }

    private static void Open(Based.Content.SiteDefinition site, string how)
    {
        // A second open while the plan is showing is ignored, which covers a wall click and a hand
        // click landing together.
        if (BuildPlan.Site != null)
        {
            Mod.Log($"Project folder ignored ({how}): the plan is already open.");
            return;
        }

        Mod.Log($"Project folder opened by {how}.");
        BuildPlan.Open(site, true);
    }

    /// <summary>Console route to the plan.</summary>
    internal static void DebugOpen(Based.Content.SiteDefinition site)
    {
        Open(site, "console");
    }

    private static bool AimedAtWall()
    {
        BuildManager buildManager = NetworkSingleton<BuildManager>.Instance;
        if (buildManager == null || !buildManager.isBuilding || buildManager.currentBuildHandler == null)
        {
            return false;
        }

        BuildUpdate_Surface marker =
            buildManager.currentBuildHandler.GetComponent<BuildUpdate_Surface>();
        return marker != null && marker.validPosition;
    }
    #endregion

}
