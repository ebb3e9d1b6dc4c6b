/*
 * Runs construction upgrades for the configured sites inside the game, and checks first that the
 * required mods are loaded. If any are missing, the mod only binds a dialogue notice to the listed
 * NPCs. Otherwise initialization wires the upgrade engine, payments, network handlers and sleep
 * handling, and each frame in the Main scene drives the plan UI, vendor dialogue, crews,
 * construction holds and the journal. The host alone advances construction at sleep, and items
 * standing in keep-clear zones hold it back. The host also sends snapshots that clients
 * acknowledge by save id and revision. World states derived from upgrade stages are pushed through
 * MapExpansions, and a recorded failure stops all later sync until the game returns to the menu.
 */
using Based.UI;
using Based.Core;
using Based.Content;
using Based.Runtime;
using Based.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppFishNet;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne.Variables;
using MelonLoader;
using S1API.Entities;
using S1API.Entities.Dialogue;
using S1API.Property;
using UnityEngine;
using UiText = Based.UI.Text;
namespace Based
{
    public sealed class Mod : MelonMod
    {
        /// <summary>
        /// Set first in OnInitializeMelon; Log and Warn dereference it, so they must not run before
        /// initialization.
        /// </summary>
        internal static Mod Instance { get; private set; }
        internal static UpgradeEngine Engine { get; private set; }
        /// <summary>
        /// Empty means no failure. Fail sets it, after which Frame skips syncing and Purchase
        /// refuses orders; only the return to the Menu scene clears it.
        /// </summary>
        internal static string Failure { get; private set; } = "";
        /// <summary>
        /// Comma-joined names of the items holding construction, or empty. On the host it is set
        /// through SetHeld; on a client it is copied from each accepted snapshot.
        /// </summary>
        internal static string HeldBy { get; private set; } = "";
        /// <summary>
        /// Prefix that marks this mod's messages on the shared bus; receivers ignore payloads
        /// without it and strip it before JSON parsing.
        /// </summary>
        private const string Wire = "BASED-STATE1:";
        private static IReadOnlyList<SiteDefinition> _sites;
        /// <summary>
        /// Built on first use; Sites[0] is also the fallback FindSite returns for a blank key.
        /// </summary>
        internal static IReadOnlyList<SiteDefinition> Sites => _sites ??=
            new[] { PrivateRoom.Site };
        /// <summary>
        /// Holds a site only once its dialogue choice was added; a missing entry makes BindVendor
        /// retry on the next one-second bind.
        /// </summary>
        private static readonly Dictionary<SiteDefinition, Vendor> Vendors = new();
        /// <summary>
        /// Ensures the missing-vendor warning is logged at most once per site per session.
        /// </summary>
        private static readonly HashSet<SiteDefinition> MissingVendors = new();
        /// <summary>
        /// Peer id to the "saveId:revision" of the last snapshot sent; ReceiveHost requires an
        /// acknowledgement to match it exactly, and BroadcastSnapshot only resends to peers listed
        /// here.
        /// </summary>
        private static readonly Dictionary<int, string> PeerSnapshots = new();
        /// <summary>
        /// Items given a yellow outline, kept so ClearOutlines can hide exactly those later.
        /// </summary>
        private static readonly List<BuildableItem> Outlined = new();
        /// <summary>
        /// "operation:message" keys, so Contain logs each distinct contained error once per
        /// session.
        /// </summary>
        private static readonly HashSet<string> ContainedErrors = new();
        private static readonly HashSet<string> NoticeBound = new();
        private static readonly HashSet<string> NoticeMissing = new();
        /// <summary>
        /// Each entry's line text is passed through UiText.T before binding, and the NPC ids are
        /// also named in the startup error.
        /// </summary>
        private static readonly (string NpcId, string ContainerId, string Line)[] NoticeVendors = {
            ("ming", "based_ming_plan", "I want to expand the room.")
        };
        /// <summary>
        /// Site whose plan was asked for in dialogue but not yet opened; TickPlan opens or drops
        /// it.
        /// </summary>
        private static SiteDefinition _planRequest;
        private static float _planRequestedAt;
        /// <summary>
        /// All intervals are seconds of Time.unscaledTime, so a paused or scaled game clock does
        /// not stretch them.
        /// </summary>
        private const float VendorWarnAfter = 30f, RequestInterval = 5f, PlanRequestTimeout = 3f, HoldCheckInterval = 1f;
        /// <summary>
        /// _loadedAt of -1 means the loaded game has not been observed yet; it anchors the
        /// 30-second missing-vendor grace period and the PlanCopies clock.
        /// </summary>
        private static float _loadedAt = -1f, _nextBind, _nextRequest, _nextHoldCheck;
        /// <summary>
        /// _worldDirty starts true so the first connected frame pushes world states even with no
        /// change yet.
        /// </summary>
        private static bool _main, _snapshotReceived, _initialized, _worldDirty = true, _waitingNetwork, _saveWarningShown;
        /// <summary>
        /// _lastWorld only suppresses repeated log lines; _lastAck is the "saveId:revision" this
        /// client last acknowledged.
        /// </summary>
        private static string _lastWorld = "", _lastAck = "";
        public override void OnInitializeMelon()
        {
            Instance = this;
            UiText.Register();
            MissingMods.Check();
            // With a required mod missing the method returns before InitializeWithRequiredMods, so
            // _initialized stays false and OnUpdate only runs the notice path.
            if (MissingMods.Any)
            {
                LoggerInstance.Error("Based stays off: " + MissingMods.Line + " " + string.Join(", ", NoticeVendors.Select(v => v.NpcId).Distinct()) + " names them in the dialogue.");
                // Without S1API the Harmony patches are removed entirely; with S1API present they
                // stay, since the notice dialogue is still bound.
                if (!MissingMods.S1ApiLoaded) { HarmonyInstance.UnpatchSelf(); LoggerInstance.Msg("Removed Based's patches; the game runs unchanged apart from the notice."); }
                return;
            }
            InitializeWithRequiredMods();
        }

        /// <summary>
        /// NoInlining keeps this body, which touches types from the required mods, in its own
        /// method, so the JIT resolves those types only when it actually runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeWithRequiredMods()
        {
            // Sites are validated before the engine is built, so a bad definition throws before
            // anything is registered or subscribed.
            SiteDefinition.ValidateAll(Sites);
            // The engine receives each site's base definition, and HostAuthority lets it mutate
            // state only while this instance is the server.
            Engine = new UpgradeEngine(Sites.Select(s => s.Base), new HostAuthority());
            foreach (var site in Sites) site.RegisterWorld();
            // Changed is the payment callback, so every accepted payment reapplies the world,
            // captures the save and broadcasts.
            Payments.Initialize(Engine, Changed);
            Payments.ValidatePurchase = ValidatePurchase;
            NativeBus.HostReceived += ReceiveHost;
            NativeBus.ClientReceived += ReceiveClient;
            MapExpansions.MapExpansionsApi.PeerWorldStateRequested += SendSnapshot;
            S1API.GameTime.TimeManager.OnSleepEnd += SleepEnded;
            foreach (var site in Sites) site.Crew?.Initialize(Log, Warn);
            // Set last: an exception in any earlier step leaves the mod inert for scene loads and
            // updates.
            _initialized = true;
            LoggerInstance.Msg("Based initialized; " + Sites.Count + " site(s) registered with MapExpansions.");
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Items register once S1API has finished its own registration.
            if (sceneName == "Main" && MissingMods.S1ApiLoaded) RegisterItems();
            // The missing-mods path handles its own scene bookkeeping and never touches the
            // engine, which was not created.
            if (MissingMods.Any) { MissingModsSceneLoaded(sceneName); return; }
            if (!_initialized) return;
            InitializedSceneLoaded(sceneName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitializedSceneLoaded(string sceneName)
        {
            // Returning to the menu resets every subsystem and all static state, so the next save
            // starts with no vendors, peers, failure or pending plan.
            if (sceneName == "Menu")
            {
                _main = false;
                BuildPlan.Close("the game returned to the menu");

                ConstructionJournal.Reset();
                ProjectFolder.Reset();
                PlanCopies.Reset();
                StaffRoom.Reset();
                foreach (var site in Sites) site.Crew?.Cleanup();
                Payments.ResetForMenu();
                NativeBus.Stop();
                Engine.Reset();
                // Prepares the save layer for the next load after the engine has been reset.
                BasedSave.BeginLoad();
                Vendors.Clear(); MissingVendors.Clear(); PeerSnapshots.Clear(); ContainedErrors.Clear();
                Outlined.Clear(); _planRequest = null;
                HeldBy = _lastAck = _lastWorld = Failure = ""; _snapshotReceived = _saveWarningShown = false;
                _nextRequest = 0; _loadedAt = -1; _worldDirty = true;
            }
            else if (sceneName == "Main") { _main = true; _nextBind = 0; _worldDirty = true; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterItems()
        {
            try { ProjectFolder.Register(); }
            catch (Exception e) { MelonLogger.Error("[Based] Registering the project folder failed: " + e); }
        }

        private static void MissingModsSceneLoaded(string sceneName)
        {
            if (sceneName == "Menu")
            {
                _main = false;
                // The save layer only exists through S1API, so it is prepared only when S1API is
                // loaded.
                if (MissingMods.S1ApiLoaded) BeginSaveLoad();
                NoticeBound.Clear(); ContainedErrors.Clear();
                Failure = ""; _saveWarningShown = false; _loadedAt = -1;
            }
            else if (sceneName == "Main") { _main = true; _nextBind = 0; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void BeginSaveLoad() => BasedSave.BeginLoad();

        public override void OnUpdate()
        {
            // The notice ticks only in the Main scene; nothing else runs while mods are missing.
            if (MissingMods.Any) { if (_main) TickMissingMods(); return; }
            if (!_initialized || !_main) return;
            Frame();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Frame()
        {
            // Plan and project folder tick before the failure check, so they keep working after a
            // recorded failure while network sync stops.
            try
            {
                TickPlan();
                if ((LoadManager.Instance?.IsGameLoaded) == true) TickFolder();
                if (Failure.Length > 0) return;
                // A false from Start skips the rest of this frame; it is retried next frame.
                if (!NativeBus.Start()) return;
                if (!NativeBus.IsConnected)
                {
                    // _waitingNetwork makes the waiting and resumed messages log once per
                    // transition rather than every frame.
                    if (!_waitingNetwork) { Log("Waiting for the game's network session before syncing construction."); _waitingNetwork = true; }
                    return;
                }
                if (_waitingNetwork) { Log("Game network session connected; construction sync resumed."); _waitingNetwork = false; }
                // Only the host sets the payment session here, once the save id is known; clients
                // get theirs through Restore after a snapshot.
                if (NativeBus.IsHost && BasedSave.SaveIdKnown)
                    Payments.SetSession(BasedSave.SaveId);
                Payments.Tick();
                TickClientSync();
                // A failed ApplyWorld has already recorded a failure, so the frame ends and later
                // frames stop at the Failure check.
                if (_worldDirty && !ApplyWorld()) return;
                if (Failure.Length > 0) return;
                var load = LoadManager.Instance;
                if (load == null || !load.IsGameLoaded) return;
                if (_loadedAt < 0) _loadedAt = Time.unscaledTime;
                // Vendor binding and PlanCopies run at most once per second, not every frame.
                if (Time.unscaledTime >= _nextBind)
                {
                    _nextBind = Time.unscaledTime + 1f;
                    foreach (var site in Sites) BindVendor(site);
                    // PlanCopies receives seconds elapsed since the loaded game was first seen.
                    try { PlanCopies.Tick(Time.unscaledTime - _loadedAt); }
                    catch (Exception e) { Contain("plan copies at Ray", e); }
                }
                foreach (var site in Sites) TickCrew(site);
                TickHold();
                TickJournal();
            }
            catch (Exception e) { Contain("runtime update", e); }
        }

        /// <summary>
        /// Host only, while a hold is set, at most once per second: it re-checks the first
        /// constructing site and clears the hold if none is constructing. Example: the last
        /// blocking crate is moved away, BlockingItems returns an empty array, BlockerNames yields
        /// "", and SetHeld clears and broadcasts.
        /// </summary>
        private static void TickHold()
        {
            if (!NativeBus.IsHost || HeldBy.Length == 0 || Time.unscaledTime < _nextHoldCheck) return;
            _nextHoldCheck = Time.unscaledTime + HoldCheckInterval;
            var site = Sites.FirstOrDefault(s =>
                Engine.GetUpgrade(s.Base.Id, s.UpgradeId).Stage == UpgradeStage.Constructing);
            SetHeld(site == null ? "" : BlockerNames(BlockingItems(site)));
        }

        private static void TickFolder()
        {
            try { ProjectFolder.Tick(); }
            catch (Exception e) { Contain("project folder", e); }
        }

        private static void TickJournal()
        {
            // Clients run the journal only after their first host snapshot, so it never shows the
            // engine's unsynced default state.
            if (!NativeBus.IsHost && !_snapshotReceived) return;
            try { ConstructionJournal.Tick(Sites); }
            catch (Exception e) { Contain("construction quest", e); }
        }

        private static void TickClientSync()
        {
            // Client side of the handshake: request a snapshot every RequestInterval seconds until
            // one arrives, then acknowledge once the world states it implies are applied.
            if (NativeBus.IsHost) return;
            if (!_snapshotReceived && Time.unscaledTime >= _nextRequest)
            {
                _nextRequest = Time.unscaledTime + RequestInterval;
                NativeBus.SendToHost(Wire + Newtonsoft.Json.JsonConvert.SerializeObject(new StatePacket { Kind = "request" }));
            }
            if (!_snapshotReceived || !WorldApplied()) return;
            // One acknowledgement per save and revision; for example save "s" at revision 7 gives
            // "s:7", sent once until a new snapshot clears _lastAck or the revision changes.
            string ackKey = BasedSave.SaveId + ":" + Engine.Revision;
            if (_lastAck == ackKey) return;
            NativeBus.SendToHost(Wire + Newtonsoft.Json.JsonConvert.SerializeObject(
                new StatePacket { Kind = "ack", SaveId = BasedSave.SaveId, Revision = Engine.Revision }));
            _lastAck = ackKey;
        }

        private static void TickCrew(SiteDefinition site)
        {
            if (site.Crew == null) return;
            try
            {
                // The crew is told the upgrade stage and current phase every frame before its own
                // tick.
                var upgrade = Engine.GetUpgrade(site.Base.Id, site.UpgradeId);
                site.Crew.Update(upgrade.Stage, Engine.CurrentPhase(upgrade.BaseId, upgrade.UpgradeId));
                site.Crew.Tick();
            }
            catch (Exception e) { Contain("crew of " + site.Base.Id, e); }
        }

        private static void TickPlan()
        {
            try
            {
                // A dialogue choice only records the request; the plan opens once that vendor's
                // dialogue is in progress, and is dropped with a warning after PlanRequestTimeout
                // seconds (3) if it never starts.
                if (_planRequest != null)
                {
                    if (VendorTalking(_planRequest))
                    { var opened = _planRequest; _planRequest = null; BuildPlan.Open(opened, false); }
                    else if (Time.unscaledTime > _planRequestedAt + PlanRequestTimeout)
                    { Warn("Construction plan not opened: the conversation with " + _planRequest.VendorNpcId + " ended first."); _planRequest = null; }
                }
                // A plan opened from dialogue closes as soon as that conversation ends; a
                // standalone plan is left open.
                if (BuildPlan.Site != null && !BuildPlan.Standalone && !VendorTalking(BuildPlan.Site))
                    BuildPlan.Close("the conversation ended");
                BuildPlan.Tick();
            }
            catch (Exception e) { Contain("construction plan", e); BuildPlan.Close("of an error"); }
        }

        /// <summary>
        /// False when the site's vendor has not been bound yet.
        /// </summary>
        private static bool VendorTalking(SiteDefinition site)
            => Vendors.TryGetValue(site, out var v) && v.Npc.Dialogue.IsDialogueInProgress;

        private static void BindVendor(SiteDefinition site)
        {
            // Already bound: only the choice's enabled state and text are refreshed, once per
            // second.
            if (Vendors.TryGetValue(site, out var bound)) { RefreshChoice(site, bound); return; }
            var vendor = AddVendorChoice(site, UiText.T(site.VendorLine), () => RequestPlan(site));
            // Null means the NPC is not present yet; the next bind retries.
            if (vendor == null) return;
            RefreshChoice(site, vendor);
            Log(site.VendorNpcId + "'s dialogue extended with the construction plan.");
        }
        private static void TickMissingMods()
        {
            try
            {
                // Runs at most once per second and only once the game is loaded; _loadedAt starts
                // the 30-second grace period for warnings.
                if ((LoadManager.Instance?.IsGameLoaded) != true || Time.unscaledTime < _nextBind) return;
                if (_loadedAt < 0) _loadedAt = Time.unscaledTime;
                _nextBind = Time.unscaledTime + 1f;
                foreach (var (npcId, containerId, lineKey) in NoticeVendors)
                {
                    // An NPC is bound once per session; failed binds retry every second, and after
                    // VendorWarnAfter seconds the warning is logged once per NPC.
                    if (NoticeBound.Contains(npcId)) continue;
                    if (!MissingModsNotice.Bind(npcId, containerId, UiText.T(lineKey), MissingMods.Line,
                        line => Log("The player asked for the expansion: " + line)))
                    {
                        if (Time.unscaledTime - _loadedAt > VendorWarnAfter && NoticeMissing.Add(npcId))
                            Warn(npcId + " is missing from this save; nobody names the missing mods.");
                        continue;
                    }
                    NoticeBound.Add(npcId);
                    Log(npcId + "'s dialogue names the missing mods.");
                }
            }
            catch (Exception e) { Contain("missing mods notice", e); }
        }

        /// <summary>
        /// References kept per bound vendor: the NPC for dialogue state, the added choice for
        /// refreshing, and the handler for matching in HoldsConversation.
        /// </summary>
        private sealed class Vendor
        {
            public NPC Npc;
            public DialogueController.DialogueChoice Choice;
            public DialogueHandler Handler;
        }

        private static Vendor AddVendorChoice(SiteDefinition site, string line, Action chosen)
        {
            var npc = NPC.Get(site.VendorNpcId);
            // A missing NPC is silent for the first 30 seconds after load, then warned once per
            // site; null makes the caller retry.
            if (npc == null)
            {
                if (Time.unscaledTime - _loadedAt > VendorWarnAfter && MissingVendors.Add(site))
                    Warn(site.VendorNpcId + " is missing from this save; the plan for " + site.Base.Id + " stays unavailable.");
                return null;
            }
            var controller = npc.gameObject.GetComponentInChildren<DialogueController>(true);
            var handler = npc.gameObject.GetComponentInChildren<DialogueHandler>(true);
            if (controller == null || handler == null)
                throw new InvalidOperationException(site.VendorNpcId + " has no dialogue controller or handler.");

            // S1API registers a container with a single ENTRY node holding the line; the handler's
            // containers are then searched by name for it, the last match winning.
            npc.Dialogue.BuildAndRegisterContainer(site.VendorContainerId, b =>
                b.AddNode("ENTRY", line, null));
            Conversation conversation = null;
            for (int i = 0; i < handler.dialogueContainers.Count; i++)
                if (handler.dialogueContainers[i].name == site.VendorContainerId)
                    conversation = handler.dialogueContainers[i];
            if (conversation == null)
                throw new InvalidOperationException("S1API did not register the conversation " + site.VendorContainerId + ".");

            // The same priority, 55, is set on the choice and passed to AddDialogueChoice.
            var choice = new DialogueController.DialogueChoice
            {
                Conversation = conversation,
                Priority = 55,
                onChoosen = new UnityEngine.Events.UnityEvent()
            };
            // Choosing the line calls the given action, which for vendors is RequestPlan.
            choice.onChoosen.AddListener((UnityEngine.Events.UnityAction)chosen);
            controller.AddDialogueChoice(choice, 55);
            var vendor = new Vendor { Npc = npc, Choice = choice, Handler = handler };
            // Stored only after every step succeeded, so any failure leaves the site unbound and
            // retried.
            Vendors[site] = vendor; return vendor;
        }
        private static void RefreshChoice(SiteDefinition site, Vendor vendor)
        {
            var stage = Engine.GetUpgrade(site.Base.Id, site.UpgradeId).Stage;
            // The choice is offered only while the player owns the site's property and the upgrade
            // is not complete; its text switches to the progress line while constructing.
            vendor.Choice.Enabled = Owns(site) && stage != UpgradeStage.Complete;
            vendor.Choice.ChoiceText = UiText.T(stage == UpgradeStage.Constructing ? site.ProgressChoice : site.RequestChoice);
        }
        internal static bool HoldsConversation(DialogueHandler handler)
        {
            // A standalone plan counts only a pending dialogue request; otherwise the open plan's
            // site is used, falling back to the pending request.
            var site = BuildPlan.Standalone ? _planRequest : (BuildPlan.Site ?? _planRequest);
            return site != null && Vendors.TryGetValue(site, out var vendor)
                                && vendor.Handler.Pointer == handler.Pointer;
        }
        /// <summary>
        /// Opening the plan talks to the vendor first; the plan itself
        /// only opens once that conversation has started.
        /// </summary>
        private static void RequestPlan(SiteDefinition site)
        { _planRequest = site; _planRequestedAt = Time.unscaledTime; }
        internal static bool Owns(SiteDefinition site)
        {
            // Ownership is read fresh on every call; a site is owned when any owned property's
            // code equals its PropertyId.
            var properties = PropertyManager.GetOwnedProperties();
            return properties.Any(p => p.PropertyCode == site.Base.PropertyId);
        }
        internal static SiteDefinition FindSite(string key)
        {
            // Lookup order: blank gives the first site, then Base.Id or PropertyId ignoring case,
            // then a numeric index. Example: with one site, "0" returns it while "1" throws with
            // the list "0=id (property)".
            if (string.IsNullOrWhiteSpace(key)) return Sites[0];
            var site = Sites.FirstOrDefault(s => string.Equals(s.Base.Id, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.Base.PropertyId, key, StringComparison.OrdinalIgnoreCase));
            if (site != null) return site;
            if (int.TryParse(key, out var idx) && idx >= 0 && idx < Sites.Count) return Sites[idx];
            throw new ArgumentException("Unknown site '" + key + "'. Known: "
                + string.Join(", ", Sites.Select((s, i) => i + "=" + s.Base.Id + " (" + s.Base.PropertyId + ")")) + ".");
        }
        /// <summary>
        /// Returns null to allow the purchase or a refusal text; items on keep-clear zones block
        /// only the construction order of the site's main upgrade.
        /// </summary>
        private static string ValidatePurchase(PurchaseCommand command)
        {
            var site = Sites.FirstOrDefault(s => s.Base.Id == command.BaseId);
            // An unknown base yields the fixed code "unknown-base", not translated text.
            if (site == null) return "unknown-base";
            if (!Owns(site)) return UiText.T(site.BuyFirst);
            if (command.Kind != PurchaseKind.Construction || command.UpgradeId != site.UpgradeId) return null;
            var blocking = BlockingItems(site);
            return blocking.Length == 0 ? null : BlockedText(blocking);
        }
        internal static string ActiveUpgradeId(SiteDefinition site)
            => site.ActiveUpgradeId(id => Engine.GetUpgrade(site.Base.Id, id).Stage);
        /// <summary>
        /// An empty string means the request went to Payments; any other text is the reason shown
        /// to the player. Checks run in order: failure, ownership, client sync, blockers.
        /// </summary>
        internal static string Purchase(SiteDefinition site, string upgradeId, PurchaseKind kind)
        {
            if (Failure.Length > 0) return UiText.T("Construction paused because the expansion could not be applied.");
            if (!Owns(site)) return UiText.T(site.BuyFirst);
            if (!NativeBus.IsHost && !_snapshotReceived) return UiText.T("Waiting for the host's construction plan.");
            if (kind == PurchaseKind.Construction && upgradeId == site.UpgradeId)
            {
                // Blockers are outlined here as well as listed, so the player can see which items
                // to move.
                var blocking = OutlineBlocking(site);
                if (blocking.Length > 0)
                {
                    Log("Construction order refused, on the marked walls: " + BlockerNames(blocking) + ".");
                    return BlockedText(blocking);
                }
            }
            try
            {
                Payments.Request(kind, site.Base.Id, upgradeId);
                Log("Purchase requested: " + kind + " of " + site.Base.Id + "/" + upgradeId + ".");
                return "";
            }
            catch (InvalidOperationException e) { Warn("Purchase refused: " + e.Message); return e.Message; }
        }
        private static string BlockedText(BuildableItem[] items)
            => UiText.T("Move {0} off the red walls.", BlockerNames(items));

        /// <summary>
        /// Names are deduplicated, so two items both named "Chair" appear once as "Chair".
        /// </summary>
        private static string BlockerNames(BuildableItem[] items)
            => string.Join(", ", items.Select(i => i.GetManagementName()).Distinct());

        /// <summary>
        /// Anything still standing on the site's keep-clear wall
        /// footprints.
        /// </summary>
        internal static BuildableItem[] BlockingItems(SiteDefinition site)
        {
            // Keyed by native pointer, so an item hit through several colliders or zones is listed
            // once.
            var found = new Dictionary<IntPtr, BuildableItem>();
            foreach (var zone in site.KeepClear)
            {
                // A Bounds' extents are half sizes, which is what OverlapBox expects; zones are
                // axis-aligned.
                var hits = Physics.OverlapBox(zone.center, zone.extents, Quaternion.identity);
                for (int i = 0; i < hits.Length; i++)
                {
                    var item = hits[i].GetComponentInParent<BuildableItem>();
                    // Items already being destroyed are skipped, so they never hold construction.
                    if (item != null && !item.IsDestroyed) found[item.Pointer] = item;
                }
            }
            return found.Values.ToArray();
        }
        internal static BuildableItem[] OutlineBlocking(SiteDefinition site)
        {
            // Earlier outlines are cleared first, so only current blockers stay yellow.
            ClearOutlines();
            var items = BlockingItems(site);
            foreach (var item in items) { item.ShowOutline(Color.yellow); Outlined.Add(item); }
            return items;
        }
        internal static void ClearOutlines()
        {
            foreach (var item in Outlined)
                if (item != null && !item.IsDestroyed) item.HideOutline();
            Outlined.Clear();
        }
        internal static void PlanOpened(SiteDefinition site)
        {
            var stage = Engine.GetUpgrade(site.Base.Id, site.UpgradeId).Stage;
            // Outlines are shown only while a payment is awaited, when moving items can still
            // unblock the order.
            bool outlines = stage == UpgradeStage.AwaitingDeposit || stage == UpgradeStage.AwaitingFinalPayment;
            if (outlines)
                OutlineBlocking(site);
            // If the host holds construction but nothing blocks any more, the hold clears at once
            // instead of waiting for TickHold.
            if (NativeBus.IsHost && HeldBy.Length > 0 && outlines && Outlined.Count == 0) SetHeld("");
        }
        private static void SetHeld(string item)
        {
            // Unchanged text does nothing, so repeated checks do not rebroadcast snapshots.
            if (HeldBy == item) return;
            HeldBy = item;
            Log(item.Length > 0 ? "Construction hold names: " + item + "." : "Construction hold cleared.");
            // Clients learn HeldBy only from snapshots, so each change is broadcast; this has no
            // effect on a client.
            BroadcastSnapshot();
        }
        internal static void EndPlan()
        {
            // Site and mode are read before Close, and the vendor's conversation is ended only for
            // a plan opened from dialogue.
            var site = BuildPlan.Site;
            bool talking = !BuildPlan.Standalone;
            BuildPlan.Close("the player closed it");
            if (talking && site != null && Vendors.TryGetValue(site, out var vendor))
                vendor.Npc.Dialogue.End();
        }

        internal static void Restore(BasedState state)
        {
            if (MissingMods.Any)
            {
                // With mods missing, a save whose construction has begun sets Failure instead of
                // loading, because the world could not match it.
                if (state.Upgrades.Any(u => u.Stage is UpgradeStage.Constructing or UpgradeStage.AwaitingFinalPayment))
                {
                    Fail("loading Based save", new InvalidOperationException(
                        "Construction has started and required mods are missing. " + MissingMods.Line));
                    return;
                }
                Log("Saved Based state has no construction; it stays as it is until the required mods are back.");
                return;
            }
            // The engine state is replaced, the payment session bound to the current save, and the
            // world forced to reapply; a failed apply has already recorded the failure.
            Engine.RestoreState(state);
            Payments.SetSession(BasedSave.SaveId);
            _worldDirty = true;
            if (!ApplyWorld()) return;
            Log(WorldApplied() ? "Saved Based state and world restored before property objects." : "Saved Based state restored; world placement is pending.");
        }
        private static void SleepEnded(int skippedMinutes)
        {
            // Sleep ends locally everywhere; only the host advances construction.
            if (!NativeBus.IsHost) { Log("Sleep ended; the host advances construction."); return; }
            if (!_main) { Log("Sleep ended outside the main scene; construction unchanged."); return; }
            if (Failure.Length > 0) { Warn("Sleep ended; construction unchanged because of an earlier failure: " + Failure); return; }
            // The game's sleep count, stored as a float, becomes the cycle number; any error here
            // records a failure.
            try { AdvanceCycle((long)NetworkSingleton<VariableDatabase>.Instance.GetValue<float>("Sleep_Count")); }
            catch (Exception e) { Fail("sleep transition", e); }
        }

        private static void AdvanceCycle(long cycle)
        {
            // If any constructing site has an item on a keep-clear zone, the hold is set and no
            // site advances this cycle.
            foreach (var site in Sites.Where(s =>
                Engine.GetUpgrade(s.Base.Id, s.UpgradeId).Stage == UpgradeStage.Constructing))
            {
                var blocking = BlockingItems(site);
                if (blocking.Length > 0)
                {
                    var names = BlockerNames(blocking);
                    Warn("Construction of " + site.Base.Id + " held in sleep cycle " + cycle + ": " + names + " stands on a marked wall.");
                    SetHeld(names);
                    return;
                }
            }
            SetHeld("");
            // Exported first so a failed world apply can roll the engine back to its state before
            // this sleep.
            var before = Engine.ExportState();
            var result = Engine.AdvanceSleep(cycle);
            // A refusal from the engine is only logged; nothing is saved or broadcast.
            if (!result.Applied)
            {
                Log("Sleep skipped: " + result.Reason);
                return;
            }
            _worldDirty = true;
            // On rollback Failure is already set by ApplyWorld, so later frames stop syncing.
            if (!ApplyWorld()) { Engine.RestoreState(before); return; }
            Changed();
            Log("Construction sleep cycle " + cycle + " applied; revision " + Engine.Revision + ".");
        }

        internal static void Changed()
        {
            // Only a successful world apply leads to capturing the save and broadcasting the new
            // state.
            _worldDirty = true;
            if (!ApplyWorld()) return;
            BasedSave.Capture(Engine.ExportState());
            BroadcastSnapshot();
        }

        private static void BroadcastSnapshot()
        {
            if (!NativeBus.IsHost) return;
            // Only peers that already received a snapshot get one; disconnected peers are dropped.
            // Keys are copied first because the loop removes entries.
            foreach (var peer in PeerSnapshots.Keys.ToArray())
            {
                try
                {
                    if (!InstanceFinder.ServerManager.Clients.ContainsKey(peer)) { PeerSnapshots.Remove(peer); continue; }
                    SendSnapshot(peer);
                }
                catch (Exception e) { Warn("Snapshot for peer " + peer + " failed: " + e.Message); }
            }
        }

        private static Dictionary<string, string> DesiredWorld()
        {
            // Maps MapExpansions target ids to the state id each should show; an empty value
            // resets a target.
            var desired = new Dictionary<string, string>(StringComparer.Ordinal);
            var claimed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var definition in Engine.Definitions)
                foreach (var upgrade in definition.Upgrades)
                    foreach (var effect in upgrade.Effects.Where(e => e.Kind == "world-state"))
                    {
                        var state = Engine.GetUpgrade(definition.Id, upgrade.Id);
                        string phaseId = Engine.CurrentPhase(definition.Id, upgrade.Id);
                        // Complete shows the effect's final state, Constructing the current
                        // phase's WorldStateId or "", any other stage "".
                        string value = state.Stage switch
                        {
                            UpgradeStage.Complete => effect.StateId,
                            UpgradeStage.Constructing => upgrade.Phases.FirstOrDefault(p => p.Id == phaseId)?.WorldStateId ?? "",
                            _ => ""
                        };
                        // The first claim wins; an inactive upgrade resets the
                        // shared state without touching states another site holds.
                        if (claimed.Contains(effect.TargetId)) continue;
                        // The first constructing upgrade with a non-empty value claims the target;
                        // later upgrades skip it. A non-empty value overwrites, an empty one only
                        // fills a missing entry. Example: upgrade A complete sets T to "done",
                        // then inactive B gives "" and T stays "done".
                        if (state.Stage == UpgradeStage.Constructing && value.Length > 0)
                            claimed.Add(effect.TargetId);
                        if (value.Length > 0 || !desired.ContainsKey(effect.TargetId))
                            desired[effect.TargetId] = value;
                    }
            return desired;
        }

        private static bool ApplyWorld()
        {
            var changed = new List<string>();
            string error = null;
            foreach (var desired in DesiredWorld())
            {
                // The first refused target records a failure and stops, leaving _worldDirty set
                // and later targets unapplied.
                if (!MapExpansions.MapExpansionsApi.TrySetWorldState(desired.Key, desired.Value, ref error))
                { Fail("applying world state " + desired.Key + "/" + desired.Value, new InvalidOperationException(error)); return false; }
                changed.Add(desired.Key + "/" + desired.Value);
            }
            try
            {
                // Staff room limits follow each site's stage and are applied after the world
                // states.
                foreach (var site in Sites)
                    StaffRoom.Apply(site, Engine.GetUpgrade(site.Base.Id, site.UpgradeId).Stage);
            }
            catch (Exception e) { Fail("raising the employee limit", e); return false; }
            _worldDirty = false;
            var summary = string.Join(",", changed);
            // Logged only when the set of requested states differs from the last one logged.
            if (_lastWorld != summary) { _lastWorld = summary; Log("World states requested: " + summary); }
            return true;
        }

        internal sealed class StatePacket
        {
            /// <summary>
            /// Kind is "request", "ack" or "snapshot"; string defaults keep missing JSON fields
            /// empty rather than null.
            /// </summary>
            public string Kind { get; set; } = "";
            public string SaveId { get; set; } = "";
            public long Revision { get; set; }
            public BasedState State { get; set; }
            public string HeldBy { get; set; } = "";
        }

        private sealed class HostAuthority : IAuthority
        {
            /// <summary>
            /// Engine mutations are allowed only while this instance is the FishNet server.
            /// </summary>
            public bool CanMutate => InstanceFinder.IsServer;
        }

        /// <summary>
        /// The snapshot carries the save id, engine revision, exported state and the current hold
        /// text.
        /// </summary>
        private static string Snapshot() => Wire + Newtonsoft.Json.JsonConvert.SerializeObject(new StatePacket
        {
            Kind = "snapshot", SaveId = BasedSave.SaveId, Revision = Engine.Revision, State = Engine.ExportSnapshot(),
            HeldBy = HeldBy
        });

        private static bool WorldApplied()
            => DesiredWorld().Keys.All(MapExpansions.MapExpansionsApi.IsWorldStateApplied);

        private static void SendSnapshot(int peer)
        {
            // MapExpansions must accept the acknowledgement requirement for this revision before
            // anything is recorded or sent; otherwise this throws.
            if (!MapExpansions.MapExpansionsApi.RequirePeerWorldStateAck(peer, Engine.Revision))
                throw new InvalidOperationException("Could not guard world-state replication for peer " + peer);
            // This "saveId:revision" entry is what ReceiveHost later expects back from the peer.
            PeerSnapshots[peer] = BasedSave.SaveId + ":" + Engine.Revision;
            NativeBus.SendToPeer(peer, Snapshot());
        }

        private static void ReceiveHost(int peer, string payload)
        {
            if (!payload.StartsWith(Wire, StringComparison.Ordinal)) return;
            try
            {
                var packet = Newtonsoft.Json.JsonConvert.DeserializeObject<StatePacket>(payload.Substring(Wire.Length))
                    ?? throw new InvalidOperationException("Empty state packet.");
                // A request is answered with a fresh snapshot for that peer.
                if (packet.Kind == "request") SendSnapshot(peer);
                else if (packet.Kind == "ack")
                {
                    // Example: snapshots "s:7" then "s:8" were sent; a late ack for revision 7
                    // arrives while the engine is at 8, so it is ignored.
                    if (packet.SaveId == BasedSave.SaveId && packet.Revision < Engine.Revision)
                    {
                        // Duplicate or reordered client packet: ignore this old
                        // acknowledgement, but keep the newer replication baseline.
                        Log("Older snapshot acknowledgement ignored: revision " + packet.Revision + " after " + Engine.Revision + ", peer " + peer + ".");
                        return;
                    }
                    string expected = packet.SaveId + ":" + packet.Revision;
                    // Any other ack must exactly match the last snapshot sent to that peer, and
                    // MapExpansions must confirm it.
                    if (!PeerSnapshots.TryGetValue(peer, out var sent) || sent != expected)
                        throw new InvalidOperationException("Snapshot acknowledgement does not match peer/session/revision.");
                    if (!MapExpansions.MapExpansionsApi.ConfirmPeerWorldStateAck(peer, packet.Revision))
                        throw new InvalidOperationException("MapExpansions rejected snapshot acknowledgement.");
                }
            }
            catch (Exception e) { Warn("Rejected snapshot message from peer " + peer + ": " + e); }
        }

        private static void ReceiveClient(string payload)
        {
            if (NativeBus.IsHost || !payload.StartsWith(Wire, StringComparison.Ordinal)) return;
            try
            {
                var packet = Newtonsoft.Json.JsonConvert.DeserializeObject<StatePacket>(payload.Substring(Wire.Length))
                    ?? throw new InvalidOperationException("Empty state packet.");
                // Only complete snapshots with state and a save id are accepted; anything else is
                // a failure on the client.
                if (packet.Kind != "snapshot" || packet.State == null || string.IsNullOrEmpty(packet.SaveId))
                    throw new InvalidOperationException("Invalid host snapshot.");
                // A snapshot with the same revision is still accepted; the check only starts after
                // the first snapshot.
                if (_snapshotReceived && packet.State.Revision < Engine.Revision)
                {
                    // A resent or stale snapshot must not undo the newer
                    // authority state.
                    Log("Older host snapshot ignored: revision " + packet.State.Revision + " after " + Engine.Revision + ".");
                    return;
                }
                // The client takes the host's save id before restoring, so Restore binds payments
                // to that session.
                BasedSave.AdoptSession(packet.SaveId);
                Restore(packet.State);
                HeldBy = packet.HeldBy;
                _snapshotReceived = true;
                // Cleared so TickClientSync acknowledges this snapshot even if its revision equals
                // one acknowledged before.
                _lastAck = "";
            }
            catch (Exception e) { Fail("host snapshot", e); }
        }

        internal static void WarnSaveBlocked()
        {
            // The log line is written on every blocked save; the notification shows once until the
            // next return to the menu.
            Warn("Save blocked because the expansion is incomplete: " + Failure);
            if (_saveWarningShown) return;
            _saveWarningShown = true;
            try
            {
                var notifications = NotificationsManager.Instance;
                if (notifications != null)
                    notifications.SendNotification("Based", UiText.T("Saving is off: the expansion could not be applied."), null, 8f, false);
                else Warn("No notification shown: the notification manager is not ready.");
            }
            catch (Exception e) { Warn("Save warning could not be shown: " + e.Message); }
        }

        internal static void Log(string message) => Instance.LoggerInstance.Msg("[Based] " + message);
        internal static void Warn(string message) => Instance.LoggerInstance.Warning("[Based] " + message);
        /// <summary>
        /// Contained errors do not touch Failure; each operation and message pair is logged once.
        /// </summary>
        private static void Contain(string operation, Exception error)
        {
            if (ContainedErrors.Add(operation + ":" + error.Message))
                MelonLogger.Error("[Based] " + operation + " failed; saving stays on: " + error);
        }
        internal static void Fail(string operation, Exception error)
        {
            string message = operation + ": " + error.Message;
            // The same message logs only once; a new failure replaces the previous text.
            if (Failure != message) MelonLogger.Error("[Based] " + message + "\n" + error);
            Failure = message;
        }
    }
}
