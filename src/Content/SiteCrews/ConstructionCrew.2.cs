/*
 * Runs one building upgrade's crew of NPC workers. It registers the worker definitions with
 * Personnel, attaches the bodies S1API spawns once their network spawn is confirmed, and then
 * drives each worker from Tick. Update stores the build stage and phase and resets every worker
 * when the stage, phase, upgrade or rain flag changes. On the server each worker walks between two
 * anchors per phase, hammers at a contact point in a swing-and-rest rhythm and takes staggered
 * breaks, one worker at a time. Clients only show the worker and play impact sounds from the
 * animation. Tick does nothing until Initialize has succeeded, and Cleanup disposes the workers
 * and resets the build state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using S1API.Entities;
using S1API.Entities.Dialogue;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Core.Equipping.Framework;
using Personnel;
using Personnel.Model;
using AvatarAppearance = Il2CppScheduleOne.AvatarFramework.AvatarLayer;
using BasedCore = Based.Core;
using Animator = UnityEngine.Animator;
using VanillaNpc = Il2CppScheduleOne.NPCs.NPC;
using VanillaEquippableData = Il2CppScheduleOne.Core.Equipping.Framework.EquippableData;

namespace Based.Content.SiteCrews;

// Runs the construction crew of a building upgrade. One instance per upgrade, owning its own Personnel workers.
internal abstract class ConstructionCrew : ISiteCrew
{
    /// <summary>
    /// Attached workers keyed by Personnel ID with ordinal comparison. There is at most one Worker
    /// per ID, and Attach replaces an entry whose body was destroyed.
    /// </summary>
    private readonly Dictionary<string, Worker> Workers = new Dictionary<string, Worker>(StringComparer.Ordinal);
    /// <summary>
    /// IDs seen but not yet network-spawned. Each entry holds the time first seen
    /// (realtimeSinceStartup), the last reason and whether the 20-second error was logged. An entry
    /// is removed when the spawn is confirmed or on Cleanup.
    /// </summary>
    private readonly Dictionary<string, (float time, string reason, bool reported)> PendingSpawns = new Dictionary<string, (float time, string reason, bool reported)>(StringComparer.Ordinal);
    /// <summary>
    /// The log sinks default to MelonLogger; Initialize replaces each with any non-null callback it
    /// receives.
    /// </summary>
    private Action<string> _info = MelonLoader.MelonLogger.Msg;
    private Action<string> _warn = MelonLoader.MelonLogger.Warning;
    /// <summary>
    /// The stage and phase from the last Update call; WorkingHours and the workers read them.
    /// </summary>
    private BasedCore.UpgradeStage _stage;
    private string _phase;
    protected string Upgrade { get; private set; } = "";
    /// <summary>
    /// The upgrade and rain values seen at the last Update, so Update can detect changes made by
    /// Follow and RainedOut between calls.
    /// </summary>
    private string _updatedUpgrade = "";
    private bool _rainedOut;
    private bool _updatedRain;
    /// <summary>
    /// Seconds of unscaled time between spawn scans.
    /// </summary>
    private const float SpawnScanInterval = 1f;
    /// <summary>
    /// Seconds between off-duty checks per worker.
    /// </summary>
    private const float IdleCheckInterval = 1f;
    /// <summary>
    /// Swing and rest lengths in seconds; TickRhythm picks each one uniformly between its min and
    /// max.
    /// </summary>
    private const float SwingMin = 2.5f;
    private const float SwingMax = 5f;
    private const float RestMin = 1.5f;
    private const float RestMax = 3.5f;
    /// <summary>
    /// Seconds a worker stays at one anchor, counted from the moment work starts there, before it
    /// walks to the other anchor.
    /// </summary>
    private const float StationMin = 10f;
    private const float StationMax = 18f;
    // Normalized animation time at which the hammer hits.
    internal static float HammerContact { get; set; } = 0.325f;
    // Drives the remote hammer-swing animation parameter.
    private static readonly int UseHammerParameter = Animator.StringToHash("UseHammer");
    /// <summary>
    /// The clip warning logged once; while it is non-null the warning is not repeated, until
    /// Cleanup clears it.
    /// </summary>
    private string _audioWarning;
    /// <summary>
    /// Cached hammer clips; null means they have not been looked up yet.
    /// </summary>
    private AudioClip[] _clips;
    /// <summary>
    /// Set only after every definition exists, so a failed Initialize leaves Tick idle and can be
    /// retried.
    /// </summary>
    private bool _initialized;
    private float _nextSpawnScan;

    protected abstract string Tag { get; }
    protected abstract string BaseId { get; }
    /// <summary>
    /// Names is read at the same index as Ids, so it needs at least as many entries. A worker's
    /// index is its position in Ids.
    /// </summary>
    protected abstract string[] Ids { get; }
    protected abstract string[] Names { get; }
    protected abstract UnityEngine.Vector3 SpawnPosition { get; }
    protected abstract bool Owns(PersonnelNpc npc);
    protected abstract NpcAppearance CreateAppearance(int index);
    /// <summary>
    /// Line, WorkPoint, ContactPoint and WantsHammer all take the worker index, the
    /// secondary-anchor flag and the current phase.
    /// </summary>
    protected abstract string Line(int index, string phase);
    protected abstract UnityEngine.Vector3 WorkPoint(int index, bool secondary, string phase);
    protected abstract UnityEngine.Vector3 ContactPoint(int index, bool secondary, string phase);
    protected abstract bool WantsHammer(int index, bool secondary, string phase);
    protected string Phase => _phase;
    protected virtual string Region => "Northtown";
    /// <summary>
    /// By default the crew works only in the Constructing stage with a non-null phase.
    /// </summary>
    protected virtual bool WorksOn(BasedCore.UpgradeStage stage, string phase) => stage == BasedCore.UpgradeStage.Constructing && phase != null;
    /// <summary>
    /// A subclass can keep a worker off duty in a phase; Tick then passes false to that worker and
    /// it hides.
    /// </summary>
    protected virtual bool OnJob(int index, string phase) => true;
    // The foreman carries the clipboard; the other workers grab items between swings.
    protected virtual int ForemanIndex => 0;
    /// <summary>
    /// A resource path that Equip receives when hammering starts; the value can differ per worker.
    /// </summary>
    protected virtual string Tool(int index) => "Avatar/Equippables/Hammer";
    protected virtual bool GrabsBetweenSwings(int index) => index != ForemanIndex;
    /// <summary>
    /// CurrentTime is compared as 24-hour clock time, from 800 inclusive to 1800 exclusive. The
    /// result is false when no TimeManager exists.
    /// </summary>
    protected bool WorkingHours => WorksOn(_stage, _phase)
        && TimeManager.InstanceExists
        && TimeManager.Instance.CurrentTime is >= 800 and < 1800;
    /// <summary>
    /// An unknown ID counts as not visible.
    /// </summary>
    protected bool IsVisible(string id) => Workers.TryGetValue(id, out Worker worker) && worker.Visible;
    public int ActiveCount => Workers.Values.Count(w => w.Visible);

    // Registers the crew's worker definitions with Personnel once.
    public void Initialize(Action<string> info, Action<string> warn)
    {
        // The callbacks are replaced on every call, even after initialization, so a later call can
        // redirect logging.
        if (info != null) _info = info;
        if (warn != null) _warn = warn;
        if (_initialized) return;
        for (int i = 0; i < Ids.Length; i++)
        {
            // IDs Personnel already knows are skipped, so a retry after a failed registration
            // registers only the rest.
            if (Personnel.API.TryGet(Ids[i], out _)) continue;
            // A physical NPC that is not auto-spawned, placed at SpawnPosition in Region, hidden
            // from contacts and the map, harmless and without conversation. A refused registration
            // throws before _initialized is set.
            if (!Personnel.API.Register(new NpcDef { Id = Ids[i], SaveId = Ids[i], Source = "Based", DisplayName = Names[i],
                Spawn = new NpcSpawn { Physical = true, Auto = false, Region = Region, Position = SpawnPosition },
                Contact = new NpcContact { Visible = false, MapMarker = false },
                Behavior = new NpcBehavior { Aggression = 0f, Conversation = "none", MaxHealth = 100f, Scale = 1f },
                Appearance = CreateAppearance(i) }))
                throw new InvalidOperationException("Based could not register worker definition " + Ids[i]);
        }
        _initialized = true;
        _info(Tag + ": " + Ids.Length + " stable Personnel definitions registered; S1API owns instantiation and networking");
    }

    // Sets the upgrade the crew works on.
    public void Follow(string upgrade) => Upgrade = upgrade;

    // Marks the site as rained out; the foreman's line changes.
    public void RainedOut(bool rainedOut) => _rainedOut = rainedOut;

    public void Update(BasedCore.UpgradeStage stage, string phase)
    {
        // Follow and RainedOut only set fields; their effect reaches the workers here, on the next
        // Update that sees a difference.
        bool changed = stage != _stage || phase != _phase || Upgrade != _updatedUpgrade
            || _rainedOut != _updatedRain;
        _stage = stage;
        _phase = phase;
        _updatedUpgrade = Upgrade;
        _updatedRain = _rainedOut;
        // Unchanged calls return early, so a per-frame Update does not interrupt work.
        if (!changed) return;
        foreach (var w in Workers.Values)
        {
            // The break ends first, then the work reset drops the hammer, clipboard and target,
            // then the dialogue is rebuilt with the new phase or rain line.
            w.EndBreak("the build stage changed");
            w.ResetWork();
            w.RefreshDialogue();
        }
        _info(Tag + ": state=" + stage + ", phase=" + (phase ?? "none")
            + (Upgrade.Length > 0 ? ", upgrade=" + Upgrade : ""));
    }

    public void Tick()
    {
        if (!_initialized) return;
        // Scans only while some worker is unattached or its body is gone. It uses unscaled time so
        // the scan keeps running when the game time scale is 0.
        if (Time.unscaledTime >= _nextSpawnScan && (Workers.Count < Ids.Length || Workers.Values.Any(w => w.Npc.gameObject == null)))
        {
            // The next scan time is set before scanning, so a scan that throws is not retried
            // until a second later.
            _nextSpawnScan = Time.unscaledTime + SpawnScanInterval;
            ScanForSpawnedWorkers();
        }
        // Evaluated once per tick; a worker works only when it is also on the job for the current
        // phase.
        bool workingHours = WorkingHours;
        foreach (var w in Workers.Values) w.Tick(workingHours && OnJob(w.Index, _phase));
    }

    // Attaches crew NPCs spawned by S1API once their native network spawn is confirmed; a spawn that stays unconfirmed is reported once.
    private void ScanForSpawnedWorkers()
    {
        foreach (S1API.Entities.NPC npc in S1API.Entities.NPC.All)
        {
            // Skips NPCs that are not this crew's Personnel NPCs, have no root, or are already
            // attached to a live body. A known ID whose body is gone passes, so the new body can
            // be reattached.
            if (npc is not PersonnelNpc worker || !Owns(worker) || worker.gameObject == null || (Workers.TryGetValue(worker.ID, out var known) && known.Npc.gameObject != null)) continue;
            if (NativeSpawnReady(worker, out string reason))
            {
                // Remove returns true only if the ID was pending, so the confirmation message
                // appears only after a wait was logged.
                if (PendingSpawns.Remove(worker.ID)) _info(Tag + ": " + worker.ID + " native network spawn confirmed");
                // A failed attach is logged and the NPC stays unattached; the next scan tries
                // again while the crew is short of workers.
                try { Attach(worker); }
                catch (Exception ex) { _warn(Tag + ": " + worker.ID + " could not be attached: " + ex.Message); }
            }
            else if (!PendingSpawns.TryGetValue(worker.ID, out var pending))
            {
                PendingSpawns.Add(worker.ID, (Time.realtimeSinceStartup, reason, false));
                _info(Tag + ": " + worker.ID + " awaiting native network spawn: " + reason);
            }
            else
            {
                // A changed reason is logged and stored, but the original time is kept, so the
                // 20-second clock does not restart.
                if (pending.reason != reason)
                {
                    _info(Tag + ": " + worker.ID + " native spawn wait changed: " + reason);
                    pending = (pending.time, reason, pending.reported);
                    PendingSpawns[worker.ID] = pending;
                }
                float waited = Time.realtimeSinceStartup - pending.time;
                // The reported flag keeps the error to one per ID. For example, an ID first seen
                // at 100.0 s gives waited=20.3 at 120.3 s, and the error is logged and flagged.
                if (!pending.reported && waited >= 20f)
                {
                    PendingSpawns[worker.ID] = (pending.time, reason, true);
                    MelonLoader.MelonLogger.Error(Tag + ": " + worker.ID + " native network spawn unconfirmed after " + waited.ToString("F1") + "s: " + reason
                        + "; S1API CustomNpcsReady=" + S1API.Entities.NPC.CustomNpcsReady
                        + ". Inspect the original S1API spawn error; Based has not spawned a replacement.");
                }
            }
        }
    }

    // True once the NPC root exists, its NetworkObject is spawned and the root is active.
    private static bool NativeSpawnReady(PersonnelNpc npc, out string reason)
    {
        // The checks run in order and the reason names the first that fails; a ready body gets an
        // empty reason.
        if (npc.gameObject == null) { reason = "root missing"; return false; }
        var networkObject = npc.gameObject.GetComponent<Il2CppFishNet.Object.NetworkObject>();
        if (networkObject == null) { reason = "NetworkObject missing"; return false; }
        if (!networkObject.IsSpawned)
        {
            reason = "NetworkObject.IsSpawned=false, rootActive=" + npc.gameObject.activeInHierarchy;
            return false;
        }
        if (!npc.gameObject.activeInHierarchy)
        {
            reason = "spawned root inactive";
            return false;
        }
        reason = "";
        return true;
    }

    private void Attach(PersonnelNpc npc)
    {
        // Readiness is checked again here because Attach throws rather than binding a body that is
        // not spawned yet; the scan catches the exception.
        if (!NativeSpawnReady(npc, out string spawnProblem))
            throw new InvalidOperationException("Cannot attach worker " + npc.ID + " before native network spawn: " + spawnProblem);
        if (Workers.TryGetValue(npc.ID, out Worker existing))
        {
            // The same body is already attached, so there is nothing to do.
            if (existing.Npc.gameObject == npc.gameObject) return;
            // Another live body already holds this ID: the new one is hidden, its colliders are
            // disabled and it is not tracked.
            if (existing.Npc.gameObject != null)
            {
                _warn(Tag + ": duplicate S1API identity " + npc.ID + "; second instance is hidden");
                npc.gameObject.GetComponent<VanillaNpc>()?.SetVisible(false, false);
                foreach (Collider collider in npc.gameObject.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                return;
            }
            // The old entry's body is gone; it is dropped so a fresh Worker binds to the new body.
            Workers.Remove(npc.ID);
        }
        // The index drives the name, appearance, start stagger and foreman role.
        int index = Array.IndexOf(Ids, npc.ID);
        if (index < 0) throw new InvalidOperationException("Unknown construction worker identity " + npc.ID);
        // The constructor throws on missing components or appearance resources, and then nothing
        // is added.
        var worker = new Worker(this, npc, index);
        Workers.Add(npc.ID, worker);
        // Only the foreman gets the tips bound, and a dialogue rebuild at each conversation start
        // keeps those tips current.
        if (index == ForemanIndex)
        {
            Based.Runtime.Tips.Bind(BaseId, npc);
            npc.Dialogue.OnConversationStart(worker.RefreshDialogue);
        }
        worker.RefreshDialogue();
        // _nextCheck is still 0, so the off-duty path runs at once and hides the worker until the
        // crew's Tick reports working hours.
        worker.Tick(false);
    }

    public void Cleanup()
    {
        // Each worker is disposed before the map is cleared. _initialized, the rain flags and the
        // scan time are kept, so Tick resumes scanning without another Initialize.
        foreach (var w in Workers.Values) w.Dispose();
        Workers.Clear();
        PendingSpawns.Clear();
        _clips = null;
        _audioWarning = null;
        // RightsMissing and a null phase make WorksOn false under the default rule, so workers
        // stay off duty until the next Update.
        _stage = BasedCore.UpgradeStage.RightsMissing;
        _phase = null;
        Upgrade = "";
        _updatedUpgrade = "";
    }

    // The loaded vanilla hammer impact clips; missing clips stay silent with one warning.
    private AudioClip[] Clips()
    {
        // The result is cached even when empty, so missing clips are not searched for again until
        // Cleanup clears the cache.
        if (_clips != null) return _clips;
        // Searches every loaded AudioClip for the exact names with suffixes 1 to 3; any that are
        // found are kept in that order.
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<AudioClip> loadedClips = Resources.FindObjectsOfTypeAll<AudioClip>();
        var found = new List<AudioClip>();
        for (int i = 1; i <= 3; i++)
        {
            string name = "Generic smooth hammer impact " + i;
            AudioClip clip = loadedClips.FirstOrDefault(c => c != null && c.name == name);
            if (clip != null) found.Add(clip);
        }
        _clips = found.ToArray();
        if (_clips.Length < 3 && _audioWarning == null)
        {
            _audioWarning = Tag + ": expected three loaded vanilla hammer impact clips, found " + _clips.Length
                + "; missing clips are not replaced";
            _warn(_audioWarning);
        }
        return _clips;
    }

    // One crew worker: walks between its work anchors, hammers there and takes breaks.
    private sealed class Worker
    {
        private readonly ConstructionCrew _crew;
        /// <summary>
        /// Each collider with its enabled state at construction; SetVisible re-enables only
        /// colliders that were enabled then.
        /// </summary>
        private readonly List<(Collider collider, bool enabled)> _colliders = new List<(Collider, bool)>();
        internal readonly PersonnelNpc Npc;
        private readonly VanillaNpc _native;
        private readonly int _index;
        private readonly AudioSource _audio;
        private readonly Animator _animator;
        private readonly NavMeshAgent _agent;
        /// <summary>
        /// The agent values from before any change; ResetWork and RestorePropertyAccess write them
        /// back.
        /// </summary>
        private readonly float _originalStoppingDistance;
        private readonly int _originalAreaMask;
        /// <summary>
        /// True while the PropertyInterior area is added to the agent's mask.
        /// </summary>
        private bool _jobPropertyAccess;
        /// <summary>
        /// True once the worker has been warped onto its anchor this workday. It is cleared off
        /// duty and when no path exists, so the next server pass warps the worker again.
        /// </summary>
        private bool _placed;
        /// <summary>
        /// _hammering means the tool is equipped through SetHammer; _swinging is the current rhythm
        /// phase.
        /// </summary>
        private bool _hammering;
        private bool _swinging;
        private bool _walking;
        /// <summary>
        /// Which of the worker's two anchors it is committed to.
        /// </summary>
        private bool _workAtSecondary;
        private bool _planEquipped;
        /// <summary>
        /// True while the worker stands at its anchor doing station work.
        /// </summary>
        private bool _stationWorking;
        /// <summary>
        /// True while the anchor and contact fields hold a committed target; ResetWork clears it.
        /// </summary>
        private bool _targetValid;
        /// <summary>
        /// An anchor to retry after a failed walk or after leaving the anchor. Null means the next
        /// walk goes to the other anchor.
        /// </summary>
        private bool? _pendingSecondary;
        /// <summary>
        /// The requested anchor comes from WorkPoint, the resolved anchor is its navmesh
        /// projection, and the contact point comes from ContactPoint.
        /// </summary>
        private Vector3 _requestedAnchor;
        private Vector3 _resolvedAnchor;
        private Vector3 _contact;
        /// <summary>
        /// Distances in metres. Arrival is tight (0.22 m) and leaving is looser (0.45 m), so small
        /// drift during work does not count as leaving.
        /// </summary>
        private const float WorkStoppingDistance = 0.15f;
        private const float ArrivalHorizontal = 0.22f;
        private const float ArrivalVertical = 0.2f;
        private const float LeaveHorizontal = 0.45f;
        private const float FloorHeightTolerance = 0.2f;
        /// <summary>
        /// Time.time of the next decision: a walk deadline (15 s), the end of the station stay, or
        /// a retry delay, depending on state.
        /// </summary>
        private float _nextAction;
        /// <summary>
        /// Throttles the server pass to 0.12 s and the off-duty pass to IdleCheckInterval.
        /// </summary>
        private float _nextCheck;
        /// <summary>
        /// Station work begins 0.55 s after arrival.
        /// </summary>
        private float _workStartsAt;
        private float _rhythmSwitch;
        /// <summary>
        /// The last sampled normalized animation time; -1 means no sample. _hammerLayer -1 means
        /// the layer is not known.
        /// </summary>
        private float _previousNormalized = -1f;
        private int _hammerLayer = -1;
        /// <summary>
        /// Counts hits to rotate through the clips and pitches.
        /// </summary>
        private int _soundIndex;

        private int _nextBreak = -1; // game minute the next break starts; -1 is unplanned
        private int _breakEnds = -1; // game minute the break ends; -1 is working
        private const int BreakFirstMin = 20; // first break 20-80 min after planning, staggered per worker
        private const int BreakFirstMax = 80;
        private const int BreakMin = 5; // break lengths
        private const int BreakMax = 10;
        private const int BreakJitter = 15; // next break 45-75 min after one ends
        private const int BreakDelay = 5; // a worker already breaking defers the next by this long
        /// <summary>
        /// The handle from Equip_Networked, or null when no cigarette is out.
        /// </summary>
        private IEquippedItemHandler _cigarette;
        /// <summary>
        /// Static, so all workers of all crews share the loaded data and the single missing-item
        /// warning.
        /// </summary>
        private static VanillaEquippableData _cigaretteData;
        private static bool _cigaretteMissing;

        private string _failure; // same problem twice logs once; recovery logs once
        /// <summary>
        /// Mirrors the last SetVisible call and starts true, so the first SetVisible(false) also
        /// disables the colliders.
        /// </summary>
        internal bool Visible = true;

        internal int Index => _index;

        internal Worker(ConstructionCrew crew, PersonnelNpc npc, int index)
        {
            this._crew = crew;
            this.Npc = npc;
            this._index = index;
            // A missing vanilla NPC or navigation agent throws; Attach's caller logs the
            // exception.
            _native = npc.gameObject.GetComponent<VanillaNpc>();
            if (_native == null) throw new InvalidOperationException("Worker " + npc.ID + " has no vanilla NPC component");
            _agent = npc.gameObject.GetComponent<NavMeshAgent>();
            if (_agent == null) throw new InvalidOperationException("Worker " + npc.ID + " has no native navigation agent");
            // Captured before GrantPropertyAccess or a walk changes them.
            _originalStoppingDistance = _agent.stoppingDistance;
            _originalAreaMask = _agent.areaMask;
            ApplyAppearance();
            foreach (Collider collider in npc.gameObject.GetComponentsInChildren<Collider>(true))
                _colliders.Add((collider, collider.enabled));
            // A child 0.9 m up and 0.55 m in front of the root hosts the impact audio, heard fully
            // within 1 m and fading to 12 m. Dispose destroys this child.
            var contactPoint = new GameObject("Based.HammerContact");
            contactPoint.transform.SetParent(npc.gameObject.transform, false);
            contactPoint.transform.localPosition = new Vector3(0f, 0.9f, 0.55f);
            _audio = contactPoint.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.loop = false;
            _audio.spatialBlend = 1f;
            _audio.minDistance = 1f;
            _audio.maxDistance = 12f;
            _audio.volume = 0.14f;
            _audio.dopplerLevel = 0f;
            _animator = npc.gameObject.GetComponentInChildren<Animator>(true);
            // Starts are staggered by 2.35 s per index; for example, index 2 acts 4.7 s after
            // index 0.
            _nextAction = Time.time + index * 2.35f;
            OpenTalkAngle(crew, npc);
        }

        // Lifts the interaction angle limit so the worker can be talked to from every side.
        private static void OpenTalkAngle(ConstructionCrew crew, PersonnelNpc npc)
        {
            // Null when the NPC has no DialogueController or the controller has no interactable.
            var interactable = npc.gameObject.GetComponentInChildren<Il2CppScheduleOne.Dialogue.DialogueController>(true)?._interactable;
            if (interactable == null)
            {
                crew._warn(crew.Tag + ": " + npc.ID + " has no talk interaction; the angle limit stays.");
                return;
            }
            interactable.LimitInteractionAngle = false;
            interactable.Priority = 1;
            crew._info(crew.Tag + ": " + npc.ID + " can be talked to from every side.");
        }

        // Checks the definition's hair, face and accessory resources, then applies the appearance to the native avatar.
        private void ApplyAppearance()
        {
            // Every referenced resource is checked first, so a missing path throws with that path
            // before anything is applied.
            if (!Personnel.API.TryGet(Npc.ID, out NpcDef def) || def == null)
                throw new InvalidOperationException("Worker appearance definition missing: " + Npc.ID);
            var a = def.Appearance;
            if (Resources.Load<GameObject>(a.HairPath) == null)
                throw new InvalidOperationException("Worker hair resource missing: " + a.HairPath);
            foreach (NpcLayer layer in a.FaceLayers)
                if (Resources.Load<AvatarAppearance>(layer.Path) == null)
                    throw new InvalidOperationException("Worker face resource missing: " + layer.Path);
            foreach (NpcLayer layer in a.Accessories)
                if (Resources.Load<GameObject>(layer.Path) == null)
                    throw new InvalidOperationException("Worker accessory resource missing: " + layer.Path);
            if (!Personnel.API.ApplyAppearance(_native.Avatar, def))
                throw new InvalidOperationException("Worker appearance could not be applied: " + Npc.ID);
            _crew._info(_crew.Tag + ": " + Npc.ID + " appearance applied after native spawn, including saved workers; skin=" + a.SkinColor);
        }

        // Rebuilds the worker's dialogue; the foreman's includes the tips.
        internal void RefreshDialogue()
        {
            try
            {
                // Rain replaces only the foreman's line; other workers keep their phase line.
                bool blocked = _crew._rainedOut && _index == _crew.ForemanIndex;
                string line = Based.UI.Text.T(blocked ? "Rain soaked the site. One more night." : _crew.Line(_index, _crew._phase));
                // The container is registered under the same name on every call, and each rebuild
                // runs the builder again.
                Npc.Dialogue.BuildAndRegisterContainer("based_construction", builder =>
                {
                    // The foreman's container is built by Tips with the line; other workers get a
                    // single ENTRY node.
                    if (_index == _crew.ForemanIndex) Based.Runtime.Tips.Build(_crew.BaseId, builder, line);
                    else builder.AddNode("ENTRY", line, null);
                });
                // Both a refused binding and an exception go through Failure, so a repeated
                // problem is logged once.
                if (!Npc.Dialogue.UseContainerOnInteract("based_construction")) Failure("construction dialogue could not bind to interaction");
            }
            catch (Exception e) { Failure("construction dialogue failed: " + e.Message); }
        }

        /// <summary>
        /// Counts absolute game minutes: 1440 per elapsed day plus the minutes within the current
        /// day; day 2 adds 2880. Returns -1 without a TimeManager.
        /// </summary>
        private static int GameMinute()
        {
            if (!TimeManager.InstanceExists) return -1;
            var time = TimeManager.Instance;
            return time.ElapsedDays * 1440 + TimeManager.GetMinSumFrom24HourTime(time.CurrentTime);
        }

        /// <summary>
        /// The clock for log lines, zero-padded to four digits, or "?" without a TimeManager.
        /// </summary>
        private static string Clock() => TimeManager.InstanceExists ? TimeManager.Instance.CurrentTime.ToString("0000") : "?";

        internal bool OnBreak => _breakEnds >= 0;

        // True while this worker is on a break.
        private bool TickBreak()
        {
            int now = GameMinute();
            // Without a clock the break state stays as it is.
            if (now < 0) return OnBreak;
            // A clock that went backwards can leave a break end or the next break far ahead. Such a stale break is over; the plan starts over.
            if (OnBreak && _breakEnds - now > BreakMax)
            {
                _crew._info(_crew.Tag + ": " + Npc.ID + " break ends " + (_breakEnds - now) + " game minutes ahead; the clock went back.");
                EndBreak("the clock went back");
                _nextBreak = -1;
                return false;
            }
            // The farthest a plan can honestly reach is a first plan (up to 80 + 17 per index) or
            // 60 + 15 after a break. For index 1 the limit is 80 + 17 + 60 + 15 = 172 minutes.
            if (_nextBreak - now > BreakFirstMax + _index * 17 + 60 + BreakJitter)
            {
                _crew._info(_crew.Tag + ": " + Npc.ID + " next break was " + (_nextBreak - now) + " game minutes ahead; the clock went back, the plan starts over.");
                _nextBreak = -1;
            }
            if (_nextBreak < 0)
            {
                // The first break comes 20 to 79 minutes ahead (integer Range excludes the max)
                // plus 17 per index; index 2 gives 54 to 113. A planning tick never starts a
                // break.
                _nextBreak = now + UnityEngine.Random.Range(BreakFirstMin, BreakFirstMax) + _index * 17;
                return false;
            }
            if (OnBreak)
            {
                if (now < _breakEnds) return true;
                EndBreak("the break is over");
                return false;
            }
            // No break starts mid-walk; it waits until the worker reaches its anchor or the walk
            // stops.
            if (now < _nextBreak || _walking) return false;
            // Only workers of this crew count.
            var others = _crew.Workers.Values
                .Where(w => !ReferenceEquals(w, this) && w.OnBreak)
                .ToArray();
            if (others.Length > 0)
            {
                // Only one worker breaks at a time.
                _nextBreak = now + BreakDelay;
                _crew._info(_crew.Tag + ": " + Npc.ID + " break waits " + BreakDelay + " game minutes; " + others[0].Npc.ID + " is on a break.");
                return false;
            }
            StartBreak(now);
            return true;
        }

        // Break start: stand still, stop hammering and let go of the tool, light the vanilla cigarette when the game has one.
        private void StartBreak(int now)
        {
            // ResetWork first drops the hammer and clipboard and stops movement.
            ResetWork();
            // The integer Range upper bound is exclusive, so breaks last 5 to 10 game minutes.
            int length = UnityEngine.Random.Range(BreakMin, BreakMax + 1);
            _breakEnds = now + length;
            var brand = Cigarette(_crew);
            try
            {
                // The cigarette is equipped only if its data loaded; an exception is logged and
                // the break goes on without one.
                if (brand != null)
                {
                    _cigarette = _native.Equip_Networked(brand);
                    _native.Avatar?.LookController?.OverrideIKWeight(0.3f);
                }
            }
            catch (Exception e)
            {
                _crew._warn(_crew.Tag + ": " + Npc.ID + " break without a cigarette: " + e.Message);
            }
            _crew._info(_crew.Tag + ": " + Npc.ID + " break starts at " + Clock() + " for " + length + " game minutes"
                + (_cigarette != null ? " with a cigarette" : "") + ".");
        }

        // Break end: cigarette away, next break at 60 ± 15 game minutes, the interrupted station activity resumes on the next pass.
        internal void EndBreak(string why)
        {
            // No-op when not on a break, so Update, Tick and Dispose can call it freely.
            if (!OnBreak) return;
            _breakEnds = -1;
            int now = GameMinute();
            // The next break comes 45 to 75 minutes ahead; with no clock it is -1, so TickBreak
            // plans again.
            _nextBreak = now < 0 ? -1 : now + 60 + UnityEngine.Random.Range(-BreakJitter, BreakJitter + 1);
            try
            {
                // Only the server unequips; a client just drops the handle.
                if (_cigarette != null && Il2CppFishNet.InstanceFinder.IsServer)
                {
                    _native.Unequip(_cigarette);
                    _native.Avatar?.LookController?.OverrideIKWeight(0.2f);
                }
            }
            catch (Exception e)
            {
                _crew._warn(_crew.Tag + ": " + Npc.ID + " cigarette not put away: " + e.Message);
            }
            _cigarette = null;
            // ResetWork cleared the station state, so the next server pass starts a walk at once.
            _nextAction = Time.time;
            _crew._info(_crew.Tag + ": " + Npc.ID + " break ends at " + Clock() + ": " + why + ".");
        }

        // Cigarette item loads straight from Resources; no registry entry needed.
        private static VanillaEquippableData Cigarette(ConstructionCrew crew)
        {
            // Once loaded, the data is reused. While it is missing each call retries the load, but
            // the warning is logged only once.
            if (_cigaretteData != null) return _cigaretteData;
            _cigaretteData = Resources.Load<VanillaEquippableData>("equippables/cigarette/Cigarette");
            if (_cigaretteData == null && !_cigaretteMissing)
            {
                _cigaretteMissing = true;
                crew._warn(crew.Tag + ": the vanilla cigarette is missing; workers take breaks without one.");
            }
            return _cigaretteData;
        }

        internal void Tick(bool working)
        {
            // No body or an inactive root: nothing to do.
            if (Npc.gameObject == null || !Npc.gameObject.activeInHierarchy) return;
            bool authority = Il2CppFishNet.InstanceFinder.IsServer;
            if (!working)
            {
                // The off-duty path runs at most once per IdleCheckInterval.
                if (Time.time < _nextCheck) return;
                _nextCheck = Time.time + IdleCheckInterval;
                // Work ended: a running break ends and the break plan starts over next workday.
                if (authority) EndBreak("work ended for the day");
                // Cleared on clients too, since the server plans breaks again on the next workday.
                _nextBreak = -1;
                // Reset only when something is active, so idle seconds do not keep stopping
                // movement or pushing _nextAction.
                if (_hammering || _walking || _stationWorking || _targetValid) ResetWork();
                RestorePropertyAccess();
                SetVisible(false);
                // Cleared so the first working pass warps the worker onto its anchor again.
                _placed = false;
                return;
            }
            // The server drives the work; clients only show the worker and play the hammer sounds.
            if (!authority)
            {
                SetVisible(true);
                PlayContactSound();
                return;
            }
            // Server decisions run at most every 0.12 s; between them only the sound is sampled.
            if (Time.time < _nextCheck)
            {
                PlayContactSound();
                return;
            }
            _nextCheck = Time.time + 0.12f;
            // While unconscious or in a conversation, work resets and waits at least 2 s. _placed
            // stays set, so the worker resumes from where it stands.
            if (!Npc.IsConscious || Npc.Dialogue.IsDialogueInProgress)
            {
                ResetWork();
                _nextAction = Time.time + 2f;
                return;
            }
            // Granted before the anchor is resolved, because TryResolveAnchor filters by the
            // agent's current mask.
            GrantPropertyAccess();
            // First pass: warp the hidden worker onto its resolved work anchor.
            if (!_placed)
            {
                Vector3 requested = _crew.WorkPoint(_index, _workAtSecondary, _crew._phase);
                // If resolution fails, the worker stays hidden and the next pass tries again;
                // Failure logs a repeated reason once.
                if (!TryResolveAnchor(requested, out Vector3 resolved, out string problem))
                {
                    Failure(problem);
                    SetVisible(false);
                    return;
                }
                Npc.Movement.Warp(resolved);
                CommitAnchor(_workAtSecondary, requested, resolved);
                _placed = true;
                // The stagger is applied again, so after placement the first walk starts 2.35 s
                // later per index.
                _nextAction = Time.time + _index * 2.35f;
            }
            SetVisible(true);
            if (TickBreak()) return; // colleagues keep working
            // The foreman carries the management clipboard.
            if (_index == _crew.ForemanIndex && !_planEquipped) { Equip("tools/managementclipboard/ManagementClipboard_AvatarEquippable"); _planEquipped = true; }
            if (_walking)
            {
                // Until arrival the worker waits up to the 15 s deadline. After that it stops,
                // remembers this anchor for a retry and pauses 8 s.
                if (!AtAssignedAnchor())
                {
                    if (Time.time > _nextAction)
                    {
                        Npc.Movement.Stop();
                        _walking = false;
                        _pendingSecondary = _workAtSecondary;
                        Failure("work anchor path did not arrive within 15 seconds");
                        _nextAction = Time.time + 8f;
                    }
                    return;
                }
                // On arrival the worker faces the contact point, starts work 0.55 s later and
                // stays 10 to 18 s.
                _walking = false;
                Npc.Movement.Stop();
                Npc.Movement.FacePoint(_contact);
                _stationWorking = true;
                _workStartsAt = Time.time + 0.55f;
                _nextAction = _workStartsAt + UnityEngine.Random.Range(StationMin, StationMax);
                // Every station starts with a swing of random length, so workers stay out of phase.
                _swinging = true;
                _rhythmSwitch = _workStartsAt + UnityEngine.Random.Range(SwingMin, SwingMax);
                // Logs recovery once if a failure had been logged.
                Recover();
            }
            else if (_stationWorking && LeftAssignedAnchor())
            {
                SetHammer(false);
                _stationWorking = false;
                _pendingSecondary = _workAtSecondary;
                _nextAction = Time.time;
                Failure("worker left its assigned work anchor; activity stopped");
            }
            else if (Time.time >= _nextAction)
            {
                SetHammer(false);
                _stationWorking = false;
                BeginWalk(_pendingSecondary ?? !_workAtSecondary);
            }
            // After the settle delay the hammer is out only while the subclass wants it and the
            // contact point is in reach. This is checked on every pass, so turning away puts the
            // hammer away.
            if (_stationWorking && Time.time >= _workStartsAt)
            {
                TickRhythm();
                SetHammer(_crew.WantsHammer(_index, _workAtSecondary, _crew._phase) && ContactInReach());
            }
            PlayContactSound();
        }

        // Alternates swinging and resting; the networked animation parameter follows while the hammer is out.
        private void TickRhythm()
        {
            if (Time.time < _rhythmSwitch) return;
            _swinging = !_swinging;
            // Swings last 2.5 to 5 s and rests 1.5 to 3.5 s.
            _rhythmSwitch = Time.time + (_swinging ? UnityEngine.Random.Range(SwingMin, SwingMax) : UnityEngine.Random.Range(RestMin, RestMax));
            // The animation bool follows only while the hammer is equipped; SetHammer sets it from
            // _swinging when equipping.
            if (_hammering)
            {
                _native.SetAnimationBool_Networked(null, "UseHammer", _swinging);
            }
            // By default every worker but the foreman plays GrabItem at the start of each rest.
            if (!_swinging && _crew.GrabsBetweenSwings(_index)) _native.SetAnimationTrigger_Networked(null, "GrabItem");
        }

        // Adds the PropertyInterior navigation area to the worker's area mask while on duty and checks that the write took.
        private void GrantPropertyAccess()
        {
            // Applied once per on-duty stretch; RestorePropertyAccess clears the flag.
            if (_jobPropertyAccess) return;
            int propertyArea = NavMesh.GetAreaFromName("PropertyInterior");
            // The area index must be 0 to 31 to have a bit in the 32-bit mask.
            if (propertyArea < 0 || propertyArea > 31)
            {
                throw new InvalidOperationException("Worker " + Npc.ID + " cannot start its property job: named PropertyInterior navigation area is missing");
            }
            // For example, an original mask of 1 with area 3 gives 1 | 8 = 9.
            int actualMask = _originalAreaMask | (1 << propertyArea);
            _agent.areaMask = actualMask;
            // The mask is read back; a value that did not stick throws rather than sending the
            // worker out with the wrong access.
            if (_agent.areaMask != actualMask)
            {
                throw new InvalidOperationException("Worker " + Npc.ID + " PropertyInterior access write was not acknowledged: required=" + actualMask + ", actual=" + _agent.areaMask);
            }
            _jobPropertyAccess = true;
            _crew._info(_crew.Tag + ": " + Npc.ID + " on-duty PropertyInterior access acknowledged: mask "
                + _originalAreaMask + " -> " + actualMask + ", named area=" + propertyArea);
        }

        private void RestorePropertyAccess()
        {
            if (!_jobPropertyAccess) return;
            // A destroyed agent compares equal to null in Unity; the flag is cleared without
            // writing.
            if (_agent == null)
            {
                _jobPropertyAccess = false;
                _crew._info(_crew.Tag + ": " + Npc.ID + " PropertyInterior access ended after native agent destruction");
                return;
            }
            _agent.areaMask = _originalAreaMask;
            if (_agent.areaMask != _originalAreaMask)
            {
                throw new InvalidOperationException("Worker " + Npc.ID + " original navigation mask restore was not acknowledged: required="
                    + _originalAreaMask + ", actual=" + _agent.areaMask);
            }
            _jobPropertyAccess = false;
            _crew._info(_crew.Tag + ": " + Npc.ID + " original navigation access restored and acknowledged: mask "
                + _originalAreaMask);
        }

        // Projects a work anchor onto the navigation surface; the projection may move it at most 0.2 m either way.
        private bool TryResolveAnchor(Vector3 requested, out Vector3 resolved, out string reason)
        {
            // Uses the agent's type and current mask, so interior anchors resolve only after
            // GrantPropertyAccess.
            var filter = new NavMeshQueryFilter { agentTypeID = _agent.agentTypeID, areaMask = _agent.areaMask };
            // The search radius is 0.6 m, but the hit is accepted only within 0.2 m vertically and
            // horizontally; a request at y=1.0 that hits at y=0.75 is rejected.
            if (!NavMesh.SamplePosition(requested, out NavMeshHit hit, 0.6f, filter))
            {
                resolved = default;
                reason = "no navigation surface within 0.6m of work anchor " + requested + " for worker agent/mask";
                return false;
            }
            resolved = hit.position;
            if (Mathf.Abs(requested.y - resolved.y) > FloorHeightTolerance
                || HorizontalDistance(requested, resolved) > FloorHeightTolerance)
            {
                reason = "work anchor projection exceeds 0.2m horizontally or " + FloorHeightTolerance + "m in height: " + requested;
                return false;
            }
            reason = "";
            return true;
        }

        private void BeginWalk(bool secondary)
        {
            // Set first so any failure below retries the same anchor.
            _pendingSecondary = secondary;
            Vector3 requested = _crew.WorkPoint(_index, secondary, _crew._phase);
            if (!TryResolveAnchor(requested, out Vector3 anchor, out string problem))
            {
                Failure(problem);
                // Resolution failed: retry in 8 s.
                _nextAction = Time.time + 8f;
                return;
            }
            var filter = new NavMeshQueryFilter
            {
                agentTypeID = _agent.agentTypeID,
                areaMask = _agent.areaMask
            };
            var path = new NavMeshPath();
            // The path must be complete from the current position; otherwise _placed is cleared,
            // so the worker is warped onto its anchor again after 8 s.
            if (!_agent.isOnNavMesh || !NavMesh.CalculatePath(Npc.Position, anchor, filter, path) || path.status != NavMeshPathStatus.PathComplete)
            {
                Failure("no complete path to work anchor " + requested + " for worker agent/mask; placing the worker again");
                _placed = false;
                _nextAction = Time.time + 8f;
                return;
            }
            // The anchor is committed only once a complete path exists.
            CommitAnchor(secondary, requested, anchor);
            _pendingSecondary = null;
            // The agent only follows a path that fully reaches the worker's own anchor.
            _agent.stoppingDistance = WorkStoppingDistance;
            _native.Movement.SetDestination(anchor, null, ArrivalHorizontal, 0.01f);
            // If the agent refuses the precomputed path, movement stops and the pending anchor is
            // retried after 8 s.
            if (!_agent.SetPath(path))
            {
                _native.Movement.Stop();
                Failure("work anchor path to " + requested + " was refused by the agent");
                _nextAction = Time.time + 8f;
                return;
            }
            _walking = true;
            // Tick checks this 15 s deadline while the worker is walking.
            _nextAction = Time.time + 15f;
        }

        /// <summary>
        /// All target fields are set together; _targetValid lets the arrival and leave checks use
        /// them.
        /// </summary>
        private void CommitAnchor(bool secondary, Vector3 requested, Vector3 resolved)
        {
            _workAtSecondary = secondary;
            _requestedAnchor = requested;
            _resolvedAnchor = resolved;
            _contact = _crew.ContactPoint(_index, secondary, _crew._phase);
            _targetValid = true;
        }

        /// <summary>
        /// Arrival needs the worker within 0.22 m horizontally and within 0.2 m of both the
        /// resolved and the requested heights.
        /// </summary>
        private bool AtAssignedAnchor() =>
            _targetValid
            && HorizontalDistance(Npc.Position, _resolvedAnchor) <= ArrivalHorizontal
            && Mathf.Abs(Npc.Position.y - _resolvedAnchor.y) <= ArrivalVertical
            && Mathf.Abs(Npc.Position.y - _requestedAnchor.y) <= ArrivalVertical;

        /// <summary>
        /// No committed target counts as having left.
        /// </summary>
        private bool LeftAssignedAnchor() =>
            !_targetValid
            || HorizontalDistance(Npc.Position, _resolvedAnchor) > LeaveHorizontal
            || Mathf.Abs(Npc.Position.y - _resolvedAnchor.y) > ArrivalVertical;

        private static float HorizontalDistance(Vector3 a, Vector3 b) =>
            Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        // The worker only hammers when the contact point is within reach and in front of it.
        private bool ContactInReach()
        {
            // The height is zeroed so the facing angle is measured in the horizontal plane.
            Vector3 toContact = _contact - Npc.Position;
            toContact.y = 0f;
            // In reach means within 0.85 m horizontally, with the contact 0.55 to 1.25 m above the
            // feet and within 20 degrees of facing.
            return HorizontalDistance(Npc.Position, _contact) <= 0.85f
                && Mathf.Abs(Npc.Position.y + 0.9f - _contact.y) <= 0.35f
                && Vector3.Angle(Npc.Transform.forward, toContact) <= 20f;
        }

        private void SetVisible(bool visible)
        {
            if (_native == null) return;
            // The native visibility is set whenever it differs; the colliders change only when the
            // Visible flag changes.
            if (_native.isVisible != visible) _native.SetVisible(visible, false);
            if (Visible == visible) return;
            Visible = visible;
            foreach ((Collider collider, bool original) in _colliders)
                if (collider != null) collider.enabled = visible && original;
        }

        private void SetHammer(bool enabled)
        {
            // No-op when already in the requested state.
            if (_hammering == enabled) return;
            if (!Il2CppFishNet.InstanceFinder.IsServer) return; // the host rebroadcasts equip and animation to remote clients
            _hammering = enabled;
            // An empty path unequips.
            Equip(enabled ? _crew.Tool(_index) : "");
            // The animation bool is on only during the swing phase of the rhythm.
            _native.SetAnimationBool_Networked(null, "UseHammer", enabled && _swinging);
            // Sound tracking restarts, so the next contact is detected from a fresh sample.
            _previousNormalized = -1f;
            _hammerLayer = -1;
            if (!enabled) _audio.Stop();
        }

        private void Equip(string path) { _native.SetEquippable_Client(null, path); }

        // True when the hammer clip plays on the layer with more than half its weight.
        private bool PlaysHammerClip(int layer)
        {
            // Checks the clips currently playing on the layer for one named UseHammer with more
            // than half weight.
            var clips = _animator.GetCurrentAnimatorClipInfo(layer);
            for (int i = 0; i < clips.Length; i++)
                if (clips[i].clip != null && clips[i].clip.name == "UseHammer" && clips[i].weight > 0.5f) return true;
            return false;
        }

        // Plays an impact sound each time the hammer animation passes its contact point.
        private void PlayContactSound()
        {
            // Runs on server and clients alike, keyed off the animator's UseHammer bool.
            if (!Visible || _animator == null) return;
            if (!_animator.GetBool(UseHammerParameter))
            {
                _hammerLayer = -1;
                _previousNormalized = -1f;
                return;
            }
            // The layer playing the hammer clip is found once and cached until that clip stops.
            if (_hammerLayer < 0)
            {
                for (int layer = 0; layer < _animator.layerCount; layer++)
                    if (PlaysHammerClip(layer)) { _hammerLayer = layer; break; }
                if (_hammerLayer < 0) return;
            }
            if (!PlaysHammerClip(_hammerLayer))
            {
                _hammerLayer = -1;
                _previousNormalized = -1f;
                return;
            }
            float normalized = _animator.GetCurrentAnimatorStateInfo(_hammerLayer).normalizedTime;
            if (_previousNormalized >= 0f)
            {
                // One hit per animation cycle, when the cycle crosses the contact point.
                float contact = Mathf.Clamp01(HammerContact);
                // Compares crossings of the contact point. With contact 0.325, previous 0.9 and
                // current 1.35: floor(0.575)=0 and floor(1.025)=1, so one hit plays. Several
                // missed cycles still yield one sound.
                int before = Mathf.FloorToInt(_previousNormalized - contact);
                if (Mathf.FloorToInt(normalized - contact) > before)
                {
                    AudioClip[] clips = _crew.Clips();
                    if (clips.Length > 0)
                    {
                        // Clips rotate round-robin and the pitch cycles 0.95, 1.00, 1.05 with the
                        // hit count; the first hit uses clip 0 at 0.95.
                        AudioClip clip = clips[_soundIndex++ % clips.Length];
                        _audio.pitch = 0.95f + ((_soundIndex - 1) % 3) * 0.05f;
                        _audio.PlayOneShot(clip);
                    }
                }
            }
            _previousNormalized = normalized;
        }

        internal void ResetWork()
        {
            if (Npc.gameObject == null) return;
            // Only the server changes the hammer, the clipboard and movement; clients only clear
            // their local state.
            if (Il2CppFishNet.InstanceFinder.IsServer)
            {
                SetHammer(false);
                if (_planEquipped) { Equip(""); _planEquipped = false; }
                Npc.Movement.Stop();
            }
            _walking = false;
            _stationWorking = false;
            _targetValid = false;
            _pendingSecondary = null;
            if (_agent != null) _agent.stoppingDistance = _originalStoppingDistance;
            _audio.Stop();
            // Pauses 1 s plus the per-index stagger; index 1 waits 3.35 s.
            _nextAction = Time.time + 1f + _index * 2.35f;
        }

        // Logs a problem once per distinct reason so the log shows state changes, not a per-tick mirror.
        private void Failure(string reason)
        {
            if (_failure == reason) return;
            // The stored reason is cleared only by Recover, which runs on arrival at an anchor;
            // after that the same reason logs again.
            _failure = reason;
            _crew._warn(_crew.Tag + ": " + Npc.ID + " phase=" + (_crew._phase ?? "none") + ": " + reason);
        }

        // The matching recovery line, once, after a problem was logged.
        private void Recover()
        {
            if (_failure == null) return;
            _crew._info(_crew.Tag + ": " + Npc.ID + " recovered from " + _failure);
            _failure = null;
        }

        // Ends a break, stops work, restores navigation access, hides the worker and removes the sound source.
        internal void Dispose()
        {
            if (Il2CppFishNet.InstanceFinder.IsServer) EndBreak("the crew was cleaned up");
            ResetWork();
            RestorePropertyAccess();
            SetVisible(false);
            // Destroys the contact child made in the constructor, together with its audio source.
            if (_audio != null) UnityEngine.Object.Destroy(_audio.gameObject);
        }
    }
}
