/*
 * Runs the construction add-on inside the game loop. At start it checks for required mods; if they
 * are present it builds the upgrade engine from the site definitions and hooks payments, the
 * network bus, sleep events and world-state requests, and if they are absent it only shows
 * notices. Each frame on the main scene it ticks the plan screen, payments, client sync, world
 * application, vendor dialogue and many site features, each wrapped so that one failure is logged
 * once and the rest keep running. Engine changes go through Changed, which reapplies world states,
 * captures the save and sends a fresh snapshot to known peers. A non-empty Failure stops sync,
 * purchases, undo and sleep advancement until the menu resets the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using S1API.Entities;
using S1API.Entities.Dialogue;
using S1API.GameTime;
using S1API.Messaging;
using S1API.Money;
using S1API.Property;
using Il2CppFishNet;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Variables;
using Il2CppScheduleOne.Vehicles;
using MapExpansions;
using MelonLoader;
using UnityEngine;
using Based.Content;
using Based.Content.Bungalow;
using Based.Content.MotelRoom;
using Based.Content.SiteCrews;
using Based.Content.StorageUnit;
using Based.Core;
using Based.Persistence;
using Based.Runtime;
using Based.UI;

namespace Based
{
    public sealed partial class Mod : MelonMod
    {
        /// <summary>
        /// Pairs a site with the NPC who sells its plan. Choice stays null for vendors added
        /// through RegisterMenuVendor, so RefreshChoice leaves them alone. Handler is what
        /// HoldsConversation compares against.
        /// </summary>
        private sealed class Vendor
        {
            public NPC Npc;
            public DialogueController.DialogueChoice Choice;
            public DialogueHandler Handler;
        }

        /// <summary>
        /// Gives mutation rights only while this instance is the FishNet server; the engine
        /// receives this authority when it is constructed.
        /// </summary>
        private sealed class HostAuthority : IAuthority
        {
            public bool CanMutate => InstanceFinder.IsServer;
        }

        /// <summary>
        /// JSON body sent after the Wire prefix in both directions. Clients send Kind "request",
        /// "progress" or "ack", and the host sends "snapshot". The SaveId and Revision pair names
        /// the snapshot a peer is working on.
        /// </summary>
        internal sealed class StatePacket
        {
            public string Kind { get; set; } = "";
            public string SaveId { get; set; } = "";
            public long Revision { get; set; }
            public BasedState State { get; set; }
            /// <summary>
            /// Maps a site base id to the "|"-joined names of the items blocking it. A null value
            /// makes ReceiveClient fall back to HeldBy.
            /// </summary>
            public Dictionary<string, string> Holds { get; set; }

            /// <summary>
            /// Carries only the first held value, which a receiver uses when Holds is null.
            /// </summary>
            public string HeldBy { get; set; } = "";
        }

        /// <summary>
        /// Receivers drop any payload without this prefix, and the JSON begins right after it.
        /// </summary>
        private const string Wire = "BASED-STATE1:";
        /// <summary>
        /// Seconds after first load before a missing vendor or notice NPC is warned about, so that
        /// NPCs still spawning are not reported.
        /// </summary>
        private const float VendorWarnAfter = 30f;
        /// <summary>
        /// Seconds between repeated snapshot requests from a client that has not yet received one.
        /// </summary>
        private const float RequestInterval = 5f;
        /// <summary>
        /// Seconds between progress reports while a client's world states are still catching up.
        /// </summary>
        private const float ProgressInterval = 2f;
        /// <summary>
        /// Seconds a plan request waits for the vendor conversation to be running before it is
        /// dropped with a warning.
        /// </summary>
        private const float PlanRequestTimeout = 3f;
        /// <summary>
        /// Seconds between host re-checks of the items that hold a build.
        /// </summary>
        private const float HoldCheckInterval = 1f;
        /// <summary>
        /// Seconds the loading screen must stay closed before the paused notice is shown.
        /// </summary>
        private const float PausedNoticeDelay = 5f;

        /// <summary>
        /// Used only when required mods are missing. Each tuple gives an NPC id, the dialogue
        /// container to register on that NPC, and the line the player picks to hear which mods are
        /// missing.
        /// </summary>
        private static readonly (string NpcId, string ContainerId, string Text)[] NoticeVendors =
        {
            ("ming", "based_ming_plan", "I want to expand the room."),
            ("donna_martin", "based_motel_plan", "I want to expand the room.")
        };

        /// <summary>
        /// NPC ids whose notice is already bound, so binding runs at most once per NPC in a
        /// session.
        /// </summary>
        private static readonly HashSet<string> NoticeBound = new HashSet<string>();
        /// <summary>
        /// NPC ids already warned about as missing, so each warning goes out once.
        /// </summary>
        private static readonly HashSet<string> NoticeMissing = new HashSet<string>();
        /// <summary>
        /// Unscaled time of the first frame on which the game reported itself loaded; stays -1
        /// until then. The vendor grace period and the ticks for plan copies and the menu are
        /// measured from it.
        /// </summary>
        private static float _loadedAt = -1f;

        internal static Mod Instance { get; private set; }
        internal static UpgradeEngine Engine { get; private set; }
        /// <summary>
        /// Empty while healthy; Fail stores "operation: message" here. While it is non-empty, Frame
        /// stops before the sync half, Purchase and Undo refuse, and SleepEnded leaves construction
        /// alone. Only the menu reset or a client's successful ApplyWorld after a world-state
        /// failure clears it.
        /// </summary>
        internal static string Failure { get; private set; } = "";

        private static IReadOnlyList<SiteDefinition> _sites;
        internal static IReadOnlyList<SiteDefinition> Sites => _sites ??=
            new[] { BungalowSite.Create(), Content.Ming.MingSite.Create(), MotelSite.Create(), StorageSite.Create() };

        /// <summary>
        /// Per-site construction holds, keyed by site base id with ordinal comparison. The host
        /// changes entries only through SetHeld; clients replace the whole map from each snapshot.
        /// </summary>
        private static Dictionary<string, string> _holds = new Dictionary<string, string>(StringComparer.Ordinal);

        internal static IReadOnlyDictionary<string, string> Holds => _holds;

        /// <summary>
        /// An empty string means the site is not held.
        /// </summary>
        internal static string HeldAt(SiteDefinition site) =>
            _holds.TryGetValue(site.Base.Id, out string items) ? items : "";

        internal static bool Initialized => _initialized;

        /// <summary>
        /// Site whose plan the player chose in dialogue. TickPlan opens the plan once that vendor's
        /// conversation is running, or drops the request after PlanRequestTimeout.
        /// </summary>
        private static SiteDefinition _planRequest;
        private static float _planRequestedAt;
        /// <summary>
        /// Next time vendor binding (or notice binding while mods are missing) runs. It is zeroed
        /// on entering Main so that binding happens on the first loaded frame.
        /// </summary>
        private static float _nextBind;
        /// <summary>
        /// Next time an unanswered client may ask the host for a snapshot.
        /// </summary>
        private static float _nextRequest;
        /// <summary>
        /// Next time a client may report that its world is still catching up.
        /// </summary>
        private static float _nextProgress;
        /// <summary>
        /// Next time the host re-checks the blocking items of held sites.
        /// </summary>
        private static float _nextHoldCheck;

        /// <summary>
        /// Keyed by site definition reference; an entry is made either when a choice is added or
        /// when a menu vendor registers.
        /// </summary>
        private static readonly Dictionary<SiteDefinition, Vendor> Vendors = new Dictionary<SiteDefinition, Vendor>();
        /// <summary>
        /// Sites already warned about for a missing vendor, so each warning appears once per
        /// session.
        /// </summary>
        private static readonly HashSet<SiteDefinition> MissingVendors = new HashSet<SiteDefinition>();
        /// <summary>
        /// Host side: peer id to the "saveId:revision" of the last snapshot sent to it. Progress
        /// and acknowledgements must match this value, and only peers listed here receive
        /// rebroadcasts.
        /// </summary>
        private static readonly Dictionary<int, string> PeerSnapshots = new Dictionary<int, string>();
        /// <summary>
        /// Items currently showing the yellow outline, kept so ClearOutlines can hide them again.
        /// </summary>
        private static readonly List<BuildableItem> Outlined = new List<BuildableItem>();
        /// <summary>
        /// Keys of "operation:message" already logged by Contain, so an error that repeats every
        /// frame is logged once per session.
        /// </summary>
        private static readonly HashSet<string> ContainedErrors = new HashSet<string>();
        /// <summary>
        /// True while the Main scene is loaded; gates all per-frame work.
        /// </summary>
        private static bool _main;
        /// <summary>
        /// Client side. Until this is true the client keeps requesting a snapshot, refuses
        /// purchases and does not tick the journal.
        /// </summary>
        private static bool _snapshotReceived;
        private static bool _initialized;
        /// <summary>
        /// Makes the waiting and resumed messages log once per change of network state.
        /// </summary>
        private static bool _waitingNetwork;
        /// <summary>
        /// Starts true so that the first healthy frame applies the world states.
        /// </summary>
        private static bool _worldDirty = true;
        private static bool _saveWarningShown;
        /// <summary>
        /// Last logged world-state summary, so the log repeats only when the summary changes.
        /// </summary>
        private static string _lastWorld = "";
        /// <summary>
        /// The "saveId:revision" last acknowledged to the host; each new snapshot resets it so a
        /// fresh ack goes out.
        /// </summary>
        private static string _lastAck = "";
        /// <summary>
        /// The sleep count and unscaled time of the last sleep end, used by NightCycle to recognise
        /// a second end event for the same night.
        /// </summary>
        private static long _lastSleepCount = -1;
        private static float _lastSleepEndAt = -1f;

        /// <summary>
        /// Title of a notice waiting to be shown in missing-mods mode; empty when nothing is
        /// pending.
        /// </summary>
        private static string _pausedNotice = "";
        /// <summary>
        /// Unscaled time at which the loading screen was first seen closed; -1 while it is open.
        /// </summary>
        private static float _screenClearAt = -1f;
        /// <summary>
        /// Seconds within which another sleep end with the same sleep count counts as the same
        /// night.
        /// </summary>
        private const float SameSleepWindow = 30f;

        /// <summary>
        /// Prefix that ApplyWorld gives to Failure, which lets a client recognise its own
        /// world-state failure and clear it once the states apply.
        /// </summary>
        private const string WorldStateFailure = "applying world state ";

        /// <summary>
        /// Staff features start in separate try blocks so that one failing does not stop the
        /// others. With required mods missing it logs, removes its Harmony patches if S1API itself
        /// is absent, and stays off; otherwise full initialization runs.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Instance = this;
            Based.UI.Text.Register();
            try { StaffIdleLife.Initialize(); }
            catch (Exception error) { LoggerInstance.Error("[Based] Idle animations not set up: " + error); }
            try { ChatterDirector.Initialize(); }
            catch (Exception error) { LoggerInstance.Error("[Based] Staff chatter not set up: " + error); }
            try { StaffReactions.Initialize(); }
            catch (Exception error) { LoggerInstance.Error("[Based] Staff reactions not set up: " + error); }
            MissingMods.Check();
            if (MissingMods.Any)
            {
                LoggerInstance.Error("Based stays off: " + MissingMods.Line + " " + string.Join(", ", NoticeVendors.Select(v => v.NpcId).Distinct()) + " names them in the dialogue.");
                if (!MissingMods.S1ApiLoaded)
                {
                    HarmonyInstance.UnpatchAll(HarmonyInstance.Id);
                    LoggerInstance.Msg("Removed Based's patches; the game runs unchanged apart from the notice.");
                }
                return;
            }
            InitializeWithRequiredMods();
        }

        /// <summary>
        /// Kept out of line so that the JIT resolves the types it touches from the required mods
        /// only when it actually runs, after the missing-mod check has passed. A throw here leaves
        /// _initialized false, so OnUpdate and OnLateUpdate never do any work.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InitializeWithRequiredMods()
        {
            SiteDefinition.ValidateAll(Sites);
            // Only one vendor id may offer a menu of builds; any other menu site stops
            // initialization.
            var menuSite = Sites.FirstOrDefault(s => s.Menu && s.VendorNpcId != "ray_hoffman");
            if (menuSite != null) throw new InvalidOperationException(menuSite.Base.Id + ": only Ray offers a menu of builds.");
            // The engine holds every site's base definition and mutates state only on the server.
            Engine = new UpgradeEngine(Sites.Select(s => s.Base), new HostAuthority());
            foreach (SiteDefinition site in Sites) site.RegisterWorld();
            // Payments call Changed after applying a purchase, check each order through
            // ValidatePurchase, and trigger the vendor's purchase line once it is applied.
            Payments.Initialize(Engine, Changed);
            Payments.ValidatePurchase = ValidatePurchase;
            Payments.PurchaseApplied += SayPurchaseLine;
            NativeBus.HostReceived += ReceiveHost;
            NativeBus.ClientReceived += ReceiveClient;
            Tips.Listen();
            Secrets.Listen();
            // When MapExpansions needs world state for a joining peer, it gets a snapshot through
            // SendSnapshot.
            MapExpansionsApi.PeerWorldStateRequested += SendSnapshot;
            // Rain is recorded as sleep begins and taken when the cycle advances at sleep end.
            TimeManager.OnSleepStart += NightRain.SleepStarted;
            TimeManager.OnSleepEnd += SleepEnded;
            foreach (SiteDefinition site in Sites)
                site.Crew?.Initialize(s => Log(s), s => Warn(s));
            MotelVance.Initialize();

            // Set last, so that per-frame work starts only after every hook is in place.
            _initialized = true;
            LoggerInstance.Msg($"Based initialized; {Sites.Count} site(s) registered with MapExpansions.");
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Items register on every Main load whenever S1API is present, even if other required
            // mods are missing.
            if (sceneName == "Main" && MissingMods.S1ApiLoaded) RegisterItems();
            if (MissingMods.Any) { MissingModsSceneLoaded(sceneName); return; }
            if (_initialized) InitializedSceneLoaded(sceneName);
        }

        // Back at the menu everything of the session is reset; a loaded world gets its curtain slots.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void InitializedSceneLoaded(string sceneName)
        {
            if (sceneName == "Menu")
            {
                _main = false;
                BuildPlan.Close("the game returned to the menu");
                ConstructionJournal.Reset();
                ProjectFolder.Reset();
                PlanCopies.Reset();
                Tips.Reset();
                Secrets.Reset();
                StoryQuests.Reset();
                MotelSecret.Reset();
                MotelCellarLights.Reset();
                MotelCellarTrash.Reset();
                MotelVance.Reset();
                MotelVanceStash.Reset();
                MotelVanceCorner.Reset();
                MotelCellarLiner.Reset();
                MotelJumpscare.Reset();
                StorageVfx.Reset();
                BungalowVfx.Reset();
                BungalowPlaque.Reset();
                BungalowCake.Reset();
                MotelDockSign.Reset();
                MotelCurtains.Reset();
                MotelBackRoomCeiling.Reset();
                MotelFalseWallSkirting.Reset();
                BungalowDoors.Reset();
                MotelDoors.Reset();
                StorageLadder.Reset();
                RayMenu.Reset();
                StaffRoom.Reset();
                foreach (SiteDefinition site in Sites) site.Crew?.Cleanup();
                Payments.ResetForMenu();
                NativeBus.Stop();
                // The engine is emptied and the save load restarts, so the next world starts from
                // a fresh engine and its own saved state.
                Engine.Reset();
                BasedSave.BeginLoad();
                Vendors.Clear();
                MissingVendors.Clear();
                PeerSnapshots.Clear();
                ContainedErrors.Clear();
                Outlined.Clear();
                SkippedBuilds.Reset();
                StaffRescue.Reset();
                StaffIdleLife.Reset();
                ChatterDirector.Reset();
                StaffReactions.Reset();
                _planRequest = null;
                Failure = _lastAck = _lastWorld = "";
                // Replaced with a new empty ordinal map rather than cleared.
                _holds = new Dictionary<string, string>(StringComparer.Ordinal);
                _snapshotReceived = _saveWarningShown = false;
                _lastSleepCount = -1;
                _lastSleepEndAt = -1f;
                // Zeroed so that a client of the next session asks for its snapshot on the first
                // frame.
                _nextRequest = _nextProgress = 0f;
                _loadedAt = -1f;
                // Marked dirty so the next world's first healthy frame applies its world states.
                _worldDirty = true;
                return;
            }
            if (sceneName == "Main")
            {
                // Entering Main arms vendor binding for the first loaded frame and asks for the
                // world to be applied again.
                _main = true;
                _nextBind = 0f;
                _worldDirty = true;
                try { MotelCurtains.AddSlots(); }
                catch (Exception error) { Contain("motel curtain slots", error); }
            }
        }

        // Touches S1API's assembly; registers the items there.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RegisterItems()
        {
            try { ProjectFolder.Register(); }
            catch (Exception error) { MelonLogger.Error("[Based] Registering the project folder failed: " + error); }
            try { MotelVanceWares.Register(); }
            catch (Exception error) { MelonLogger.Error("[Based] Registering Mr. Vance's wares failed: " + error); }
        }

        /// <summary>
        /// Keeps only the notice state. The save load starts only when S1API is present, because
        /// BeginSaveLoad touches its assembly.
        /// </summary>
        private static void MissingModsSceneLoaded(string sceneName)
        {
            if (sceneName == "Menu")
            {
                _main = false;
                if (MissingMods.S1ApiLoaded) BeginSaveLoad();
                NoticeBound.Clear();
                ContainedErrors.Clear();
                Failure = "";
                _saveWarningShown = false;
                _pausedNotice = "";
                _screenClearAt = -1f;
                _loadedAt = -1f;
            }
            else if (sceneName == "Main") { _main = true; _nextBind = 0f; }
        }

        // Touches S1API's assembly; reads the save.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void BeginSaveLoad()
        {
            BasedSave.BeginLoad();
        }

        public override void OnUpdate()
        {
            // With mods missing, only the notice binding runs, and only in Main.
            if (MissingMods.Any) { if (_main) TickMissingMods(); return; }
            if (!_initialized || !_main) return;
            Frame();
        }

        public override void OnLateUpdate()
        {
            // Same guards as OnUpdate; these two pieces tick in LateUpdate, after every Update of
            // the frame.
            if (MissingMods.Any || !_initialized || !_main) return;
            LateFrame();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void LateFrame()
        {
            Timed("Based.VanceModel", "Mr. Vance's model", MotelVanceModel.LateTick);
            Timed("Based.CellarDark", "the cellar's ambient light", MotelCellarLights.LateTick);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Frame()
        {
            // The order matters. Plan and scene pieces tick even after a failure; everything past
            // the Failure check needs a healthy state, a started bus and a connected network
            // session.
            try
            {
                TickPlan();
                if (LoadManager.Instance?.IsGameLoaded ?? false) { TickFolder(); Timed("Based.Curtains", "motel curtains", MotelCurtains.Tick); Timed("Based.BackRoomCeiling", "motel back room ceiling", MotelBackRoomCeiling.Tick); Timed("Based.FalseWallSkirting", "motel false wall skirting", MotelFalseWallSkirting.Tick); }
                if (Failure.Length > 0) return;

                // Start returning false means the bus is not available yet, so the frame tries
                // again next time.
                if (!NativeBus.Start()) return;
                if (!NativeBus.IsConnected) { if (!_waitingNetwork) { Log("Waiting for the game's network session before syncing construction."); _waitingNetwork = true; } return; }
                if (_waitingNetwork) { Log("Game network session connected; construction sync resumed."); _waitingNetwork = false; }
                // The host ties payments to the current save's session on every frame once the
                // save id is known.
                if (NativeBus.IsHost && BasedSave.SaveIdKnown) Payments.SetSession(BasedSave.SaveId);
                Payments.Tick();
                Timed("Based.Tips", "tips", Tips.Tick);
                Timed("Based.Secrets", "hidden build actions", Secrets.Tick);
                Timed("Based.StoryQuests", "story pages", () => StoryQuests.Tick(Sites));
                // Client sync runs before ApplyWorld, so progress and ack reflect the world as it
                // stood at the start of this frame.
                TickClientSync();
                if (_worldDirty) ApplyWorld();
                if (Failure.Length > 0) return;

                var loadManager = LoadManager.Instance;
                if (loadManager == null || !loadManager.IsGameLoaded) return;
                // The first loaded frame records the time that the vendor grace and the plan-copy
                // and menu ticks count from.
                if (_loadedAt < 0f) _loadedAt = Time.unscaledTime;
                try { SkippedBuilds.Tick(); } catch (Exception error) { Contain("missing part report", error); }
                // Vendor binding, plan copies and the menu run once a second, not every frame.
                if (Time.unscaledTime >= _nextBind)
                {
                    _nextBind = Time.unscaledTime + 1f;
                    foreach (SiteDefinition site in Sites.Where(s => !s.Menu)) BindVendor(site);
                    try { PlanCopies.Tick(Time.unscaledTime - _loadedAt); } catch (Exception error) { Contain("plan copies at Ray", error); }
                    try { RayMenu.Tick(Time.unscaledTime - _loadedAt); } catch (Exception error) { Contain("expansion menu at Ray", error); }
                }
                Timed("Based.Crew", "crew", () => { foreach (SiteDefinition s in Sites) TickCrew(s); });
                Timed("Based.StaffRescue", "staff check", () => StaffRescue.Tick(Sites));
                Timed("Based.StaffLimit", "employee limit", StaffRoom.Guard);
                Timed("Based.IdleLife", "idle animations", StaffIdleLife.Tick);
                Timed("Based.Chatter", "staff chatter", ChatterDirector.Tick);
                Timed("Based.Reactions", "staff reactions", StaffReactions.Tick);
                Timed("Based.StorageEffects", "storage site effects", TickStorageEffects);
                Timed("Based.Hold", "blocking items", TickHold);
                Timed("Based.Journal", "journal", TickJournal);
                Timed("Based.BungalowDoors", "bungalow doors", BungalowDoors.Tick);
                Timed("Based.MotelDoors", "motel doors", MotelDoors.Tick);
                Timed("Based.BungalowPlaque", "sunroom plaque", BungalowPlaque.Tick);
                Timed("Based.BungalowCake", "birthday cake", BungalowCake.Tick);
                Timed("Based.MotelDockSign", "motel dock sign", MotelDockSign.Tick);
                Timed("Based.MotelSecret", "motel secret", MotelSecret.Tick);
                Timed("Based.CellarLights", "motel cellar lights", MotelCellarLights.Tick);
                Timed("Based.CellarTrash", "motel cellar trash", MotelCellarTrash.Tick);
                Timed("Based.Vance", "Mr. Vance", MotelVance.Tick);
                Timed("Based.CellarLiner", "the dug cellar walls", MotelCellarLiner.Tick);
                Timed("Based.VanceCorner", "Mr. Vance's corner", MotelVanceCorner.Tick);
                Timed("Based.CellarScare", "cellar scare", MotelJumpscare.Tick);
            }
            catch (Exception error) { Contain("runtime update", error); }
        }

        // Runs one part of the frame; its failure is contained and named.
        private static void Timed(string section, string what, Action tick)
        {
            try { tick(); }
            catch (Exception error) { Contain(what, error); }
        }

        // The construction effects of the sites.
        private static void TickStorageEffects()
        {
            SiteDefinition storage = Sites.FirstOrDefault(s => s.Base.Id == "ray.storageunit");
            if (storage == null) return;
            try { StorageVfx.Tick(Constructing(storage) != null); }
            catch (Exception error) { Contain("storage site effects", error); }
            try { StorageLadder.Tick(); }
            catch (Exception error) { Contain("storage ladder", error); }
            SiteDefinition bungalow = Sites.FirstOrDefault(s => s.Base.Id == "ray.bungalow");
            if (bungalow == null) return;
            try { BungalowVfx.Tick(Constructing(bungalow) == "ray.bungalow-storey"); }
            catch (Exception error) { Contain("bungalow site effects", error); }
        }

        /// <summary>
        /// Host only, at most once per HoldCheckInterval, and only for sites already held. It
        /// recomputes the blockers of the build under construction; a site that is no longer
        /// constructing, or has nothing in the way, loses its hold. SetHeld broadcasts only on
        /// change. New holds arise in AdvanceCycle.
        /// </summary>
        private static void TickHold()
        {
            if (!NativeBus.IsHost || _holds.Count == 0 || Time.unscaledTime < _nextHoldCheck) return;
            _nextHoldCheck = Time.unscaledTime + HoldCheckInterval;
            foreach (SiteDefinition site in Sites.Where(s => _holds.ContainsKey(s.Base.Id)).ToArray())
            {
                string upgradeId = Constructing(site);
                SetHeld(site, upgradeId == null ? "" : BlockerNames(BlockingItems(site, upgradeId)));
            }
        }

        /// <summary>
        /// The engine's state for this upgrade of this site.
        /// </summary>
        internal static UpgradeStage StageOf(SiteDefinition site, string upgradeId) =>
            Engine.GetUpgrade(site.Base.Id, upgradeId).Stage;

        /// <summary>
        /// Returns the id of the upgrade under construction, or null when the site is idle.
        /// </summary>
        internal static string Constructing(SiteDefinition site) =>
            site.ConstructingId(id => StageOf(site, id));

        // The upgrades that stand complete now.
        private static List<(SiteDefinition Site, string UpgradeId)> Finished() =>
            Sites.SelectMany(site => site.BuildIds.Distinct()
                .Where(id => StageOf(site, id) == UpgradeStage.Complete)
                .Select(id => (site, id))).ToList();

        private static void TickFolder() { try { ProjectFolder.Tick(); } catch (Exception error) { Contain("project folder", error); } }

        private static void TickJournal()
        {
            // A client waits for its first snapshot, so the journal never reads an engine that has
            // not been restored yet.
            if (!NativeBus.IsHost && !_snapshotReceived) return;
            try { ConstructionJournal.Tick(Sites); }
            catch (Exception error) { Contain("construction quest", error); }
        }

        /// <summary>
        /// Client handshake. Before a snapshot arrives it requests one every RequestInterval.
        /// Afterwards, while world states lag, it reports progress every ProgressInterval; once
        /// they are applied it acks once per save and revision. Example: a snapshot of save "A" at
        /// revision 7 sends progress "A:7" until applied, then one ack, leaving _lastAck "A:7".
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
            if (!WorldApplied()) { if (Time.unscaledTime >= _nextProgress) { _nextProgress = Time.unscaledTime + ProgressInterval; NativeBus.SendToHost(Wire + JsonConvert.SerializeObject(new StatePacket { Kind = "progress", SaveId = BasedSave.SaveId, Revision = Engine.Revision })); } return; }
            string applied = BasedSave.SaveId + ":" + Engine.Revision;
            if (_lastAck == applied) return;
            NativeBus.SendToHost(Wire + JsonConvert.SerializeObject(new StatePacket { Kind = "ack", SaveId = BasedSave.SaveId, Revision = Engine.Revision }));
            _lastAck = applied;
        }

        // The crew works on the upgrade under construction.
        private static void TickCrew(SiteDefinition site)
        {
            if (site.Crew == null) return;
            try
            {
                string followed = Constructing(site) ?? site.UpgradeId;
                var state = Engine.GetUpgrade(site.Base.Id, followed);
                if (site.Crew is ConstructionCrew crew) { crew.Follow(followed); crew.RainedOut(state.WasRainedOut()); }
                site.Crew.Update(state.Stage, Engine.CurrentPhase(state.BaseId, state.UpgradeId));
                site.Crew.Tick();
            }
            catch (Exception error) { Contain("crew of " + site.Base.Id, error); }
        }

        /// <summary>
        /// A pending request opens a plan that is tied to the vendor conversation (not standalone).
        /// Such a plan closes as soon as that conversation ends. Any error closes the plan, so a
        /// broken screen does not stay open.
        /// </summary>
        private static void TickPlan()
        {
            try
            {
                if (_planRequest != null)
                {
                    if (VendorTalking(_planRequest)) { SiteDefinition site = _planRequest; _planRequest = null; BuildPlan.Open(site, false); }
                    else if (Time.unscaledTime > _planRequestedAt + PlanRequestTimeout) { Warn("Construction plan not opened: the conversation with " + _planRequest.VendorNpcId + " ended first."); _planRequest = null; }
                }
                if (BuildPlan.Site != null && !BuildPlan.Standalone && !VendorTalking(BuildPlan.Site)) BuildPlan.Close("the conversation ended");
                BuildPlan.Tick();
            }
            catch (Exception error) { Contain("construction plan", error); BuildPlan.Close("of an error"); }
        }

        /// <summary>
        /// False for sites without a bound vendor.
        /// </summary>
        private static bool VendorTalking(SiteDefinition site) => Vendors.TryGetValue(site, out var vendor) && vendor.Npc.Dialogue.IsDialogueInProgress;

        /// <summary>
        /// The first registration for a site wins. Choice stays null, because the menu vendor
        /// already owns its dialogue entry.
        /// </summary>
        internal static void RegisterMenuVendor(SiteDefinition site, NPC npc, DialogueHandler handler)
        {
            if (Vendors.ContainsKey(site)) return;
            Vendors[site] = new Vendor { Npc = npc, Handler = handler };
            Log(site.VendorNpcId + "'s menu entry serves the plan of " + site.Base.Id + ".");
        }

        /// <summary>
        /// Runs once a second for each non-menu site. A bound vendor only has its choice refreshed;
        /// otherwise the choice is added. When the NPC is absent, nothing is stored and binding
        /// tries again next second.
        /// </summary>
        private static void BindVendor(SiteDefinition site)
        {
            if (Vendors.TryGetValue(site, out Vendor existing)) { RefreshChoice(site, existing); return; }
            Vendor vendor = AddVendorChoice(site, Text.T(site.VendorLine), () => RequestPlan(site));
            if (vendor == null) return;
            RefreshChoice(site, vendor);
            Log(site.VendorNpcId + "'s dialogue extended with the construction plan.");
        }

        /// <summary>
        /// Once a second after load, it tracks when the loading screen cleared, shows a pending
        /// paused notice PausedNoticeDelay seconds later, and binds the missing-mods line on each
        /// listed NPC. NPCs still absent after VendorWarnAfter are warned about once.
        /// </summary>
        private static void TickMissingMods()
        {
            try
            {
                if (LoadManager.Instance?.IsGameLoaded != true || Time.unscaledTime < _nextBind) return;
                if (_loadedAt < 0f) _loadedAt = Time.unscaledTime;
                _nextBind = Time.unscaledTime + 1f;
                LoadingScreen loading = LoadingScreen.Instance;
                if (loading != null && loading.IsOpen) _screenClearAt = -1f;
                else if (_screenClearAt < 0f) _screenClearAt = Time.unscaledTime;
                if (_pausedNotice.Length > 0 && _screenClearAt >= 0f
                    && Time.unscaledTime - _screenClearAt >= PausedNoticeDelay) ShowPausedNotice();
                foreach ((string npcId, string containerId, string text) in NoticeVendors)
                {
                    if (NoticeBound.Contains(npcId)) continue;
                    if (MissingModsNotice.Bind(npcId, containerId, Text.T(text), MissingMods.Line, line =>
                        Log("The player asked for the expansion: " + line)))
                    { NoticeBound.Add(npcId); Log(npcId + "'s dialogue names the missing mods."); continue; }
                    if (Time.unscaledTime - _loadedAt > VendorWarnAfter && NoticeMissing.Add(npcId)) Warn(npcId + " is missing from this save; nobody names the missing mods.");
                }
            }
            catch (Exception error) { Contain("missing mods notice", error); }
        }

        // Goes out once the loading screen has cleared; stays if it could not show.
        private static void ShowPausedNotice()
        {
            if (!Notices.Send(_pausedNotice, MissingMods.Line, null, 15f, true)) return;
            Log("Construction notice shown: " + _pausedNotice + ": " + MissingMods.Line);
            if (_pausedNotice == Text.T("Construction paused, saving is off")) _saveWarningShown = true;
            _pausedNotice = "";
        }

        /// <summary>
        /// Returns null without a warning during the grace period when the NPC is absent. It
        /// registers a one-node container, looks it up by name among the handler's containers (the
        /// last match wins), and adds a choice at priority 55 that calls chosen. A missing
        /// controller, handler or container throws, and no vendor is stored.
        /// </summary>
        private static Vendor AddVendorChoice(SiteDefinition site, string line, Action chosen)
        {
            NPC npc = NPC.Get(site.VendorNpcId);
            if (npc == null)
            {
                if (Time.unscaledTime - _loadedAt > VendorWarnAfter && MissingVendors.Add(site)) Warn(site.VendorNpcId + " is missing from this save; the plan for " + site.Base.Id + " stays unavailable.");
                return null;
            }
            GameObject gameObject = npc.gameObject;
            DialogueController controller = gameObject.GetComponentInChildren<Il2CppScheduleOne.Dialogue.DialogueController>(true);
            DialogueHandler handler = gameObject.GetComponentInChildren<Il2CppScheduleOne.Dialogue.DialogueHandler>(true);
            if (controller == null || handler == null) throw new InvalidOperationException(site.VendorNpcId + " has no dialogue controller or handler.");
            npc.Dialogue.BuildAndRegisterContainer(site.VendorContainerId, builder => builder.AddNode("ENTRY", line, null));
            Conversation conversation = null;
            for (int i = 0; i < handler.dialogueContainers.Count; i++)
                if (handler.dialogueContainers[i].name == site.VendorContainerId) conversation = handler.dialogueContainers[i];
            if (conversation == null) throw new InvalidOperationException("S1API did not register the conversation " + site.VendorContainerId + ".");
            var choice = new DialogueController.DialogueChoice { Conversation = conversation, Priority = 55, onChoosen = new UnityEngine.Events.UnityEvent() };
            choice.onChoosen.AddListener((UnityEngine.Events.UnityAction)chosen);
            controller.AddDialogueChoice(choice, 55);
            var vendor = new Vendor { Npc = npc, Choice = choice, Handler = handler };
            Vendors[site] = vendor;
            return vendor;
        }

        /// <summary>
        /// The choice is enabled while the site is owned and its main upgrade is not complete.
        /// During construction it shows the progress wording instead of the request wording.
        /// </summary>
        private static void RefreshChoice(SiteDefinition site, Vendor vendor)
        {
            if (vendor.Choice == null) return;
            UpgradeStage stage = Engine.GetUpgrade(site.Base.Id, site.UpgradeId).Stage;
            vendor.Choice.Enabled = Owns(site) && !(stage == UpgradeStage.Complete);
            vendor.Choice.ChoiceText = Text.T(stage == UpgradeStage.Constructing ? site.ProgressChoice : site.RequestChoice);
        }

        /// <summary>
        /// Tells whether the handler belongs to the vendor of the plan being shown or requested. A
        /// standalone plan counts only a pending request. Native pointers are compared, so two
        /// managed wrappers of one Il2Cpp object match.
        /// </summary>
        internal static bool HoldsConversation(DialogueHandler handler)
        {
            SiteDefinition site = BuildPlan.Standalone ? _planRequest : BuildPlan.Site ?? _planRequest;
            return site != null && Vendors.TryGetValue(site, out Vendor vendor) && vendor.Handler.Pointer == handler.Pointer;
        }

        internal static void RequestPlan(SiteDefinition site) { _planRequest = site; _planRequestedAt = Time.unscaledTime; }

        /// <summary>
        /// Ownership means any owned property has the site's property code.
        /// </summary>
        internal static bool Owns(SiteDefinition site) => PropertyManager.GetOwnedProperties().Any(p => p.PropertyCode == site.Base.PropertyId);

        /// <summary>
        /// A blank key gives the first site. Then a base id or property id is matched without
        /// regard to case, and then a list index. For example, "1" gives Sites[1] unless some
        /// site's id or property id is "1". Anything else throws and lists the known sites.
        /// </summary>
        internal static SiteDefinition FindSite(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return Sites[0];
            SiteDefinition bySite = Sites.FirstOrDefault(s => string.Equals(s.Base.Id, key, StringComparison.OrdinalIgnoreCase) || string.Equals(s.Base.PropertyId, key, StringComparison.OrdinalIgnoreCase));
            if (bySite != null) return bySite;
            if (int.TryParse(key, out int index) && index >= 0 && index < Sites.Count) return Sites[index];
            throw new ArgumentException("Unknown site '" + key + "'. Known: " + string.Join(", ", Sites.Select((s, i) => i + "=" + s.Base.Id + " (" + s.Base.PropertyId + ")")) + ".");
        }

        /// <summary>
        /// Returns null to accept an order, or else the text of the reason. It checks the base,
        /// ownership and, for a story payment, the story step: a payment that opens at step 2 is
        /// refused while the upgrade is at step 1. Construction orders must also have no items and
        /// no owned vehicles in the way. Unlike Purchase, it does not outline anything.
        /// </summary>
        private static string ValidatePurchase(PurchaseCommand command)
        {
            SiteDefinition site = Sites.FirstOrDefault(s => s.Base.Id == command.BaseId);
            if (site == null) return "unknown-base";
            if (!Owns(site)) return Text.T(site.BuyFirst);
            SiteStory story = site.Stories.FirstOrDefault(s => s.Payment?.PermitId == command.UpgradeId);
            if (story != null && Engine.GetUpgrade(site.Base.Id, story.UpgradeId).StoryStep != story.Payment.OpenAt)
            { Log("Payment " + command.UpgradeId + " refused: the story of " + story.UpgradeId + " is not at step " + story.Payment.OpenAt + "."); return Text.T("This payment is not due."); }
            if (command.Kind != PurchaseKind.Construction) return null;
            BuildableItem[] blocking = BlockingItems(site, command.UpgradeId);
            if (blocking.Length != 0) return BlockedText(blocking);
            string[] vehicles = BlockingVehicles(site, command.UpgradeId);
            if (vehicles.Length != 0) { Log("Construction order refused, vehicles stand in the way: " + string.Join(", ", vehicles) + "."); return VehicleBlockedText(site, command.UpgradeId, vehicles); }
            return null;
        }

        // Owned vehicles inside the build's boxes.
        internal static string[] BlockingVehicles(SiteDefinition site, string upgradeId)
        {
            var owned = new Dictionary<IntPtr, string>();
            var strangers = new Dictionary<IntPtr, string>();
            foreach (Bounds box in site.VehicleClearOf(upgradeId))
            {
                Il2CppReferenceArray<Collider> found = Physics.OverlapBox(box.center, box.extents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < found.Length; i++)
                {
                    LandVehicle vehicle = found[i].GetComponentInParent<LandVehicle>();
                    if (vehicle == null) continue;
                    if (vehicle.IsPlayerOwned) owned[vehicle.Pointer] = vehicle.VehicleName;
                    else strangers[vehicle.Pointer] = vehicle.VehicleName;
                }
            }
            if (strangers.Count > 0) Log("Vehicle-clear check for " + site.Base.Id + "/" + upgradeId + ": ignored vehicles the player does not own: " + string.Join(", ", strangers.Values) + ".");
            // Equal names are grouped; two owned vehicles both named "Van" give the single entry
            // "Van (2)".
            return owned.Values.GroupBy(n => n).Select(g => g.Count() > 1 ? g.Key + " (" + g.Count() + ")" : g.Key).ToArray();
        }

        /// <summary>
        /// Uses the follow-up entry of the upgrade for the vehicle text.
        /// </summary>
        private static string VehicleBlockedText(SiteDefinition site, string upgradeId, string[] vehicles) =>
            Text.T(site.FollowUp(upgradeId).VehicleBlocked, Text.Items(string.Join("|", vehicles)));

        // The vendor of the upgrade texts its purchase line.
        private static void SayPurchaseLine(PurchaseCommand command)
        {
            if (command.Kind != PurchaseKind.Construction) return;
            SiteDefinition site = Sites.FirstOrDefault(s => s.Base.Id == command.BaseId);
            if (site == null) { Warn("No purchase line: the applied purchase names the unknown base " + command.BaseId + "."); return; }
            string upgradeId = command.UpgradeId;
            string line = site.FollowUp(upgradeId)?.PurchaseLine ?? "";
            if (line.Length == 0) return;
            string text = Text.T(line);
            try
            {
                NPC vendor = NPC.Get(site.VendorNpcId);
                if (vendor == null) { Warn("The vendor " + site.VendorNpcId + " is not in this save; the purchase line goes out as a notification."); Notices.Send(Text.T(site.PropertyName), text, null, 8f, false); return; }
                vendor.SendTextMessage(text, null, 1f, false);
                Log("Purchase line texted by " + site.VendorNpcId + ": " + text);
            }
            catch (Exception error) { Warn("The purchase line of " + upgradeId + " could not be sent: " + error); }
        }

        /// <summary>
        /// Resolves the site's active upgrade from the engine stages and from whether each upgrade
        /// is shown.
        /// </summary>
        internal static string ActiveUpgradeId(SiteDefinition site) =>
            site.ActiveUpgradeId(id => Engine.GetUpgrade(site.Base.Id, id).Stage, id => Shown(site, id));

        /// <summary>
        /// Visibility depends on the engine's discovered flag for the upgrade.
        /// </summary>
        internal static bool Shown(SiteDefinition site, string upgradeId) =>
            site.Shown(upgradeId, id => Engine.GetUpgrade(site.Base.Id, id).Discovered);

        /// <summary>
        /// The local player's order. It returns "" once the request is passed to Payments, or else
        /// the reason text. The checks run in order: failure, ownership, a client still without a
        /// snapshot, outlined blocking items, and then owned vehicles. Payments signals refusal
        /// with InvalidOperationException, and its message is returned as the reason.
        /// </summary>
        internal static string Purchase(SiteDefinition site, string upgradeId, PurchaseKind kind)
        {
            if (Failure.Length > 0) return Text.T("Construction paused because the expansion could not be applied.");
            if (!Owns(site)) return Text.T(site.BuyFirst);
            if (!NativeBus.IsHost && !_snapshotReceived) return Text.T("Waiting for the host's construction plan.");
            if (kind == PurchaseKind.Construction)
            {
                BuildableItem[] blocking = OutlineBlocking(site, upgradeId);
                if (blocking.Length > 0)
                { Log("Construction order refused, on the marked walls: " + BlockerNames(blocking) + "."); return BlockedText(blocking); }
                string[] vehicles = BlockingVehicles(site, upgradeId);
                if (vehicles.Length > 0)
                { Log("Construction order refused, vehicles stand in the way: " + string.Join(", ", vehicles) + "."); return VehicleBlockedText(site, upgradeId, vehicles); }
            }
            try { Payments.Request(kind, site.Base.Id, upgradeId); Log("Purchase requested: " + kind + " of " + site.Base.Id + "/" + upgradeId + "."); return ""; }
            catch (InvalidOperationException error) { Warn("Purchase refused: " + error.Message); return error.Message; }
        }

        // Undoes an unfinished build and refunds its price to the payer.
        internal static string Undo(SiteDefinition site, string upgradeId)
        {
            string key = site.Base.Id + "/" + upgradeId;
            if (Failure.Length > 0) { Warn("Undo of " + key + " refused: " + Failure); return Text.T("Construction paused because the expansion could not be applied."); }
            if (!NativeBus.IsHost) { Log("Undo of " + key + " refused: only the host undoes a build."); return Text.T("Only the host can undo a build."); }
            if (SkippedBuilds.Of(site, upgradeId).Count == 0) { Warn("Undo of " + key + " refused: the build stands complete."); return Text.T("This build stands complete."); }
            UndoResult result = Engine.Undo(site.Base.Id, upgradeId);
            if (!result.Applied) { Warn("Undo of " + key + " refused by the engine: " + result.Reason + "."); return Text.T("This build cannot be undone now."); }
            Log("Build undone: " + key + ", revision " + result.Revision + "; refunding " + result.Refund + " to " + (result.PayerId.Length > 0 ? result.PayerId : "the host") + ".");
            string toast = RefundUndo(key, result);
            SkippedBuilds.Forget(site, upgradeId);
            Changed();
            try { if (!Notices.Send("Based", toast, null, 8f, true)) Warn("Undo notice for " + key + " could not be shown."); }
            catch (Exception error) { Warn("Undo notice could not be shown: " + error.Message); }
            return toast;
        }

        // The local payer gets cash back; another player's refund goes to the online balance.
        private static string RefundUndo(string key, UndoResult result)
        {
            string money = "$" + result.Refund.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            if (result.Refund <= 0) { Log("Undo of " + key + " refunds nothing: no construction price was paid."); return Text.T("Build undone."); }
            try
            {
                if (result.PayerId.Length == 0 || result.PayerId == NativeBus.LocalPlayerId)
                {
                    float before = Money.GetCashBalance();
                    Money.ChangeCashBalance((float)result.Refund, true, true);
                    Log("Undo refund of " + result.Refund + " for " + key + " paid in cash: " + before + " -> " + Money.GetCashBalance() + ".");
                    return Text.T("Build undone, {0} refunded in cash.", money);
                }
                Money.CreateOnlineTransaction("Based refund", (float)result.Refund, 1f, key);
                Log("Undo refund of " + result.Refund + " for " + key + " paid to the online balance; the payer " + result.PayerId + " is another player.");
                return Text.T("Build undone, {0} refunded to the bank account.", money);
            }
            catch (Exception error) { Error("Undo refund of " + result.Refund + " for " + key + " to " + result.PayerId + " failed; the build is undone and the money is owed: " + error); return Text.T("Build undone, the refund of {0} failed.", money); }
        }

        private static string BlockedText(BuildableItem[] items) =>
            Text.T("Move {0} off the red walls.", Text.Items(BlockerNames(items)));

        /// <summary>
        /// Names are deduplicated and joined with "|"; Text.Items formats them.
        /// </summary>
        private static string BlockerNames(BuildableItem[] items) =>
            string.Join("|", items.Select(i => i.GetManagementName()).Distinct());

        // Placed items inside the marked boxes of an upgrade.
        internal static BuildableItem[] BlockingItems(SiteDefinition site) => BlockingItems(site, site.UpgradeId);

        /// <summary>
        /// Items are deduplicated by native pointer across overlapping boxes, and destroyed items
        /// are skipped. An upgrade without keep-clear boxes yields an empty array.
        /// </summary>
        internal static BuildableItem[] BlockingItems(SiteDefinition site, string upgradeId)
        {
            var found = new Dictionary<IntPtr, BuildableItem>();
            foreach (Bounds box in site.KeepClearOf(upgradeId))
            {
                Il2CppReferenceArray<Collider> hits = Physics.OverlapBox(box.center, box.extents, Quaternion.identity);
                for (int i = 0; i < hits.Length; i++)
                {
                    BuildableItem item = hits[i].GetComponentInParent<BuildableItem>();
                    if (item != null && !item.IsDestroyed) found[item.Pointer] = item;
                }
            }
            return found.Values.ToArray();
        }

        // Outlines the items that block an upgrade.
        internal static BuildableItem[] OutlineBlocking(SiteDefinition site, string upgradeId)
        {
            ClearOutlines();
            BuildableItem[] items = BlockingItems(site, upgradeId);
            foreach (BuildableItem item in items) { item.ShowOutline(Color.yellow); Outlined.Add(item); }
            return items;
        }

        internal static void ClearOutlines()
        {
            // Items destroyed since they were outlined are skipped but still dropped from the
            // list.
            foreach (BuildableItem item in Outlined) { if (item != null && !item.IsDestroyed) item.HideOutline(); }
            Outlined.Clear();
        }

        // Outlines the items in the way of a displayed plan; an empty id clears them.
        internal static void PlanShows(SiteDefinition site, string upgradeId)
        {
            if (upgradeId.Length == 0) { ClearOutlines(); return; }
            UpgradeState state = Engine.GetUpgrade(site.Base.Id, upgradeId);
            UpgradeStage stage = state.Stage;
            if (stage == UpgradeStage.RightsOwned || stage == UpgradeStage.Constructing
                || (stage == UpgradeStage.Discovered && upgradeId != site.UpgradeId && site.UpgradeOf(upgradeId).RightsPrice == 0))
            { OutlineBlocking(site, upgradeId); return; }
            ClearOutlines();
        }

        // Marks what to remove and clears a hold once nothing blocks, so the work can start without closing the screen.
        internal static void PlanOpened(SiteDefinition site, string upgradeId)
        {
            PlanShows(site, upgradeId);
            // Relies on PlanShows having outlined the blockers of the build under construction; an
            // empty Outlined list means nothing blocks it anymore.
            if (NativeBus.IsHost && HeldAt(site).Length > 0 && upgradeId.Length > 0 && upgradeId == Constructing(site) && Outlined.Count == 0)
                SetHeld(site, "");
        }

        // The warning carries the names to every client of the session.
        private static void SetHeld(SiteDefinition site, string items)
        {
            if (HeldAt(site) == items) return;
            if (items.Length > 0) _holds[site.Base.Id] = items;
            else _holds.Remove(site.Base.Id);
            Log(items.Length > 0 ? "Construction hold of " + site.Base.Id + " names: " + items + "." : "Construction hold of " + site.Base.Id + " cleared.");
            BroadcastSnapshot();
        }

        // Closes the plan and ends the vendor conversation it came from.
        internal static void EndPlan()
        {
            SiteDefinition site = BuildPlan.Site;
            bool remote = !BuildPlan.Standalone;
            BuildPlan.Close("the player closed it");
            if (remote && site != null && Vendors.TryGetValue(site, out Vendor vendor)) vendor.Npc.Dialogue.End();
        }

        /// <summary>
        /// With mods missing, the engine is left untouched. A save whose construction has started
        /// or finished sets Failure and the saving-off notice; a save with only paid rights sets a
        /// pause notice. Otherwise the state is restored, payments join the session, and the world
        /// is applied. ReceiveClient also calls this method with host snapshots.
        /// </summary>
        internal static void Restore(BasedState state)
        {
            if (MissingMods.Any)
            {
                if (state.Upgrades.Any(u => u.Stage == UpgradeStage.Constructing || u.Stage == UpgradeStage.Complete))
                {
                    Fail("loading Based save", new InvalidOperationException("Construction has started and required mods are missing. " + MissingMods.Line));
                    _pausedNotice = Text.T("Construction paused, saving is off");
                    return;
                }
                if (state.Upgrades.Any(u => u.Stage == UpgradeStage.RightsOwned || u.RightsPaid > 0 || u.ConstructionPaid > 0))
                { Log("Saved Based state has paid rights and no construction; it stays as it is until the required mods are back."); _pausedNotice = Text.T("Expansion paused"); }
                else Log("Saved Based state has no construction; it stays as it is until the required mods are back.");
                return;
            }
            Engine.RestoreState(state);
            Payments.SetSession(BasedSave.SaveId);
            _worldDirty = true;
            if (!ApplyWorld()) return;
            Log(WorldApplied() ? "Saved Based state and world restored before property objects." : "Saved Based state restored; world placement is pending.");
        }

        /// <summary>
        /// Host only, in Main, and with no failure. The cycle comes from the game's Sleep_Count
        /// variable. Morning runs after an advance attempt, even a failed one, but not after the
        /// early returns.
        /// </summary>
        private static void SleepEnded(int skippedMinutes)
        {
            if (!NativeBus.IsHost) { Log("Sleep ended; the host advances construction."); return; }
            if (!_main) { Log("Sleep ended outside the main scene; construction unchanged."); return; }
            if (Failure.Length > 0) { Warn("Sleep ended; construction unchanged because of an earlier failure: " + Failure); return; }
            try { AdvanceCycle(NightCycle((long)NetworkSingleton<VariableDatabase>.Instance.GetValue<float>("Sleep_Count"))); }
            catch (Exception error) { Fail("sleep transition", error); }
            Morning();
        }

        /// <summary>
        /// Example with the last cycle at 10. A count of 11 gives 11. Another end with 11 within
        /// SameSleepWindow gives 11 again. A count of 9 or 10 outside that window warns and gives
        /// 11.
        /// </summary>
        private static long NightCycle(long sleepCount)
        {
            bool sameSleep = sleepCount == _lastSleepCount && _lastSleepEndAt >= 0f && Time.unscaledTime - _lastSleepEndAt < SameSleepWindow;
            _lastSleepCount = sleepCount;
            _lastSleepEndAt = Time.unscaledTime;
            long last = Engine.ExportState().LastSleepCycle;
            if (sameSleep || sleepCount > last) return sleepCount;
            Warn("The game's sleep count " + sleepCount + " is not past the last construction cycle " + last + "; this night counts as cycle " + (last + 1) + ".");
            return last + 1;
        }

        // The trade opens once the night is done.
        private static void Morning()
        {
            try { MotelVance.SleepEnded(); } catch (Exception error) { Error("Mr. Vance's trade could not open after the sleep: " + error); }
        }

        /// <summary>
        /// Order: holds are computed and broadcast first, then the state before the night is kept,
        /// rain is taken and tonight's waiting secrets are read, unheld open builds may be delayed,
        /// and the engine advances with the held sites. If the world fails to apply, the old state
        /// is restored. Otherwise missed secrets are recorded, Changed saves and broadcasts,
        /// unlocks run, and litter drops for builds that finished tonight.
        /// </summary>
        private static void AdvanceCycle(long cycle)
        {
            var held = new HashSet<string>(StringComparer.Ordinal);
            foreach (SiteDefinition site in Sites)
            {
                string active = Constructing(site);
                string blockers = active == null ? "" : BlockerNames(BlockingItems(site, active));
                if (blockers.Length > 0) { Warn("Construction of " + site.Base.Id + " held in sleep cycle " + cycle + ": " + blockers + " stands on a marked wall."); held.Add(site.Base.Id); }
                SetHeld(site, blockers);
            }
            BasedState before = Engine.ExportState();
            List<(SiteDefinition site, string upgradeId)> finishedBefore = Finished();
            bool rained = NightRain.Take(out string source);
            List<(SiteDefinition, string)> secrets = Secrets.WaitingTonight();
            DelayForRain(cycle, rained, source, held);
            TransitionResult transition = Engine.AdvanceSleep(cycle, held);
            if (!transition.Applied) { Log("Sleep skipped: " + transition.Reason); return; }
            _worldDirty = true;
            if (!ApplyWorld())
            {
                // The failure stays set, so saving and construction sync stay off.
                Engine.RestoreState(before);
                // Restoring the earlier state only brings back the engine; Failure was set by the
                // failed ApplyWorld and stays.
                Warn("Sleep cycle " + cycle + " not applied; the world goes back to the state before the night.");
                _worldDirty = true;
                if (ApplyWorld()) Warn("World re-applied for the state before sleep cycle " + cycle + "; the failure stays set, so saving and construction sync stay off: " + Failure);
                else Warn("Re-applying the world for the state before sleep cycle " + cycle + " failed too; saving stays off.");
                return;
            }
            List<Action> discoveries = Secrets.RecordMissed(cycle, secrets, rained, source);
            Changed();
            foreach (Action unlock in discoveries) unlock();
            Log("Construction sleep cycle " + cycle + " applied; revision " + Engine.Revision + ".");
            foreach ((SiteDefinition site, string upgradeId) in Finished().Except(finishedBefore))
            {
                try { ConstructionLitter.Drop(site, upgradeId); }
                catch (Exception error) { Contain("construction litter for " + upgradeId, error); }
            }
        }

        // Open builds lose one night to rain, once each.
        private static void DelayForRain(long cycle, bool rained, string source, IReadOnlyCollection<string> held)
        {
            foreach (SiteDefinition site in Sites)
            {
                string openId = Constructing(site);
                if (openId == null) continue;
                string key = site.Base.Id + "/" + openId;
                if (held.Contains(site.Base.Id)) continue;
                if (Engine.GetUpgrade(site.Base.Id, openId).RainDelayed)
                { Log("No rain delay for " + key + " in sleep cycle " + cycle + ": rain already cost this build a night (rain " + (rained ? "seen" : "not seen") + ", " + source + ")."); continue; }
                if (!Engine.IsOpenToRain(site.Base.Id, openId))
                { Log("No rain delay for " + key + " in sleep cycle " + cycle + ": the build is not open to rain (rain " + (rained ? "seen" : "not seen") + ", " + source + ")."); continue; }
                if (!rained)
                { Log("No rain delay for " + key + " in sleep cycle " + cycle + ": no rain seen (" + source + ")."); continue; }
                TransitionResult delayed = Engine.DelayForRain(site.Base.Id, openId, cycle);
                if (delayed.Applied) Log("Construction of " + key + " delayed one night by rain in sleep cycle " + cycle + " (" + source + ").");
                else Warn("Rain delay of " + key + " in sleep cycle " + cycle + " refused: " + delayed.Reason + ".");
            }
        }

        /// <summary>
        /// The save is captured and a snapshot broadcast only when the world applies, so a failed
        /// apply changes neither.
        /// </summary>
        internal static void Changed() { _worldDirty = true; if (!ApplyWorld()) return; BasedSave.Capture(Engine.ExportState()); BroadcastSnapshot(); }

        /// <summary>
        /// Only peers that were sent a snapshot before are updated, and disconnected ones are
        /// dropped. The keys are copied first because SendSnapshot and Remove change the map inside
        /// the loop.
        /// </summary>
        private static void BroadcastSnapshot()
        {
            if (!NativeBus.IsHost) return;
            foreach (int peer in PeerSnapshots.Keys.ToArray())
            {
                try
                {
                    if (!InstanceFinder.ServerManager.Clients.ContainsKey(peer)) { PeerSnapshots.Remove(peer); continue; }
                    SendSnapshot(peer);
                }
                catch (Exception error) { Warn("Snapshot for peer " + peer + " failed: " + error.Message); }
            }
        }

        // The world state wanted for each target; a build under construction claims its target first.
        private static Dictionary<string, string> DesiredWorld()
        {
            var desired = new Dictionary<string, string>(StringComparer.Ordinal);
            var restoreTouched = new HashSet<string>(StringComparer.Ordinal);
            foreach (BaseDefinition definition in Engine.Definitions)
            {
                foreach (UpgradeDefinition upgrade in definition.Upgrades)
                {
                    foreach (UpgradeEffect effect in upgrade.Effects.Where(e => e.Kind == "world-state"))
                    {
                        UpgradeState state = Engine.GetUpgrade(definition.Id, upgrade.Id);
                        string phase = Engine.CurrentPhase(definition.Id, upgrade.Id);
                        string desiredState = state.Stage == UpgradeStage.Complete ? effect.StateId
                            : state.Stage == UpgradeStage.Constructing ? upgrade.ConstructionWorldState(phase) : "";
                        if (restoreTouched.Contains(effect.TargetId)) continue;
                        if (state.Stage == UpgradeStage.Constructing && desiredState.Length > 0) restoreTouched.Add(effect.TargetId);
                        if (desiredState.Length > 0 || !desired.ContainsKey(effect.TargetId)) desired[effect.TargetId] = desiredState;
                    }
                }
            }
            return desired;
        }

        /// <summary>
        /// Every target is tried even after one fails, so each failure reaches Fail, and Failure
        /// keeps the last. The dirty flag clears only when all states and the staff limits apply. A
        /// client whose failure came from world states clears it here and resumes sync.
        /// </summary>
        private static bool ApplyWorld()
        {
            var applied = new List<string>();
            bool failed = false;
            foreach (KeyValuePair<string, string> item in DesiredWorld())
            {
                if (!MapExpansionsApi.TrySetWorldState(item.Key, item.Value, out string error))
                { Fail(WorldStateFailure + item.Key + "/" + item.Value, new InvalidOperationException(error)); failed = true; continue; }
                applied.Add(item.Key + "/" + item.Value);
            }
            if (failed) return false;
            try { foreach (SiteDefinition site in Sites) StaffRoom.Apply(site); }
            catch (Exception error) { Fail("raising the employee limit", error); return false; }
            _worldDirty = false;
            if (!NativeBus.IsHost && Failure.StartsWith(WorldStateFailure, StringComparison.Ordinal)) { Log("World states applied after an earlier failure; construction sync resumes. Earlier: " + Failure); Failure = ""; }
            string summary = string.Join(",", applied);
            if (_lastWorld != summary) { _lastWorld = summary; Log("World states requested: " + summary); }
            return true;
        }

        /// <summary>
        /// A snapshot carries the save id, the revision, the engine's exported snapshot, a copy of
        /// the holds, and the first hold's names as HeldBy.
        /// </summary>
        private static string Snapshot() => Wire + JsonConvert.SerializeObject(new StatePacket { Kind = "snapshot", SaveId = BasedSave.SaveId, Revision = Engine.Revision, State = Engine.ExportSnapshot(), Holds = new Dictionary<string, string>(_holds, StringComparer.Ordinal), HeldBy = _holds.Values.FirstOrDefault() ?? "" });
        /// <summary>
        /// True when every target in the desired world reports itself applied by MapExpansions.
        /// </summary>
        private static bool WorldApplied() => DesiredWorld().Keys.All(MapExpansionsApi.IsWorldStateApplied);

        /// <summary>
        /// MapExpansions must agree to wait for this revision's ack before anything is recorded or
        /// sent; a refusal throws, which leaves the peer out of PeerSnapshots.
        /// </summary>
        private static void SendSnapshot(int peer)
        {
            if (!MapExpansionsApi.RequirePeerWorldStateAck(peer, Engine.Revision)) throw new InvalidOperationException("Could not guard world-state replication for peer " + peer);
            PeerSnapshots[peer] = BasedSave.SaveId + ":" + Engine.Revision;
            NativeBus.SendToPeer(peer, Snapshot());
        }

        /// <summary>
        /// A request is answered with a snapshot. Progress counts only when it matches the key last
        /// sent and is then passed on to MapExpansions' join progress. An ack for an older revision
        /// of the current save is ignored. A matching ack is confirmed; a mismatch throws and is
        /// warned about. Example: sent "A:7", then "A:6" is ignored and "A:7" is confirmed.
        /// </summary>
        private static void ReceiveHost(int peer, string payload)
        {
            if (!payload.StartsWith(Wire, StringComparison.Ordinal)) return;
            try
            {
                var packet = JsonConvert.DeserializeObject<StatePacket>(payload.Substring(Wire.Length)) ?? throw new InvalidOperationException("Empty state packet.");
                if (packet.Kind == "request") { SendSnapshot(peer); return; }
                if (packet.Kind == "progress")
                {
                    string progressKey = packet.SaveId + ":" + packet.Revision;
                    if (!PeerSnapshots.TryGetValue(peer, out string sent) || sent != progressKey) { Log("Snapshot progress ignored: peer " + peer + " reports " + progressKey + ", sent " + (sent ?? "nothing") + "."); return; }
                    if (!JoinProgress.Available) Log("Snapshot progress of peer " + peer + " not passed on: this MapExpansions has no join progress.");
                    else if (!JoinProgress.Report(peer, packet.Revision)) Log("Snapshot progress of peer " + peer + " for revision " + packet.Revision + " not taken by MapExpansions.");
                    return;
                }
                if (packet.Kind != "ack") return;
                if (packet.SaveId == BasedSave.SaveId && packet.Revision < Engine.Revision) { Log("Older snapshot acknowledgement ignored: revision " + packet.Revision + " after " + Engine.Revision + ", peer " + peer + "."); return; }
                string key = packet.SaveId + ":" + packet.Revision;
                if (!PeerSnapshots.TryGetValue(peer, out string expected) || expected != key) throw new InvalidOperationException("Snapshot acknowledgement does not match peer/session/revision.");
                if (!MapExpansionsApi.ConfirmPeerWorldStateAck(peer, packet.Revision)) throw new InvalidOperationException("MapExpansions rejected snapshot acknowledgement.");
            }
            catch (Exception error) { Warn("Rejected snapshot message from peer " + peer + ": " + error); }
        }

        /// <summary>
        /// Only a snapshot with a state and a save id is accepted, and after the first one older
        /// revisions are dropped. The session is adopted before Restore so that payments join the
        /// right save. Clearing _lastAck makes TickClientSync acknowledge again. Any error sets
        /// Failure, which stops client sync.
        /// </summary>
        private static void ReceiveClient(string payload)
        {
            if (NativeBus.IsHost || !payload.StartsWith(Wire, StringComparison.Ordinal)) return;
            try
            {
                var packet = JsonConvert.DeserializeObject<StatePacket>(payload.Substring(Wire.Length)) ?? throw new InvalidOperationException("Empty state packet.");
                if (packet.Kind != "snapshot" || packet.State == null || string.IsNullOrEmpty(packet.SaveId)) throw new InvalidOperationException("Invalid host snapshot.");
                if (_snapshotReceived && packet.State.Revision < Engine.Revision) { Log("Older host snapshot ignored: revision " + packet.State.Revision + " after " + Engine.Revision + "."); return; }
                BasedSave.AdoptSession(packet.SaveId);
                Restore(packet.State);
                // Holds are taken from the packet; when it has none, this starts empty.
                _holds = new Dictionary<string, string>(packet.Holds ?? new Dictionary<string, string>(), StringComparer.Ordinal);
                if (packet.Holds == null && packet.HeldBy.Length > 0)
                {
                    // Host from before per-site holds: the hold goes to the site under construction.
                    SiteDefinition building = Sites.FirstOrDefault(s => Constructing(s) != null);
                    if (building != null) _holds[building.Base.Id] = packet.HeldBy;
                }
                _snapshotReceived = true;
                _lastAck = "";
            }
            catch (Exception error) { Fail("host snapshot", error); }
        }

        /// <summary>
        /// Logs every blocked save but shows the notice only once per session. The text depends on
        /// whether mods are missing.
        /// </summary>
        internal static void WarnSaveBlocked()
        {
            Warn("Save blocked because the expansion is incomplete: " + Failure);
            if (_saveWarningShown) return;
            _saveWarningShown = true;
            try { if (MissingMods.Any) Notices.Send(Text.T("Construction paused, saving is off"), MissingMods.Line, null, 8f, false); else Notices.Send("Based", Text.T("Saving is off: the expansion could not be applied."), null, 8f, false); }
            catch (Exception error) { Warn("Save warning could not be shown: " + error.Message); }
        }

        internal static void Log(string message) => Instance.LoggerInstance.Msg("[Based] " + message);
        internal static void Warn(string message) => Instance.LoggerInstance.Warning("[Based] " + message);
        internal static void Error(string message) => Instance.LoggerInstance.Error("[Based] " + message);
        /// <summary>
        /// Logs each operation and message pair once and leaves Failure untouched, so only that
        /// piece stops working.
        /// </summary>
        private static void Contain(string operation, Exception error) { if (ContainedErrors.Add(operation + ":" + error.Message)) MelonLogger.Error("[Based] " + operation + " failed; saving stays on: " + error); }
        /// <summary>
        /// Always overwrites Failure, but logs only when the message changes, so a repeating
        /// failure does not flood the log.
        /// </summary>
        internal static void Fail(string operation, Exception error) { string message = operation + ": " + error.Message; if (Failure != message) MelonLogger.Error("[Based] " + message + "\n" + error); Failure = message; }
    }
}
