/*
 * Runs construction upgrades for owned properties as a MelonLoader mod. At start it either stays
 * off, because required mods are missing, and only shows a dialogue notice, or it builds an
 * UpgradeEngine and hooks up payments, the network bus, MapExpansions and the sleep events. Each
 * frame in the main scene it ticks the plan UI, syncs state between host and clients, pushes
 * desired world states to MapExpansions, binds vendor dialogue choices and updates crews and site
 * effects. The host advances construction when sleep ends, holds it while items stand on marked
 * walls, applies rain delays and broadcasts snapshots. Clients request a snapshot, restore it and
 * acknowledge once the world matches. The shared Failure string stops sync, purchases and sleep
 * progress, while Contain only logs a recurring error once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Based.Content;
using Based.Core;
using Based.Persistence;
using Based.Runtime;
using Based.UI;
using Il2CppFishNet;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using MelonLoader;
using MapExpansions;
using Newtonsoft.Json;
using S1API.Entities;
using S1API.Entities.Dialogue;
using S1API.GameTime;
using S1API.Property;
using UnityEngine;

namespace Based
{
    public sealed partial class Mod : MelonMod
    {
        /// <summary>
        /// Binds a site to the NPC that offers its plan. Choice stays null for menu vendors
        /// registered through RegisterMenuVendor. Handler is kept so its native pointer can be
        /// compared in HoldsConversation.
        /// </summary>
        private sealed class Vendor
        {
            public NPC Npc;
            public DialogueController.DialogueChoice Choice;
            public DialogueHandler Handler;
        }

        /// <summary>NPCs that name the missing mods in their dialogue.</summary>
        private static readonly (string NpcId, string ContainerId, string Line)[] NoticeVendors =
        {
            ("ming", "based_ming_plan", "I want to expand the room."),
        };

        /// <summary>
        /// Handed to UpgradeEngine, so engine state may only be changed where InstanceFinder
        /// reports a server.
        /// </summary>
        private sealed class HostAuthority : IAuthority
        {
            public bool CanMutate => InstanceFinder.IsServer;
        }

        /// <summary>
        /// JSON body that follows the Wire prefix. A "request" carries only Kind. "progress" and
        /// "ack" add SaveId and Revision. A "snapshot" also carries State and HeldBy.
        /// </summary>
        internal sealed class StatePacket
        {
            public long Revision { get; set; }
            public BasedState State { get; set; }
            public string Kind { get; set; } = "";
            public string SaveId { get; set; } = "";
            public string HeldBy { get; set; } = "";
        }

        /// <summary>
        /// Marks payloads that belong to this mod. ReceiveHost and ReceiveClient drop messages
        /// without it and strip it before deserializing.
        /// </summary>
        private const string Wire = "BASED-STATE1:";
        /// <summary>
        /// Seconds of unscaled time after _loadedAt before a missing vendor or notice NPC is
        /// reported.
        /// </summary>
        private const float VendorWarnAfter = 30f;
        /// <summary>
        /// Seconds between a client's snapshot requests while none has arrived.
        /// </summary>
        private const float RequestInterval = 5f;
        /// <summary>
        /// Seconds between a client's progress reports while the world is not yet applied.
        /// </summary>
        private const float ProgressInterval = 2f;
        /// <summary>
        /// Seconds a plan request waits for the vendor conversation to be seen in progress.
        /// </summary>
        private const float PlanRequestTimeout = 3f;
        /// <summary>
        /// Seconds between the host's rechecks of an active construction hold.
        /// </summary>
        private const float HoldCheckInterval = 1f;
        /// <summary>
        /// Seconds the loading screen must stay closed before the paused notice is shown.
        /// </summary>
        private const float PausedNoticeDelay = 5f;

        internal static Mod Instance { get; private set; }
        internal static UpgradeEngine Engine { get; private set; }
        /// <summary>
        /// Empty while healthy. Fail writes an operation and message here. A non-empty value stops
        /// sync, purchases and sleep progress until the menu scene clears it.
        /// </summary>
        internal static string Failure { get; private set; } = "";

        private static IReadOnlyList<SiteDefinition> _sites;

        /// <summary>
        /// Site to bound vendor. An entry makes BindVendor only refresh the choice instead of
        /// adding a second one. Cleared on return to the menu.
        /// </summary>
        private static readonly Dictionary<SiteDefinition, Vendor> Vendors = new Dictionary<SiteDefinition, Vendor>();
        /// <summary>
        /// Sites already warned about a missing vendor NPC, so each warning appears once per
        /// session.
        /// </summary>
        private static readonly HashSet<SiteDefinition> MissingVendors = new HashSet<SiteDefinition>();
        /// <summary>
        /// Peer id to the "saveId:revision" last sent to that peer. It validates progress and ack
        /// packets and picks which peers BroadcastSnapshot updates.
        /// </summary>
        private static readonly Dictionary<int, string> PeerSnapshots = new Dictionary<int, string>();
        /// <summary>
        /// Site whose plan waits to open until its vendor conversation is seen. Null when nothing
        /// is pending.
        /// </summary>
        private static SiteDefinition _planRequest;
        private static float _planRequestedAt;
        /// <summary>
        /// Time the game was first seen loaded in this session, or -1 before that.
        /// </summary>
        private static float _loadedAt = -1f;
        /// <summary>
        /// Next time vendor binding, or the missing-mods notice work, runs. Zeroed on Main load so
        /// it runs on the first loaded frame.
        /// </summary>
        private static float _nextBind;
        private static float _nextRequest;
        private static float _nextProgress;
        private static float _nextHoldCheck;
        /// <summary>
        /// True while the Main scene is active. OnUpdate does nothing otherwise.
        /// </summary>
        private static bool _main;
        /// <summary>
        /// True on a client once a host snapshot has been restored. Purchases, the journal and
        /// acknowledgements wait for it.
        /// </summary>
        private static bool _snapshotReceived;
        private static bool _initialized;
        private static bool _waitingNetwork;
        /// <summary>
        /// Set whenever engine state may ask for new world states. Frame calls ApplyWorld while it
        /// stays true.
        /// </summary>
        private static bool _worldDirty = true;
        /// <summary>
        /// Keeps the save-blocked notice to one showing per menu cycle.
        /// </summary>
        private static bool _saveWarningShown;
        /// <summary>
        /// Notice title queued by Restore when required mods are missing. Empty means nothing to
        /// show.
        /// </summary>
        private static string _pausedNotice = "";
        /// <summary>
        /// First time the loading screen was seen closed, or -1 while it is open or not yet
        /// checked.
        /// </summary>
        private static float _screenClearAt = -1f;
        /// <summary>
        /// Items given an outline, so ClearOutlines can remove exactly those.
        /// </summary>
        private static readonly List<BuildableItem> Outlined = new List<BuildableItem>();
        /// <summary>
        /// Distinct management names joined with "|" of the items holding construction. Empty means
        /// no hold. Sent to clients inside snapshots.
        /// </summary>
        internal static string HeldBy { get; private set; } = "";
        /// <summary>
        /// Keys "operation:message" already logged by Contain.
        /// </summary>
        private static readonly HashSet<string> ContainedErrors = new HashSet<string>();
        /// <summary>
        /// Notice NPC ids whose dialogue already names the missing mods.
        /// </summary>
        private static readonly HashSet<string> NoticeBound = new HashSet<string>();
        /// <summary>
        /// Notice NPC ids already reported as absent from the save.
        /// </summary>
        private static readonly HashSet<string> NoticeMissing = new HashSet<string>();
        /// <summary>
        /// Last logged list of world-state requests, so the log only changes when the list does.
        /// </summary>
        private static string _lastWorld = "";
        /// <summary>
        /// "saveId:revision" the client last acknowledged. It keeps each revision to one ack.
        /// </summary>
        private static string _lastAck = "";

        /// <summary>
        /// With required mods missing, it logs which NPCs carry the notice and returns without
        /// building the engine. Otherwise it runs the full setup.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Instance = this;
            Text.Register();
            MissingMods.Check();
            if (MissingMods.Any)
            {
                LoggerInstance.Error(
                    "Based stays off: " + MissingMods.Line + " " +
                    string.Join(", ", NoticeVendors.Select(v => v.NpcId).Distinct()) +
                    " names them in the dialogue.");
                // Without S1API not even the notice dialogue can be built, so all of this mod's
                // Harmony patches are removed.
                if (!MissingMods.S1ApiLoaded)
                {
                    HarmonyInstance.UnpatchSelf();
                    LoggerInstance.Msg("Removed Based's patches; the game runs unchanged apart from the notice.");
                }
                return;
            }
            // Only reached when every required mod loaded.
            InitializeWithRequiredMods();
        }

        /// <summary>
        /// NoInlining keeps the references to the required mods' types in this method's own body
        /// instead of the caller's. OnInitializeMelon can then be compiled even when those
        /// assemblies are absent. The other NoInlining helpers below follow the same pattern.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeWithRequiredMods()
        {
            // Validation throws before any engine or hook exists, so a bad definition leaves
            // _initialized false and the mod inert.
            SiteDefinition.ValidateAll(Sites);
            // A menu site whose vendor is anyone but ray_hoffman stops initialization.
            var referenceMenu = Sites.FirstOrDefault(s => s.Menu && s.VendorNpcId != "ray_hoffman");
            if (referenceMenu != null)
            {
                throw new InvalidOperationException(referenceMenu.Base.Id + ": only Ray offers a menu of builds.");
            }
            // Each site contributes its base definition, and mutations are limited to the server
            // by HostAuthority.
            Engine = new UpgradeEngine(Sites.Select(s => s.Base), new HostAuthority());
            foreach (var site in Sites)
            {
                site.RegisterWorld();
            }
            // Payments calls Changed after a purchase changes the engine. ValidatePurchase lets it
            // refuse a command before applying it.
            Payments.Initialize(Engine, Changed);
            Payments.ValidatePurchase = ValidatePurchase;
            NativeBus.HostReceived += ReceiveHost;
            NativeBus.ClientReceived += ReceiveClient;
            Tips.Listen();
            // When MapExpansions asks for a peer's world state, a snapshot is sent to that peer.
            MapExpansionsApi.PeerWorldStateRequested += SendSnapshot;
            // Sleep start lets NightRain observe the night. Sleep end advances construction on the
            // host.
            TimeManager.OnSleepStart += NightRain.SleepStarted;
            TimeManager.OnSleepEnd += SleepEnded;
            foreach (var site in Sites)
            {
                site.Crew?.Initialize(Log, Warn);
            }
            // Set only after every hook is in place. An earlier exception keeps scene and frame
            // handling off.
            _initialized = true;
            LoggerInstance.Msg($"Based initialized; {Sites.Count} site(s) registered with MapExpansions.");
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Items are registered whenever S1API is present, even if other required mods are
            // missing.
            if (sceneName == "Main" && MissingMods.S1ApiLoaded) RegisterItems();
            if (MissingMods.Any)
            {
                MissingModsSceneLoaded(sceneName);
                return;
            }
            if (_initialized) InitializedSceneLoaded(sceneName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitializedSceneLoaded(string sceneName)
        {
            // Leaving to the menu discards all per-save state: the plan UI, content helpers,
            // crews, payments, the bus, the engine and every cache. BasedSave.BeginLoad prepares
            // for the next save's data.
            if (sceneName == "Menu")
            {
                _main = false;
                BuildPlan.Close("the game returned to the menu");
                ConstructionJournal.Reset();
                ProjectFolder.Reset();
                PlanCopies.Reset();
                Tips.Reset();
                Content.StorageUnit.StorageVfx.Reset();
                Content.Bungalow.BungalowVfx.Reset();
                Content.Bungalow.BungalowPlaque.Reset();
                Content.Bungalow.BungalowCake.Reset();
                Content.StorageUnit.StorageLadder.Reset();
                RayMenu.Reset();
                StaffRoom.Reset();
                foreach (var site in Sites)
                {
                    site.Crew?.Cleanup();
                }
                Payments.ResetForMenu();
                NativeBus.Stop();
                Engine.Reset();
                BasedSave.BeginLoad();
                Vendors.Clear();
                MissingVendors.Clear();
                PeerSnapshots.Clear();
                ContainedErrors.Clear();
                Outlined.Clear();
                _planRequest = null;
                // Clears the hold, any failure, the last ack and the last world log in one step.
                HeldBy = Failure = _lastAck = _lastWorld = "";
                _snapshotReceived = _saveWarningShown = false;
                _nextRequest = _nextProgress = 0f;
                // -1 makes the next loaded frame record a fresh load time.
                _loadedAt = -1f;
                _worldDirty = true;
            }
            else if (sceneName == "Main")
            {
                // Entering Main only arms the flags. Binding and syncing start on the next frames.
                _main = true;
                _nextBind = 0f;
                _worldDirty = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterItems()
        {
            try { ProjectFolder.Register(); }
            catch (Exception error) { MelonLogger.Error("[Based] Registering the project folder failed: " + error); }
        }

        /// <summary>
        /// Missing-mods counterpart of the menu and Main handling. It resets the notice state so
        /// the next save binds and warns again.
        /// </summary>
        private static void MissingModsSceneLoaded(string sceneName)
        {
            if (sceneName == "Menu")
            {
                _main = false;
                // BasedSave lives in this mod but still needs S1API, so it only runs when S1API
                // loaded.
                if (MissingMods.S1ApiLoaded) BeginSaveLoad();
                NoticeBound.Clear();
                ContainedErrors.Clear();
                Failure = "";
                _saveWarningShown = false;
                _pausedNotice = "";
                _screenClearAt = -1f;
                _loadedAt = -1f;
            }
            else if (sceneName == "Main")
            {
                _main = true;
                _nextBind = 0f;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void BeginSaveLoad() { BasedSave.BeginLoad(); }

        public override void OnUpdate()
        {
            // With required mods missing, only the notice ticks run, and only in Main.
            if (MissingMods.Any)
            {
                if (_main) TickMissingMods();
                return;
            }
            if (!_initialized || !_main) return;
            Frame();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Frame()
        {
            try
            {
                TickPlan();
                if (Singleton<LoadManager>.Instance?.IsGameLoaded == true) TickFolder();
                if (Failure.Length > 0) return;
                // Start returning false skips the rest of the frame. It is called again next
                // frame.
                if (!NativeBus.Start()) return;
                // The wait and resume messages are each logged once per change through
                // _waitingNetwork.
                if (!NativeBus.IsConnected)
                {
                    if (!_waitingNetwork)
                    {
                        Log("Waiting for the game's network session before syncing construction.");
                        _waitingNetwork = true;
                    }
                    return;
                }
                if (_waitingNetwork)
                {
                    Log("Game network session connected; construction sync resumed.");
                    _waitingNetwork = false;
                }
                // Only the host sets the payment session, and only once the save id is known.
                // Clients get theirs from Restore.
                if (NativeBus.IsHost && BasedSave.SaveIdKnown) Payments.SetSession(BasedSave.SaveId);
                Payments.Tick();
                try { Tips.Tick(); }
                catch (Exception error) { Contain("tips", error); }
                TickClientSync();
                // A failed ApplyWorld sets Failure, which the next check turns into an early
                // return.
                if (_worldDirty) ApplyWorld();
                if (Failure.Length > 0) return;
                var loadManager = Singleton<LoadManager>.Instance;
                if (loadManager == null || !loadManager.IsGameLoaded) return;
                if (_loadedAt < 0f) _loadedAt = Time.unscaledTime;
                // Vendor binding, plan copies and the Ray menu run at most once a second.
                if (Time.unscaledTime >= _nextBind)
                {
                    _nextBind = Time.unscaledTime + 1f;
                    // Menu sites are skipped because their vendors come in through
                    // RegisterMenuVendor.
                    foreach (var site in Sites.Where(s => !s.Menu)) BindVendor(site);
                    // PlanCopies and RayMenu receive the seconds elapsed since the game was first
                    // seen loaded.
                    try { PlanCopies.Tick(Time.unscaledTime - _loadedAt); }
                    catch (Exception error) { Contain("plan copies at Ray", error); }
                    try { RayMenu.Tick(Time.unscaledTime - _loadedAt); }
                    catch (Exception error) { Contain("expansion menu at Ray", error); }
                }
                foreach (var site in Sites) TickCrew(site);
                TickStorageEffects();
                TickHold();
                TickJournal();
                try { Content.Bungalow.BungalowDoors.Tick(); }
                catch (Exception error) { Contain("bungalow doors", error); }
                try { Content.Bungalow.BungalowPlaque.Tick(); }
                catch (Exception error) { Contain("sunroom plaque", error); }
                try { Content.Bungalow.BungalowCake.Tick(); }
                catch (Exception error) { Contain("birthday cake", error); }
            }
            catch (Exception error) { Contain("runtime update", error); }
        }

        /// <summary>
        /// The storage helpers only run when a site with id ray.storageunit exists. Bungalow
        /// effects are reached only after that check, and only for a site with id ray.bungalow.
        /// </summary>
        private static void TickStorageEffects()
        {
            var storage = Sites.FirstOrDefault(s => s.Base.Id == "ray.storageunit");
            if (storage == null) return;
            try { Content.StorageUnit.StorageVfx.Tick(Constructing(storage) != null); }
            catch (Exception error) { Contain("storage site effects", error); }
            try { Content.StorageUnit.StorageLadder.Tick(); }
            catch (Exception error) { Contain("storage ladder", error); }
            var bungalow = Sites.FirstOrDefault(s => s.Base.Id == "ray.bungalow");
            if (bungalow == null) return;
            // The bungalow effect is on only while the ray.bungalow-storey upgrade is under
            // construction.
            try { Content.Bungalow.BungalowVfx.Tick(Constructing(bungalow) == "ray.bungalow-storey"); }
            catch (Exception error) { Contain("bungalow site effects", error); }
        }

        /// <summary>
        /// Host only, only while a hold is active, and once per HoldCheckInterval. It rechecks the
        /// first site under construction and names its current blockers. Empty names, or no site
        /// under construction, clear the hold.
        /// </summary>
        private static void TickHold()
        {
            if (!NativeBus.IsHost || HeldBy.Length == 0 || Time.unscaledTime < _nextHoldCheck) return;
            _nextHoldCheck = Time.unscaledTime + HoldCheckInterval;
            var site = Sites.FirstOrDefault(s => Constructing(s) != null);
            SetHeld(site == null ? "" : BlockerNames(BlockingItems(site, Constructing(site))));
        }

        internal static UpgradeStage StageOf(SiteDefinition site, string upgradeId) =>
            Engine.GetUpgrade(site.Base.Id, upgradeId).Stage;

        /// <summary>
        /// Null when the site has no upgrade under construction. Otherwise the id of the upgrade
        /// being built.
        /// </summary>
        internal static string Constructing(SiteDefinition site) => site.ConstructingId(id => StageOf(site, id));

        /// <summary>
        /// Every (site, upgrade) pair already complete. Distinct keeps a repeated build id to one
        /// pair. AdvanceCycle compares this list before and after a sleep to find new completions.
        /// </summary>
        private static List<(SiteDefinition Site, string UpgradeId)> Finished() =>
            Sites.SelectMany(site => site.BuildIds.Distinct()
                    .Where(id => StageOf(site, id) == UpgradeStage.Complete)
                    .Select(id => (site, id)))
                .ToList();

        private static void TickFolder() { try { ProjectFolder.Tick(); } catch (Exception error) { Contain("project folder", error); } }

        private static void TickJournal()
        {
            // A client has no state to show until the first snapshot arrives.
            if (!NativeBus.IsHost && !_snapshotReceived) return;
            try { ConstructionJournal.Tick(Sites); }
            catch (Exception error) { Contain("construction quest", error); }
        }

        /// <summary>
        /// Client-side state machine. It sends a request every RequestInterval until a snapshot
        /// arrives. After that it reports progress every ProgressInterval until all world states
        /// are applied, then sends one ack per save and revision. For example, at save "s" and
        /// revision 7 it acks "s:7" once. A new snapshot clears _lastAck, so the current revision
        /// is acked again.
        /// </summary>
        private static void TickClientSync()
        {
            if (NativeBus.IsHost) return;
            if (!_snapshotReceived && Time.unscaledTime >= _nextRequest)
            {
                _nextRequest = Time.unscaledTime + RequestInterval;
                NativeBus.SendToHost(Wire + JsonConvert.SerializeObject(new StatePacket { Kind = "request" }));
            }
            if (!_snapshotReceived) return;
            // Until MapExpansions has applied every desired world state, only
            // progress is reported to the host.
            if (!WorldApplied())
            {
                if (Time.unscaledTime < _nextProgress) return;
                _nextProgress = Time.unscaledTime + ProgressInterval;
                NativeBus.SendToHost(Wire + JsonConvert.SerializeObject(new StatePacket
                {
                    Kind = "progress",
                    SaveId = BasedSave.SaveId,
                    Revision = Engine.Revision,
                }));
                return;
            }
            // Keyed by save and revision, so the same revision in another save still gets
            // acknowledged.
            var ack = BasedSave.SaveId + ":" + Engine.Revision;
            if (_lastAck == ack) return;
            NativeBus.SendToHost(Wire + JsonConvert.SerializeObject(new StatePacket
            {
                Kind = "ack",
                SaveId = BasedSave.SaveId,
                Revision = Engine.Revision,
            }));
            _lastAck = ack;
        }

        /// <summary>
        /// The crew follows the upgrade under construction, or the site's own UpgradeId when
        /// nothing is being built. A construction crew is also told whether rain stopped that
        /// upgrade. Stage and current phase then drive its update.
        /// </summary>
        private static void TickCrew(SiteDefinition site)
        {
            if (site.Crew == null) return;
            try
            {
                var activeId = Constructing(site) ?? site.UpgradeId;
                var upgrade = Engine.GetUpgrade(site.Base.Id, activeId);
                if (site.Crew is Content.SiteCrews.ConstructionCrew construction)
                {
                    construction.Follow(activeId);
                    construction.RainedOut(upgrade.WasRainedOut());
                }
                site.Crew.Update(upgrade.Stage, Engine.CurrentPhase(upgrade.BaseId, upgrade.UpgradeId));
                site.Crew.Tick();
            }
            catch (Exception error) { Contain("crew of " + site.Base.Id, error); }
        }

        /// <summary>
        /// A pending request opens the plan once the vendor conversation is seen in progress, or is
        /// dropped after PlanRequestTimeout seconds. A plan opened from a conversation closes as
        /// soon as that conversation ends. Any error closes the plan as well.
        /// </summary>
        private static void TickPlan()
        {
            try
            {
                if (_planRequest != null)
                {
                    if (VendorTalking(_planRequest))
                    {
                        var site = _planRequest;
                        _planRequest = null;
                        // Passing false opens it tied to the conversation, so the check below can
                        // close it again.
                        BuildPlan.Open(site, false);
                    }
                    else if (Time.unscaledTime > _planRequestedAt + PlanRequestTimeout)
                    {
                        Warn("Construction plan not opened: the conversation with " + _planRequest.VendorNpcId + " ended first.");
                        _planRequest = null;
                    }
                }
                if (BuildPlan.Site != null && !BuildPlan.Standalone && !VendorTalking(BuildPlan.Site))
                {
                    BuildPlan.Close("the conversation ended");
                }
                BuildPlan.Tick();
            }
            catch (Exception error)
            {
                Contain("construction plan", error);
                BuildPlan.Close("of an error");
            }
        }

        /// <summary>
        /// False for a site with no bound vendor.
        /// </summary>
        private static bool VendorTalking(SiteDefinition site) =>
            Vendors.TryGetValue(site, out var vendor) && vendor.Npc.Dialogue.IsDialogueInProgress;

        /// <summary>
        /// Menu vendors get no Choice, so RefreshChoice leaves them alone. The first registration
        /// for a site wins.
        /// </summary>
        internal static void RegisterMenuVendor(SiteDefinition site, NPC npc, DialogueHandler handler)
        {
            if (Vendors.ContainsKey(site)) return;
            Vendors[site] = new Vendor { Npc = npc, Handler = handler };
            Log(site.VendorNpcId + "'s menu entry serves the plan of " + site.Base.Id + ".");
        }

        /// <summary>
        /// An existing vendor only has its choice refreshed. A null from AddVendorChoice means the
        /// NPC is not in the world yet, and the next one-second pass tries again.
        /// </summary>
        private static void BindVendor(SiteDefinition site)
        {
            if (Vendors.TryGetValue(site, out var vendor))
            {
                RefreshChoice(site, vendor);
                return;
            }
            var choice = AddVendorChoice(site, Text.T(site.VendorLine), () => RequestPlan(site));
            if (choice == null) return;
            RefreshChoice(site, choice);
            Log(site.VendorNpcId + "'s dialogue extended with the construction plan.");
        }

        /// <summary>
        /// Runs once a second after the game loaded. It tracks when the loading screen closes,
        /// shows the queued paused notice PausedNoticeDelay seconds after that, and binds each
        /// notice NPC's dialogue. An NPC still unbound after VendorWarnAfter seconds is reported
        /// once.
        /// </summary>
        private static void TickMissingMods()
        {
            try
            {
                var manager = Singleton<LoadManager>.Instance;
                if (manager?.IsGameLoaded != true || Time.unscaledTime < _nextBind) return;
                if (_loadedAt < 0f) _loadedAt = Time.unscaledTime;
                _nextBind = Time.unscaledTime + 1f;
                var loadingScreen = Singleton<LoadingScreen>.Instance;
                // An open loading screen resets the clear time, so the delay counts from the last
                // time it closed.
                if (loadingScreen != null && loadingScreen.IsOpen) _screenClearAt = -1f;
                else if (_screenClearAt < 0f) _screenClearAt = Time.unscaledTime;
                if (_pausedNotice.Length > 0 && _screenClearAt >= 0f &&
                    Time.unscaledTime - _screenClearAt >= PausedNoticeDelay) ShowPausedNotice();
                foreach (var item in NoticeVendors)
                {
                    if (NoticeBound.Contains(item.NpcId)) continue;
                    if (MissingModsNotice.Bind(item.NpcId, item.ContainerId, Text.T(item.Line), MissingMods.Line,
                            line => Log("The player asked for the expansion: " + line)))
                    {
                        NoticeBound.Add(item.NpcId);
                        Log(item.NpcId + "'s dialogue names the missing mods.");
                    }
                    else if (Time.unscaledTime - _loadedAt > VendorWarnAfter && NoticeMissing.Add(item.NpcId))
                    {
                        Warn(item.NpcId + " is missing from this save; nobody names the missing mods.");
                    }
                }
            }
            catch (Exception error) { Contain("missing mods notice", error); }
        }

        /// <summary>
        /// When Notices.Send returns false, the notice stays queued and is tried again on the next
        /// tick.
        /// </summary>
        private static void ShowPausedNotice()
        {
            if (!Notices.Send(_pausedNotice, MissingMods.Line, null, 15f, true)) return;
            Log("Construction notice shown: " + _pausedNotice + ": " + MissingMods.Line);
            // The saving-off notice counts as the save warning, so WarnSaveBlocked does not show
            // it again.
            if (_pausedNotice == Text.T("Construction paused, saving is off")) _saveWarningShown = true;
            _pausedNotice = "";
        }

        /// <summary>
        /// Registers a one-node conversation on the NPC through S1API and finds it by name in the
        /// handler's containers, keeping the last match. It then adds a dialogue choice at priority
        /// 55 that calls chosen. Missing components or a missing container throw. Frame's outer
        /// catch contains the exception, and binding is tried again a second later.
        /// </summary>
        private static Vendor AddVendorChoice(SiteDefinition site, string line, Action chosen)
        {
            var npc = NPC.Get(site.VendorNpcId);
            if (npc == null)
            {
                // An absent NPC is reported only after VendorWarnAfter seconds, and once per site.
                if (Time.unscaledTime - _loadedAt > VendorWarnAfter && MissingVendors.Add(site))
                {
                    Warn(site.VendorNpcId + " is missing from this save; the plan for " + site.Base.Id + " stays unavailable.");
                }
                return null;
            }
            var controller = npc.gameObject.GetComponentInChildren<DialogueController>(true);
            var handler = npc.gameObject.GetComponentInChildren<DialogueHandler>(true);
            if (controller == null || handler == null) throw new InvalidOperationException(site.VendorNpcId + " has no dialogue controller or handler.");
            npc.Dialogue.BuildAndRegisterContainer(site.VendorContainerId, b => b.AddNode("ENTRY", line));
            Conversation container = null;
            for (var index = 0; index < handler.dialogueContainers.Count; index++)
            {
                if (handler.dialogueContainers[index].name == site.VendorContainerId)
                    container = handler.dialogueContainers[index];
            }
            if (container == null) throw new InvalidOperationException("S1API did not register the conversation " + site.VendorContainerId + ".");
            // onChoosen is created here so the listener can be attached before the choice is
            // added.
            var choice = new DialogueController.DialogueChoice { Conversation = container, Priority = 55, onChoosen = new UnityEngine.Events.UnityEvent() };
            choice.onChoosen.AddListener(new System.Action(chosen));
            controller.AddDialogueChoice(choice, 55);
            var vendor = new Vendor { Npc = npc, Choice = choice, Handler = handler };
            Vendors[site] = vendor;
            return vendor;
        }

        /// <summary>
        /// The choice is enabled only while the player owns the property and the site's main
        /// upgrade is not complete. It shows the progress text during construction and the request
        /// text otherwise.
        /// </summary>
        private static void RefreshChoice(SiteDefinition site, Vendor vendor)
        {
            if (vendor.Choice == null) return;
            var stage = Engine.GetUpgrade(site.Base.Id, site.UpgradeId).Stage;
            vendor.Choice.Enabled = Owns(site) && stage != UpgradeStage.Complete;
            vendor.Choice.ChoiceText = Text.T(stage == UpgradeStage.Constructing ? site.ProgressChoice : site.RequestChoice);
        }

        /// <summary>
        /// While a plan opened from conversation is showing, its site counts. Otherwise only a
        /// pending request counts. Handlers are matched by native pointer, not by wrapper identity.
        /// </summary>
        internal static bool HoldsConversation(DialogueHandler handler)
        {
            var site = !BuildPlan.Standalone ? BuildPlan.Site ?? _planRequest : _planRequest;
            return site != null && Vendors.TryGetValue(site, out var vendor) && vendor.Handler.Pointer == handler.Pointer;
        }

        /// <summary>
        /// Opening is deferred to TickPlan, which waits until the conversation is seen in progress.
        /// </summary>
        internal static void RequestPlan(SiteDefinition site)
        {
            _planRequest = site;
            _planRequestedAt = Time.unscaledTime;
        }

        internal static bool Owns(SiteDefinition site) =>
            PropertyManager.GetOwnedProperties().Any(p => p.PropertyCode == site.Base.PropertyId);

        /// <summary>
        /// A blank key gives the first site. Otherwise the key is matched against base id or
        /// property id, ignoring case, and then tried as a list index. For example, "1" gives
        /// Sites[1] unless some site has id or property "1". Anything else throws and lists the
        /// known sites.
        /// </summary>
        internal static SiteDefinition FindSite(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return Sites[0];
            var byName = Sites.FirstOrDefault(s =>
                string.Equals(s.Base.Id, key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.Base.PropertyId, key, StringComparison.OrdinalIgnoreCase));
            if (byName != null) return byName;
            if (int.TryParse(key, out var index) && index >= 0 && index < Sites.Count) return Sites[index];
            throw new ArgumentException("Unknown site '" + key + "'. Known: " +
                string.Join(", ", Sites.Select((s, i) => i + "=" + s.Base.Id + " (" + s.Base.PropertyId + ")")) + ".");
        }

        /// <summary>
        /// Null lets the purchase through. Any other value is the refusal reason. Only construction
        /// orders are checked against items on the marked walls.
        /// </summary>
        private static string ValidatePurchase(PurchaseCommand command)
        {
            var site = Sites.FirstOrDefault(s => s.Base.Id == command.BaseId);
            if (site == null) return "unknown-base";
            if (!Owns(site)) return Text.T(site.BuyFirst);
            if (command.Kind != PurchaseKind.Construction) return null;
            var blockers = BlockingItems(site, command.UpgradeId);
            if (blockers.Length == 0) return null;
            return BlockedText(blockers);
        }

        internal static string ActiveUpgradeId(SiteDefinition site) =>
            site.ActiveUpgradeId(id => Engine.GetUpgrade(site.Base.Id, id).Stage);

        /// <summary>
        /// Returns "" when the request was handed to Payments. Otherwise it returns the message to
        /// show. Refusals come in order: failure, ownership, client without a snapshot, blocking
        /// items. Blockers are outlined so the player can see what to move. Only
        /// InvalidOperationException from Payments becomes a message.
        /// </summary>
        internal static string Purchase(SiteDefinition site, string upgradeId, PurchaseKind kind)
        {
            if (Failure.Length > 0) return Text.T("Construction paused because the expansion could not be applied.");
            if (!Owns(site)) return Text.T(site.BuyFirst);
            if (!NativeBus.IsHost && !_snapshotReceived)
                return Text.T("Waiting for the host's construction plan.");
            if (kind == PurchaseKind.Construction)
            {
                var blockers = OutlineBlocking(site, upgradeId);
                if (blockers.Length > 0)
                {
                    Log("Construction order refused, on the marked walls: " + BlockerNames(blockers) + ".");
                    return BlockedText(blockers);
                }
            }
            try
            {
                Payments.Request(kind, site.Base.Id, upgradeId);
                Log("Purchase requested: " + kind + " of " + site.Base.Id + "/" + upgradeId + ".");
                return "";
            }
            catch (InvalidOperationException error)
            {
                Warn("Purchase refused: " + error.Message);
                return error.Message;
            }
        }

        private static string BlockedText(BuildableItem[] items) =>
            Text.T("Move {0} off the red walls.", Text.Items(BlockerNames(items)));

        /// <summary>
        /// The same "|"-joined string goes into HeldBy and is passed through Text.Items for the
        /// player.
        /// </summary>
        private static string BlockerNames(BuildableItem[] items) =>
            string.Join("|", items.Select(i => i.GetManagementName()).Distinct());

        internal static BuildableItem[] BlockingItems(SiteDefinition site) => BlockingItems(site, site.UpgradeId);

        /// <summary>
        /// Checks each keep-clear box of the upgrade with an unrotated OverlapBox, using the box's
        /// center and extents as half-size. It finds the owning BuildableItem of each collider and
        /// skips destroyed ones. Keying by native pointer counts an item once, however many
        /// colliders or boxes touch it.
        /// </summary>
        internal static BuildableItem[] BlockingItems(SiteDefinition site, string upgradeId)
        {
            var found = new Dictionary<IntPtr, BuildableItem>();
            foreach (var box in site.KeepClearOf(upgradeId))
            {
                foreach (var collider in Physics.OverlapBox(box.center, box.extents, Quaternion.identity))
                {
                    var item = collider.GetComponentInParent<BuildableItem>();
                    if (item != null && !item.IsDestroyed) found[item.Pointer] = item;
                }
            }
            return found.Values.ToArray();
        }

        /// <summary>Outlines what still stands in the construction place.</summary>
        internal static BuildableItem[] OutlineBlocking(SiteDefinition site, string upgradeId)
        {
            // Earlier outlines are cleared first, so only the current blockers stay marked.
            ClearOutlines();
            var items = BlockingItems(site, upgradeId);
            foreach (var item in items)
            {
                item.ShowOutline(Color.yellow);
                Outlined.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Destroyed or null items are skipped but still dropped from the list.
        /// </summary>
        internal static void ClearOutlines()
        {
            foreach (var item in Outlined)
            {
                if (item != null && !item.IsDestroyed) item.HideOutline();
            }
            Outlined.Clear();
        }

        /// <summary>
        /// An empty id clears the outlines. Blockers are outlined when rights are owned, during
        /// construction, or for a locked upgrade other than the site's main one whose rights cost
        /// nothing. Every other stage clears them.
        /// </summary>
        internal static void PlanShows(SiteDefinition site, string upgradeId)
        {
            if (upgradeId.Length == 0)
            {
                ClearOutlines();
                return;
            }
            var state = Engine.GetUpgrade(site.Base.Id, upgradeId);
            // What the work would actually block: the items on the marked walls.
            if (state.Stage == UpgradeStage.RightsOwned || state.Stage == UpgradeStage.Constructing ||
                (state.Stage == UpgradeStage.Locked && upgradeId != site.UpgradeId &&
                 site.UpgradeOf(upgradeId).RightsPrice == 0))
            {
                OutlineBlocking(site, upgradeId);
                return;
            }
            ClearOutlines();
        }

        internal static void PlanOpened(SiteDefinition site, string upgradeId)
        {
            PlanShows(site, upgradeId);
            // The host drops its hold when the plan shows nothing outlined. SetHeld then
            // broadcasts the change.
            if (NativeBus.IsHost && HeldBy.Length > 0 && Outlined.Count == 0) SetHeld("");
        }

        /// <summary>
        /// A repeated value does nothing. A change logs and sends new snapshots to known peers.
        /// </summary>
        private static void SetHeld(string item)
        {
            if (HeldBy == item) return;
            HeldBy = item;
            Log(item.Length > 0 ? "Construction hold names: " + item + "." : "Construction hold cleared.");
            BroadcastSnapshot();
        }

        internal static void EndPlan()
        {
            var site = BuildPlan.Site;
            // Read before Close, which may reset BuildPlan's state.
            var drive = !BuildPlan.Standalone;
            BuildPlan.Close("the player closed it");
            // Only a plan opened from conversation also ends that NPC's dialogue.
            if (drive && site != null && Vendors.TryGetValue(site, out var vendor)) vendor.Npc.Dialogue.End();
        }

        /// <summary>
        /// With required mods missing, the state is left untouched. Started or finished
        /// construction sets Failure and queues the saving-off notice, and paid rights alone queue
        /// a paused notice. Otherwise the engine takes the state, the payment session follows the
        /// save id and the world is applied.
        /// </summary>
        internal static void Restore(BasedState state)
        {
            if (MissingMods.Any)
            {
                // With required mods missing, the saved state is kept as it is.
                if (state.Upgrades.Any(u => u.Stage == UpgradeStage.Constructing || u.Stage == UpgradeStage.Complete))
                {
                    Fail("loading Based save", new InvalidOperationException(
                        "Construction has started and required mods are missing. " + MissingMods.Line));
                    _pausedNotice = Text.T("Construction paused, saving is off");
                }
                else if (state.Upgrades.Any(u => u.Stage == UpgradeStage.RightsOwned || u.RightsPaid > 0 || u.ConstructionPaid > 0))
                {
                    Log("Saved Based state has paid rights and no construction; it stays as it is until the required mods are back.");
                    _pausedNotice = Text.T("Expansion paused");
                }
                else Log("Saved Based state has no construction; it stays as it is until the required mods are back.");
                return;
            }
            Engine.RestoreState(state);
            Payments.SetSession(BasedSave.SaveId);
            _worldDirty = true;
            // A failed ApplyWorld has already set Failure, so no success is logged.
            if (!ApplyWorld()) return;
            Log(WorldApplied()
                ? "Saved Based state and world restored before property objects."
                : "Saved Based state restored; world placement is pending.");
        }

        /// <summary>
        /// Only the host in Main without a failure advances. The cycle number is the game's
        /// Sleep_Count variable, read as a float and cast to long.
        /// </summary>
        private static void SleepEnded(int skippedMinutes)
        {
            if (!NativeBus.IsHost)
            {
                Log("Sleep ended; the host advances construction.");
                return;
            }
            if (!_main)
            {
                Log("Sleep ended outside the main scene; construction unchanged.");
                return;
            }
            if (Failure.Length > 0) { Warn("Sleep ended; construction unchanged because of an earlier failure: " + Failure); return; }
            try
            {
                var cycle = (long)NetworkSingleton<Il2CppScheduleOne.Variables.VariableDatabase>.Instance
                    .GetValue<float>("Sleep_Count");
                AdvanceCycle(cycle);
            }
            catch (Exception error) { Fail("sleep transition", error); }
        }

        /// <summary>
        /// If any site under construction has items on its marked walls, the hold names them and no
        /// site advances this night. Otherwise the hold clears, rain delays are applied and the
        /// engine advances. If the new world cannot be applied, the previous engine state is
        /// restored and Failure stays set. Litter drops only for builds that finished in this
        /// cycle.
        /// </summary>
        private static void AdvanceCycle(long cycle)
        {
            foreach (var site in Sites.Where(s => Constructing(s) != null))
            {
                var blockers = BlockingItems(site, Constructing(site));
                if (blockers.Length == 0) continue;
                var names = BlockerNames(blockers);
                Warn("Construction of " + site.Base.Id + " held in sleep cycle " + cycle + ": " + names + " stands on a marked wall.");
                SetHeld(names);
                return;
            }
            SetHeld("");
            // Taken before rain delays and advancing so a failed world application can roll back
            // to it.
            var previous = Engine.ExportState();
            var completed = Finished();
            DelayForRain(cycle);
            var result = Engine.AdvanceSleep(cycle);
            if (!result.Applied) { Log("Sleep skipped: " + result.Reason); return; }
            _worldDirty = true;
            if (!ApplyWorld())
            {
                Engine.RestoreState(previous);
                return;
            }
            Changed();
            Log("Construction sleep cycle " + cycle + " applied; revision " + Engine.Revision + ".");
            foreach (var done in Finished().Except(completed))
            {
                try { ConstructionLitter.Drop(done.Site, done.UpgradeId); }
                catch (Exception error) { Contain("construction litter for " + done.UpgradeId, error); }
            }
        }

        // Delays each build under construction that is open to rain by one
        // night when rain was seen; a build is delayed at most once.
        private static void DelayForRain(long cycle)
        {
            // Take returns whether rain was seen and a basis text used in every log line. For each
            // build under construction the checks run in order: already rain-delayed, not open to
            // rain, no rain seen. Only when all pass is the build delayed.
            var saw = NightRain.Take(out var basis);
            foreach (var site in Sites)
            {
                var upgradeId = Constructing(site);
                if (upgradeId == null) continue;
                var id = site.Base.Id + "/" + upgradeId;
                if (Engine.GetUpgrade(site.Base.Id, upgradeId).RainDelayed)
                    Log("No rain delay for " + id + " in sleep cycle " + cycle + ": rain already cost this build a night (rain " + (saw ? "seen" : "not seen") + ", " + basis + ").");
                else if (!Engine.IsOpenToRain(site.Base.Id, upgradeId))
                    Log("No rain delay for " + id + " in sleep cycle " + cycle + ": the build is not open to rain (rain " + (saw ? "seen" : "not seen") + ", " + basis + ").");
                else if (!saw)
                    Log("No rain delay for " + id + " in sleep cycle " + cycle + ": no rain seen (" + basis + ").");
                else
                {
                    var result = Engine.DelayForRain(site.Base.Id, upgradeId, cycle);
                    if (result.Applied) Log("Construction of " + id + " delayed one night by rain in sleep cycle " + cycle + " (" + basis + ").");
                    else Warn("Rain delay of " + id + " in sleep cycle " + cycle + " refused: " + result.Reason + ".");
                }
            }
        }

        /// <summary>
        /// Saving and broadcasting happen only after the world was applied. A failed application
        /// leaves the save capture and peers untouched.
        /// </summary>
        internal static void Changed()
        {
            _worldDirty = true;
            if (!ApplyWorld()) return;
            BasedSave.Capture(Engine.ExportState());
            BroadcastSnapshot();
        }

        /// <summary>
        /// Only peers that were sent a snapshot before receive one. Peers no longer in the server's
        /// client list are forgotten. A failure for one peer is logged and the loop goes on.
        /// </summary>
        private static void BroadcastSnapshot()
        {
            if (!NativeBus.IsHost) return;
            foreach (var peer in PeerSnapshots.Keys.ToArray())
            {
                try
                {
                    if (!InstanceFinder.ServerManager.Clients.ContainsKey(peer))
                    {
                        PeerSnapshots.Remove(peer);
                        continue;
                    }
                    SendSnapshot(peer);
                }
                catch (Exception error) { Warn("Snapshot for peer " + peer + " failed: " + error.Message); }
            }
        }

        // The world state every upgrade currently asks for, per target. A
        // target claimed by a build under construction is not overridden.
        private static Dictionary<string, string> DesiredWorld()
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var targeted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var definition in Engine.Definitions)
            {
                foreach (var upgrade in definition.Upgrades)
                {
                    foreach (var effect in upgrade.Effects.Where(e => e.Kind == "world-state"))
                    {
                        var state = Engine.GetUpgrade(definition.Id, upgrade.Id);
                        var phaseId = Engine.CurrentPhase(definition.Id, upgrade.Id);
                        // Complete uses the effect's state, Constructing uses the current phase's
                        // world state, and other stages ask for "". For example, a complete
                        // upgrade asking for "C" on target T and another upgrade building phase
                        // state "P" on T give "P" in either order. The first claimed T during
                        // construction, and the second overwrites "C" before claiming T.
                        var stateId = state.Stage == UpgradeStage.Complete ? effect.StateId
                            : state.Stage == UpgradeStage.Constructing
                                ? upgrade.Phases.FirstOrDefault(p => p.Id == phaseId)?.WorldStateId ?? ""
                                : "";
                        if (!targeted.Contains(effect.TargetId))
                        {
                            if (state.Stage == UpgradeStage.Constructing && stateId.Length > 0)
                                targeted.Add(effect.TargetId);
                            // An empty state must not replace one already set.
                            if (stateId.Length > 0 || !result.ContainsKey(effect.TargetId))
                                result[effect.TargetId] = stateId;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Stops at the first state MapExpansions rejects, sets Failure and leaves _worldDirty
        /// true. After the world states it applies each site's staff room. The request list is
        /// logged only when it changes.
        /// </summary>
        private static bool ApplyWorld()
        {
            var requested = new List<string>();
            foreach (var request in DesiredWorld())
            {
                if (!MapExpansionsApi.TrySetWorldState(request.Key, request.Value, out var error))
                {
                    Fail("applying world state " + request.Key + "/" + request.Value, new InvalidOperationException(error));
                    return false;
                }
                requested.Add(request.Key + "/" + request.Value);
            }
            try
            {
                foreach (var site in Sites) StaffRoom.Apply(site);
            }
            catch (Exception error) { Fail("raising the employee limit", error); return false; }
            _worldDirty = false;
            var applied = string.Join(",", requested);
            if (_lastWorld != applied)
            {
                _lastWorld = applied;
                Log("World states requested: " + applied);
            }
            return true;
        }

        /// <summary>
        /// Carries the engine's exported snapshot and revision together with the save id and the
        /// current hold.
        /// </summary>
        private static string Snapshot() => Wire + JsonConvert.SerializeObject(new StatePacket
        {
            Kind = "snapshot",
            SaveId = BasedSave.SaveId,
            Revision = Engine.Revision,
            State = Engine.ExportSnapshot(),
            HeldBy = HeldBy,
        });

        /// <summary>
        /// True when MapExpansions reports every desired target applied, including when there are
        /// no targets.
        /// </summary>
        private static bool WorldApplied() => DesiredWorld().Keys.All(MapExpansionsApi.IsWorldStateApplied);

        /// <summary>
        /// The peer is recorded as sent before sending, so a fast progress or ack still finds the
        /// matching "saveId:revision". It throws when MapExpansions cannot require an ack for this
        /// revision.
        /// </summary>
        private static void SendSnapshot(int peer)
        {
            // MapExpansions waits for this peer to acknowledge the current revision.
            if (!MapExpansionsApi.RequirePeerWorldStateAck(peer, Engine.Revision))
            {
                throw new InvalidOperationException("Could not guard world-state replication for peer " + peer);
            }
            PeerSnapshots[peer] = BasedSave.SaveId + ":" + Engine.Revision;
            NativeBus.SendToPeer(peer, Snapshot());
        }

        /// <summary>
        /// Handles request, progress and ack from clients. Other kinds are ignored. Errors are only
        /// warned, so a bad client message never sets the host's Failure.
        /// </summary>
        private static void ReceiveHost(int peer, string payload)
        {
            if (!payload.StartsWith(Wire, StringComparison.Ordinal)) return;
            try
            {
                var packet = JsonConvert.DeserializeObject<StatePacket>(payload.Substring(Wire.Length)) ??
                    throw new InvalidOperationException("Empty state packet.");
                if (packet.Kind == "request") SendSnapshot(peer);
                else if (packet.Kind == "progress")
                {
                    // Progress must name exactly the save and revision sent to this peer. Anything
                    // else is logged and dropped.
                    var expected = packet.SaveId + ":" + packet.Revision;
                    if (!PeerSnapshots.TryGetValue(peer, out var sent) || sent != expected)
                    {
                        Log("Snapshot progress ignored: peer " + peer + " reports " + expected + ", sent " + (sent ?? "nothing") + ".");
                        return;
                    }
                    // Only progress for the revision sent to this peer is passed on.
                    if (!JoinProgress.Available) Log("Snapshot progress of peer " + peer + " not passed on: this MapExpansions has no join progress.");
                    else if (!JoinProgress.Report(peer, packet.Revision)) Log("Snapshot progress of peer " + peer + " for revision " + packet.Revision + " not taken by MapExpansions.");
                }
                else if (packet.Kind == "ack")
                {
                    // A delayed acknowledgement from a superseded revision must
                    // not confirm completion after the latest state packet.
                    if (packet.SaveId == BasedSave.SaveId && packet.Revision < Engine.Revision)
                    {
                        Log("Older snapshot acknowledgement ignored: revision " + packet.Revision + " after " + Engine.Revision + ", peer " + peer + ".");
                        return;
                    }
                    // Older acks for the current save were returned above. Any other mismatch with
                    // what was sent throws and is rejected.
                    var acknowledged = packet.SaveId + ":" + packet.Revision;
                    if (!PeerSnapshots.TryGetValue(peer, out var sent) || sent != acknowledged)
                        throw new InvalidOperationException("Snapshot acknowledgement does not match peer/session/revision.");
                    if (!MapExpansionsApi.ConfirmPeerWorldStateAck(peer, packet.Revision))
                        throw new InvalidOperationException("MapExpansions rejected snapshot acknowledgement.");
                }
            }
            catch (Exception error) { Warn("Rejected snapshot message from peer " + peer + ": " + error); }
        }

        /// <summary>
        /// Accepts only a snapshot with state and a save id. Once one is accepted, a snapshot with
        /// a lower state revision is ignored. The client adopts the host's save id, restores the
        /// state and takes the hold. Clearing _lastAck sends a fresh ack. Errors go to Fail, which
        /// stops client sync.
        /// </summary>
        private static void ReceiveClient(string payload)
        {
            if (NativeBus.IsHost || !payload.StartsWith(Wire, StringComparison.Ordinal)) return;
            try
            {
                var packet = JsonConvert.DeserializeObject<StatePacket>(payload.Substring(Wire.Length)) ??
                    throw new InvalidOperationException("Empty state packet.");
                if (packet.Kind != "snapshot" || packet.State == null || string.IsNullOrEmpty(packet.SaveId))
                    throw new InvalidOperationException("Invalid host snapshot.");
                // A delayed earlier snapshot must not restore older construction
                // over a newer accepted one.
                if (_snapshotReceived && packet.State.Revision < Engine.Revision)
                {
                    Log("Older host snapshot ignored: revision " + packet.State.Revision + " after " + Engine.Revision + ".");
                    return;
                }
                // The host snapshot carries its save id.
                BasedSave.AdoptSession(packet.SaveId);
                Restore(packet.State);
                HeldBy = packet.HeldBy;
                _snapshotReceived = true;
                _lastAck = "";
            }
            catch (Exception error) { Fail("host snapshot", error); }
        }

        /// <summary>
        /// Logs every blocked save but shows the notice once per menu cycle. With missing mods the
        /// notice names them.
        /// </summary>
        internal static void WarnSaveBlocked()
        {
            Warn("Save blocked because the expansion is incomplete: " + Failure);
            if (_saveWarningShown) return;
            _saveWarningShown = true;
            try
            {
                if (MissingMods.Any) Notices.Send(
                    Text.T("Construction paused, saving is off"), MissingMods.Line, null, 8f, false);
                else Notices.Send("Based", Text.T("Saving is off: the expansion could not be applied."), null, 8f, false);
            }
            catch (Exception error) { Warn("Save warning could not be shown: " + error.Message); }
        }

        internal static void Log(string message) { Instance.LoggerInstance.Msg("[Based] " + message); }
        internal static void Warn(string message) { Instance.LoggerInstance.Warning("[Based] " + message); }
        internal static void Error(string message) { Instance.LoggerInstance.Error("[Based] " + message); }
        /// <summary>
        /// Logs each distinct operation and message once and leaves Failure alone, so saving stays
        /// on.
        /// </summary>
        private static void Contain(string operation, Exception error)
        {
            if (ContainedErrors.Add(operation + ":" + error.Message))
                MelonLogger.Error("[Based] " + operation + " failed; saving stays on: " + error);
        }

        /// <summary>
        /// Logs only when the message differs from the current one. Failure is set either way,
        /// which stops sync, purchases and sleep progress.
        /// </summary>
        internal static void Fail(string operation, Exception error)
        {
            var message = operation + ": " + error.Message;
            if (Failure != message) MelonLogger.Error("[Based] " + message + "\n" + error);
            Failure = message;
        }
    }
}
