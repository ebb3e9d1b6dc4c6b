/*
 * Manages three construction-worker NPCs for Ming's expansion. Initialize registers their
 * Personnel definitions once. Each Tick, while any worker is unattached, it scans NPC.All at most
 * once per second and wraps every spawned MingWorkerNpc body in a Worker; it then computes one
 * on-duty flag and passes it to every Worker. Update stores the stage and phase that Tick reads,
 * and on any change it resets every worker and rebuilds its dialogue. The host drives movement,
 * equipment and animator parameters, while every peer toggles visibility and plays hammer contact
 * sounds from the replicated animator state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using MelonLoader;
using Personnel;
using Personnel.Model;
using S1API.Entities;
using S1API.Entities.Dialogue;
using UnityEngine;
using UnityEngine.AI;
using Based.Core;
using static Based.UI.Text;

namespace Based.Content.Ming;

// Personnel registers three stable workers for Ming's expansion site. Every spawned body waits
// until its NetworkObject is spawned, then applies its registered appearance and attaches.
// Work runs only while the expansion is under construction, between 8:00 and 18:00.
public static class MingWorkers
{
    /// <summary>
    /// These strings serve as both Personnel Id and SaveId. Their position in Ids gives each worker
    /// its index (0, 1, 2), and that index chooses its appearance, work points, contact points and
    /// hammer rule.
    /// </summary>
    public const string ForemanId = "based_ming_foreman";
    public const string CarpenterId = "based_ming_carpenter";
    public const string FitterId = "based_ming_fitter";

    /// <summary>
    /// Seconds of unscaled time between scans of NPC.All. Scans happen only while a worker is still
    /// unattached or its body is gone.
    /// </summary>
    private const float SpawnScanInterval = 1f;
    /// <summary>
    /// Off duty, each Worker rechecks only this often. On duty, the host rechecks every 0.12 s.
    /// </summary>
    private const float IdleCheckInterval = 1f;
    /// <summary>
    /// Set as the agent's stoppingDistance for each walk to an anchor. ResetWork puts back the
    /// value captured at construction.
    /// </summary>
    private const float WorkStoppingDistance = 0.15f;
    /// <summary>
    /// A worker has arrived when it is within 0.22 m horizontally and 0.2 m vertically of its
    /// anchor. The horizontal value is also passed to SetDestination as its tolerance.
    /// </summary>
    private const float ArrivalHorizontal = 0.22f, ArrivalVertical = 0.2f;
    /// <summary>
    /// Larger than ArrivalHorizontal, so the gap acts as hysteresis. A worker that stopped 0.2 m
    /// from its anchor counts as having left only past 0.45 m.
    /// </summary>
    private const float LeaveHorizontal = 0.45f;
    private const float FloorHeightTolerance = 0.2f;
    /// <summary>
    /// Lengths in seconds of a swing burst, a rest between bursts, and a whole stay at one work
    /// spot. Each value is drawn with UnityEngine.Random.Range.
    /// </summary>
    private const float SwingMin = 2.5f, SwingMax = 5.0f;
    private const float RestMin = 1.5f, RestMax = 3.5f;
    private const float StationMin = 10f, StationMax = 18f;
    /// <summary>
    /// Ids and Names are parallel arrays: Names[i] is the display name registered for Ids[i].
    /// </summary>
    private static readonly string[] Ids = { ForemanId, CarpenterId, FitterId };
    private static readonly string[] Names = { "Frank Mercer", "Joe Ellis", "Luis Moreno" };
    /// <summary>
    /// PlayContactSound reads the parameter through this hash. The host writes it by name through
    /// the networked setter.
    /// </summary>
    private static readonly int UseHammerParameter = Animator.StringToHash("UseHammer");
    /// <summary>
    /// Holds at most one Worker per Id. An entry whose body was destroyed stays until a later scan
    /// finds a new body and Attach replaces it.
    /// </summary>
    private static readonly Dictionary<string, Worker> Workers = new(StringComparer.Ordinal);
    /// <summary>
    /// For each Id still waiting on its network spawn, this holds when the wait was first seen
    /// (realtimeSinceStartup), the last logged reason, and whether the 20-second error has been
    /// logged.
    /// </summary>
    private static readonly Dictionary<string, (float Requested, string Reason, bool Reported)> PendingSpawns = new(StringComparer.Ordinal);
    /// <summary>
    /// These default to MelonLogger. Every Initialize call may replace them, including calls after
    /// registration is done.
    /// </summary>
    private static Action<string> _info = MelonLogger.Msg;
    private static Action<string> _warn = MelonLogger.Warning;
    /// <summary>
    /// Hold the last values passed to Update. Tick derives the on-duty flag from them, and Cleanup
    /// resets them.
    /// </summary>
    private static UpgradeStage _stage = UpgradeStage.RightsMissing;
    private static string? _phase;
    /// <summary>
    /// Stores the clip warning once it has been logged, so it is logged only once per clip cache.
    /// Cleanup clears both together.
    /// </summary>
    private static string? _audioWarning;
    /// <summary>
    /// Null means no search has been done yet. The result is cached even when it holds fewer than
    /// three clips.
    /// </summary>
    private static AudioClip[]? _clips;
    // Normalized time of the hammer contact within the UseHammer clip. Raise it when the
    // contact sound reads too early and lower it when it reads late.
    public static float HammerContactNormalizedTime { get; set; } = 0.325f;
    /// <summary>
    /// Guards Tick and prevents registering twice. Cleanup leaves it set, so the definitions stay
    /// registered and a later Tick simply rescans.
    /// </summary>
    private static bool _initialized;
    private static float _nextSpawnScan;
    /// <summary>
    /// Worker.Visible starts true, but the idle Tick that Attach runs hides a newly attached body
    /// at once. So this counts only workers shown during a shift.
    /// </summary>
    public static int ActiveCount => Workers.Values.Count(w => w.Visible);

    /// <summary>
    /// Registration skips any Id Personnel already knows. If Register fails it throws before
    /// _initialized is set, so a later call retries the remaining Ids.
    /// </summary>
    public static void Initialize(Action<string>? info = null, Action<string>? warn = null)
    {
        if (info != null) _info = info;
        if (warn != null) _warn = warn;
        if (_initialized) return;
        for (var i = 0; i < Ids.Length; i++)
        {
            // Personnel definition only. Its appearance and the worker component wait for a
            // spawned body because vanilla avatar and NetworkAnimator are network components.
            if (Personnel.API.TryGet(Ids[i], out _)) continue;
            // All three definitions share one spawn position at y -0.25, the same height WorkPoint
            // uses for every anchor.
            if (!Personnel.API.Register(new NpcDef
            {
                Id = Ids[i],
                SaveId = Ids[i],
                Source = "Based",
                DisplayName = Names[i],
                Spawn = new NpcSpawn
                {
                    Physical = true, Auto = false, Region = "Northtown",
                    Position = new Vector3(-63.949f, -0.25f, 140.19f)
                },
                // Visibility itself follows stage and shift state.
                Contact = new NpcContact { Visible = false, MapMarker = false },
                Behavior = new NpcBehavior { Aggression = 0f, Conversation = "none", MaxHealth = 100, Scale = 1.0f },
                Appearance = CreateAppearance(i)
            })) throw new InvalidOperationException($"Based could not register worker definition {Ids[i]}");
        }
        // Set only after every Id is known to Personnel.
        _initialized = true;
        _info("workers: three stable Personnel definitions registered; S1API owns instantiation and networking");
    }

    /// <summary>
    /// The index selects each variant: 0 gets balding hair, weight 0.63, height 1.02 and a T-shirt;
    /// 1 gets height 0.98 and overalls; any other index gets height 1.04 and a T-shirt. Colors
    /// follow the same chained checks.
    /// </summary>
    private static NpcAppearance CreateAppearance(int index)
    {
        var skin = index == 0 ? new Color(0.72f, 0.53f, 0.40f, 1f) : index == 1 ? new Color(0.79f, 0.59f, 0.43f, 1f) : new Color(0.56f, 0.39f, 0.28f, 1f);
        return new NpcAppearance
        {
            Gender = 0f, Height = index == 1 ? 0.98f : index == 0 ? 1.02f : 1.04f,
            Weight = index == 0 ? 0.63f : 0.5f, SkinColor = skin,
            LeftEyeLidColor = skin, RightEyeLidColor = skin,
            HairPath = index == 0 ? "Avatar/Hair/Balding/Balding" : "Avatar/Hair/BuzzCut/BuzzCut",
            HairColor = index == 0 ? new Color(0.24f, 0.2f, 0.17f, 1f) : new Color(0.15f, 0.11f, 0.08f, 1f),
            EyebrowScale = 1.05f, EyebrowThickness = 1.1f,
            LeftEyeTop = 0.55f, RightEyeTop = 0.55f, LeftEyeBottom = 0.08f, RightEyeBottom = 0.08f,
            PupilDilation = 0.6f,
            FaceLayers = new List<NpcLayer>{
                new() { Path = "Avatar/Layers/Face/Face_Neutral", Tint = Color.black },
                new() { Path = "Avatar/Layers/Face/FacialHair_Stubble", Tint = Color.black }
            },
            BodyLayers = new List<NpcLayer>
            {
                new() { Path = index == 1 ? "Avatar/Layers/Top/Overalls" : "Avatar/Layers/Top/T-Shirt", Tint = index == 0 ? new Color(0.62f, 0.39f, 0.14f, 1f) : index == 1 ? new Color(0.21f, 0.3f, 0.44f, 1f) : new Color(0.51f, 0.23f, 0.17f, 1f) },
                new() { Path = "Avatar/Layers/Bottom/Jeans", Tint = new Color(0.25f, 0.31f, 0.38f, 1f) }
            },
            Accessories = new List<NpcLayer>
            {
                new() { Path = "Avatar/Accessories/Feet/CombatBoots/CombatBoots", Tint = new Color(0.22f, 0.16f, 0.11f, 1f) }
            }
        };
    }

    /// <summary>
    /// Only a real change does any work. For example, moving from phase "frame" to "roof" resets
    /// every worker's activity and rebuilds its dialogue, while a repeated call with the same
    /// values returns immediately.
    /// </summary>
    public static void Update(UpgradeStage stage, string? phase)
    {
        var changed = stage != _stage || phase != _phase;
        _stage = stage; _phase = phase;
        if (!changed) return;
        foreach (var worker in Workers.Values)
        {
            // Reset runs before the dialogue rebuild, so a worker stops its current tool and route
            // before its next line is built.
            worker.ResetWork();
            worker.RefreshDialogue();
        }
        _info($"workers: state={stage}, phase={phase ?? "none"}");
    }

    public static void Tick()
    {
        if (!_initialized) return;
        // The scan stops once all three Ids are attached to live bodies. It runs at most once per second.
        if (Time.unscaledTime >= _nextSpawnScan && (Workers.Count < Ids.Length || Workers.Values.Any(w => w.Npc.gameObject == null)))
        {
            // The interval is counted from this scan, so a body that stays unready is rechecked
            // once per second.
            _nextSpawnScan = Time.unscaledTime + SpawnScanInterval;
            ScanForSpawnedWorkers();
        }
        // Without a TimeManager, time is 0, which is below 800, so no one works. The bounds 800
        // and 1800 stand for 8:00 and 18:00.
        var time = NetworkSingleton<TimeManager>.InstanceExists ? NetworkSingleton<TimeManager>.Instance.CurrentTime : 0;
        // One flag is shared by all workers each tick. A null phase keeps everyone off duty even
        // during Constructing.
        var working = _stage == UpgradeStage.Constructing && _phase != null && time >= 800 && time < 1800;
        foreach (var worker in Workers.Values) worker.Tick(working);
    }

    private static void ScanForSpawnedWorkers()
    {
        // An unsaved worker's S1API container id is zero until its native NetworkObject exists.
        // Wait for that authoritative spawned body: never clone an id, attach a model-only body,
        // or attach an already-destroyable root child of another NPC.
        foreach (var candidate in NPC.All)
        {
            // Skips any other NPC type, destroyed bodies, and Ids already attached to a live body.
            // A known Id whose body is gone falls through, so a new body can replace it.
            if (candidate is not MingWorkerNpc npc || npc.gameObject == null || (Workers.TryGetValue(npc.ID, out var known) && known.Npc.gameObject != null)) continue;
            if (!NativeSpawnReady(npc, out var reason))
            {
                if (!PendingSpawns.TryGetValue(npc.ID, out var pending))
                {
                    // The first failed check records the start time and logs the reason once.
                    PendingSpawns.Add(npc.ID, (Time.realtimeSinceStartup, reason, false));
                    _info($"workers: {npc.ID} awaiting native network spawn: {reason}");
                }
                else
                {
                    // A new reason is logged and stored, but the original start time is kept, so
                    // the 20-second limit counts from the first sighting.
                    if (pending.Reason != reason)
                    {
                        _info($"workers: {npc.ID} native spawn wait changed: {reason}");
                        pending = (pending.Requested, reason, pending.Reported);
                        PendingSpawns[npc.ID] = pending;
                    }
                    var elapsed = Time.realtimeSinceStartup - pending.Requested;
                    // Example: first seen at 100 s and still unready at 121 s gives an elapsed
                    // time of 21 ≥ 20. The error is logged once, Reported becomes true, and the
                    // wait goes on.
                    if (!pending.Reported && elapsed >= 20f)
                    {
                        PendingSpawns[npc.ID] = (pending.Requested, pending.Reason, true);
                        MelonLogger.Error($"workers: {npc.ID} native network spawn unconfirmed after {elapsed:F1}s: {reason}; S1API CustomNpcsReady={NPC.CustomNpcsReady}. Inspect the original S1API spawn error; Based has not spawned a replacement.");
                    }
                }
                continue;
            }
            // Remove returns true only if a wait was recorded, so a body that is ready on first
            // sight logs no confirmation.
            if (PendingSpawns.Remove(npc.ID)) _info($"workers: {npc.ID} native network spawn confirmed");
            // If Attach throws, it happens before Workers.Add, so the Id stays unattached and the
            // next scan, one second later, tries again.
            try { Attach(npc); }
            catch (Exception ex) { _warn($"workers: {npc.ID} could not be attached: {ex.Message}"); }
        }
    }

    /// <summary>
    /// The checks run in order, and reason names the first one that fails. Only a root that exists,
    /// has a spawned NetworkObject and is active in the hierarchy counts as ready.
    /// </summary>
    private static bool NativeSpawnReady(MingWorkerNpc npc, out string reason)
    {
        if (npc.gameObject == null) { reason = "root missing"; return false; }
        var network = npc.gameObject.GetComponent<Il2CppFishNet.Object.NetworkObject>();
        if (network == null) { reason = "NetworkObject missing"; return false; }
        if (!network.IsSpawned) { reason = $"NetworkObject.IsSpawned=false, rootActive={npc.gameObject.activeInHierarchy}"; return false; }
        if (!npc.gameObject.activeInHierarchy) { reason = "spawned root inactive"; return false; }
        reason = "";
        return true;
    }

    private static void Attach(MingWorkerNpc npc)
    {
        // Readiness is checked again here, so Attach keeps its own precondition whoever calls it.
        if (!NativeSpawnReady(npc, out var reason))
            throw new InvalidOperationException($"Cannot attach worker {npc.ID} before native network spawn: {reason}");
        if (Workers.TryGetValue(npc.ID, out var existing))
        {
            // Same body as the one already attached: nothing to do.
            if (existing.Npc.gameObject == npc.gameObject) return;
            // Never destroy an unknown S1API object that might be another mod's root parent.
            if (existing.Npc.gameObject != null)
            {
                _warn($"workers: duplicate S1API identity {npc.ID}; second instance is hidden");
                // The second body stays out of Workers and is only hidden, with all its colliders
                // turned off.
                npc.gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>()?.SetVisible(false, false);
                foreach (var collider in npc.gameObject.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                return;
            }
            // The old entry's body is gone, so the new body takes over its Id.
            Workers.Remove(npc.ID);
        }

        var index = Array.IndexOf(Ids, npc.ID);
        // Any MingWorkerNpc whose ID is not in Ids is refused, because its index would select no
        // work points.
        if (index < 0) throw new InvalidOperationException($"Unknown construction worker identity {npc.ID}");
        var worker = new Worker(npc, index);
        Workers.Add(npc.ID, worker);
        // Binds the construction dialogue, then runs one idle tick. Because _nextCheck starts at
        // 0, that tick hides the body right away until a shift shows it.
        worker.RefreshDialogue();
        worker.Tick(false);
    }

    /// <summary>
    /// Dispose restores each worker's navigation mask, hides its body and destroys its audio
    /// object. The spawn-scan timer and _initialized are kept, so the next Tick reattaches live
    /// bodies.
    /// </summary>
    public static void Cleanup()
    {
        foreach (var worker in Workers.Values) worker.Dispose();
        Workers.Clear();
        PendingSpawns.Clear();
        _clips = null; _audioWarning = null;
        _stage = UpgradeStage.RightsMissing;
        _phase = null;
    }

    /// <summary>
    /// This is evaluated again on every access, so it always reflects the current phase. Null or
    /// unknown phases get the default line.
    /// </summary>
    private static string ForemanLine => T(_phase switch
    {
        "breakthrough" => "We're opening the wall today. Stay behind the barrier.",
        "frame" => "Floor's in. Walls go up today.",
        "roof" => "Roof and finishing today. You can move in tomorrow.",
        _ => "Talk to Mrs. Ming about the expansion."
    });

    // Three vanilla hammer impacts rotate on each contact.
    private static AudioClip[] Clips()
    {
        if (_clips != null) return _clips;
        // Only clips already loaded at the first call are found. Because the result is cached,
        // clips that were missing stay missing until Cleanup clears the cache.
        var clips = Resources.FindObjectsOfTypeAll<AudioClip>();
        var matches = new List<AudioClip>();
        // Looks for clips numbered 1 to 3 in that order. Missing ones are skipped, so the array
        // can hold fewer than three.
        for (var i = 1; i <= 3; i++)
        {
            var name = $"Generic smooth hammer impact {i}";
            var c = clips.FirstOrDefault(candidate => candidate != null && candidate.name == name);
            if (c != null) matches.Add(c);
        }
        _clips = matches.ToArray();
        if (_clips.Length < 3 && _audioWarning == null)
            _warn(_audioWarning = $"workers: expected three loaded vanilla hammer impact clips, found {_clips.Length}; missing clips are not replaced");
        return _clips;
    }

    /// <summary>
    /// Wraps one attached body. _nextAction times each change of activity: place with a warp, walk
    /// to an anchor, work a station with alternating swing and rest, then walk to the other spot.
    /// Failed steps back off and retry the same spot.
    /// </summary>
    private sealed class Worker
    {
        internal readonly MingWorkerNpc Npc;
        private readonly Il2CppScheduleOne.NPCs.NPC _native;
        private readonly int _index;
        // Colliders of the body with their original enabled state.
        private readonly List<(Collider Collider, bool Enabled)> _colliders = new();
        private readonly AudioSource _audio;
        // hammer contact fires once per swing
        private float _previousNormalized = -1f;
        /// <summary>
        /// -1 means the animator layer playing UseHammer has not been found yet.
        /// </summary>
        private int _hammerLayer = -1;
        private readonly Animator? _animator;
        private readonly NavMeshAgent _agent;
        /// <summary>
        /// Both values are captured before any change and restored by ResetWork and
        /// RestorePropertyAccess.
        /// </summary>
        private readonly float _originalStoppingDistance;
        private readonly int _originalAreaMask;
        /// <summary>
        /// True while the agent's area mask includes PropertyInterior.
        /// </summary>
        private bool _jobPropertyAccess;
        private bool _placed, _hammering, _swinging, _walking, _workAtSecondary, _planEquipped, _stationWorking, _targetValid;
        /// <summary>
        /// The spot to retry after a failed or abandoned walk. Null means the next walk alternates
        /// to the other spot.
        /// </summary>
        private bool? _pendingSecondary;
        /// <summary>
        /// The requested anchor is the exact WorkPoint; the resolved anchor is its projection onto
        /// the navmesh. Arrival checks both.
        /// </summary>
        private Vector3 _requestedAnchor, _resolvedAnchor;
        private Vector3 _contact;
        /// <summary>
        /// All four are Time.time deadlines, so they pause with scaled time.
        /// </summary>
        private float _nextAction, _nextCheck, _workStartsAt, _rhythmSwitch;
        /// <summary>
        /// Counts contact sounds played. It picks the clip and the pitch in turn.
        /// </summary>
        private int _soundIndex;
        /// <summary>
        /// The last reason passed to Failure. An identical reason is not logged again until Recover
        /// clears it.
        /// </summary>
        private string? _failure;
        internal bool Visible = true;

        /// <summary>
        /// Throws if the native NPC or NavMeshAgent component is missing, or if ApplyAppearance
        /// fails. Attach catches the exception, and the body stays unattached.
        /// </summary>
        internal Worker(MingWorkerNpc npc, int index)
        {
            Npc = npc; _index = index;
            _native = npc.gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>()
                ?? throw new InvalidOperationException($"Worker {npc.ID} has no vanilla NPC component");
            _agent = npc.gameObject.GetComponent<NavMeshAgent>()
                ?? throw new InvalidOperationException($"Worker {npc.ID} has no native navigation agent");
            _originalStoppingDistance = _agent.stoppingDistance;
            _originalAreaMask = _agent.areaMask;
            ApplyAppearance();
            foreach (var collider in npc.gameObject.GetComponentsInChildren<Collider>(true))
            {
                // Colliders disabled beforehand stay disabled even after we restore visibility.
                _colliders.Add((collider, collider.enabled));
            }
            // The audio child sits 0.9 m up and 0.55 m in front of the body. With spatialBlend 1
            // and maxDistance 12, the contact sounds are fully 3D and fade out at 12 m.
            var contact = new GameObject("Based.HammerContact");
            contact.transform.SetParent(npc.gameObject.transform, false);
            contact.transform.localPosition = new Vector3(0f, 0.90f, 0.55f);
            _audio = contact.AddComponent<AudioSource>();
            _audio.playOnAwake = false; _audio.loop = false; _audio.spatialBlend = 1f;
            _audio.minDistance = 1f; _audio.maxDistance = 12f; _audio.volume = 0.14f;
            _audio.dopplerLevel = 0f;
            // May be null. In that case PlayContactSound returns at once, so this worker makes no
            // contact sounds.
            _animator = npc.gameObject.GetComponentInChildren<Animator>(true);
            // Staggers the first action: 0 s for the foreman, 2.35 s for the carpenter, 4.7 s for
            // the fitter.
            _nextAction = Time.time + (index * 2.35f);
            // Runs for every worker, not only the foreman.
            OpenTalkAngle(npc);
        }

        // The foreman stands behind the construction guard rail, so the vanilla talk angle
        // limit would refuse him from most sides.
        private static void OpenTalkAngle(MingWorkerNpc npc)
        {
            // The null-conditional covers a body with no DialogueController. In that case only a
            // warning is logged.
            var interactable = npc.gameObject.GetComponentInChildren<Il2CppScheduleOne.Dialogue.DialogueController>(true)?._interactable;
            if (interactable == null)
            {
                _warn($"workers: {npc.ID} has no talk interaction; the angle limit stays.");
                return;
            }
            interactable.LimitInteractionAngle = false;
            // Talking must win the raycast contest against nearby interactables at priority 0.
            interactable.Priority = 1;
            _info($"workers: {npc.ID} can be talked to from every side.");
        }

        // Once the native worker NetworkObject has spawned, apply the registered appearance to the
        // controlled body whether it was freshly created or loaded from an S1API save.
        private void ApplyAppearance()
        {
            // Every hair, face and accessory resource is loaded before anything is applied, so a
            // missing asset throws with its path and nothing is half-applied. Face layers load as
            // AvatarLayer; hair and accessories load as GameObject.
            if (!Personnel.API.TryGet(Npc.ID, out var definition) || definition == null)
                throw new InvalidOperationException($"Worker appearance definition missing: {Npc.ID}");
            var appearance = definition.Appearance;
            if (Resources.Load<GameObject>(appearance.HairPath) == null)
                throw new InvalidOperationException($"Worker hair resource missing: {appearance.HairPath}");
            foreach (var layer in appearance.FaceLayers)
                if (Resources.Load<AvatarLayer>(layer.Path) == null)
                    throw new InvalidOperationException($"Worker face resource missing: {layer.Path}");
            foreach (var layer in appearance.Accessories)
                if (Resources.Load<GameObject>(layer.Path) == null)
                    throw new InvalidOperationException($"Worker accessory resource missing: {layer.Path}");
            if (!Personnel.API.ApplyAppearance(_native.Avatar, definition))
                throw new InvalidOperationException($"Worker appearance could not be applied: {Npc.ID}");
            _info($"workers: {Npc.ID} appearance applied after native spawn, including saved workers; skin={appearance.SkinColor}");
        }

        internal void RefreshDialogue()
        {
            // one line per worker, no choices
            Npc.Dialogue.BuildAndRegisterContainer("based_construction", builder =>
            {
                // The foreman speaks ForemanLine. The other two share one line for "roof" and
                // another for every other phase.
                builder.AddNode("ENTRY", _index == 0 ? ForemanLine : T(_phase == "roof" ? "Just the last few fittings. Mind the tools." : "Keep the site clear, please."));
            });
            // Registration alone only HAS the dialogue; the container must be bound as the
            // default for the interaction
            if (!Npc.Dialogue.UseContainerOnInteract("based_construction"))
                Failure("construction dialogue could not bind to interaction");
        }

        internal void Tick(bool working)
        {
            // An inactive or destroyed body is skipped completely, including the idle cleanup.
            if (Npc.gameObject == null || !Npc.gameObject.activeInHierarchy) return;
            var host = InstanceFinder.IsServer;
            if (!working)
            {
                // Off duty, this runs once per IdleCheckInterval. It drops any activity, restores
                // the nav mask, hides the body, and clears _placed so the next shift starts with a
                // fresh warp.
                if (Time.time < _nextCheck) return;
                _nextCheck = Time.time + IdleCheckInterval;
                if (_hammering || _walking || _stationWorking || _targetValid) ResetWork();
                RestorePropertyAccess();
                SetVisible(false);
                _placed = false; return;
            }
            // Host owns NPC navigation and animation parameters. NetworkTransform and
            // NetworkAnimator replicate them; visibility and audio are local presentation.
            if (!host) { SetVisible(true); PlayContactSound(); return; }
            // The host's decisions run every 0.12 s, but the contact sound is sampled on every
            // call so that a swing's contact time is not skipped.
            if (Time.time < _nextCheck) { PlayContactSound(); return; }
            _nextCheck = Time.time + 0.12f;
            // An unconscious worker, or one in conversation, drops its activity and waits at least
            // 2 s before its next move.
            if (Npc.IsConscious == false || Npc.Dialogue.IsDialogueInProgress)
            {
                ResetWork(); _nextAction = Time.time + 2f; return;
            }
            // Must come before anchor resolution, because TryResolveAnchor and BeginWalk filter
            // the navmesh with the agent's current areaMask.
            GrantPropertyAccess();
            if (!_placed)
            {
                // Verify the native navmesh before the initial warp.
                var target = WorkPoint(_workAtSecondary);
                // On failure the body stays hidden, and placement is retried at the next 0.12 s
                // check.
                if (!TryResolveAnchor(target, out var resolved, out var reason)) { Failure(reason); SetVisible(false); return; }
                Npc.Movement.Warp(resolved); CommitAnchor(_workAtSecondary, target, resolved);
                // After the warp, the first walk is staggered by index again.
                _placed = true; _nextAction = Time.time + (_index * 2.35f);
            }
            SetVisible(true);
            // The foreman's clipboard is equipped once per cycle. ResetWork clears _planEquipped
            // so it is equipped again later.
            if (_index == 0 && !_planEquipped)
            {
                Equip("tools/managementclipboard/ManagementClipboard_AvatarEquippable");
                _planEquipped = true;
            }
            if (_walking)
            {
                if (!AtAssignedAnchor())
                {
                    if (Time.time > _nextAction)
                    {
                        // fail closed: hold the body still and re-choose its anchor
                        Npc.Movement.Stop(); _walking = false;
                        // Keeping the same spot makes the next BeginWalk retry it instead of
                        // alternating. The 8-second delay spaces out retries.
                        _pendingSecondary = _workAtSecondary;
                        Failure("work anchor path did not arrive within 15 seconds");
                        _nextAction = Time.time + 8f;
                    }
                    return;
                }
                // Arrival example: at t=100 the swinging starts at 100.55. The stay ends between
                // 110.55 and 118.55, and the first swing burst lasts 2.5 to 5 s after 100.55.
                _walking = false; Npc.Movement.Stop(); Npc.Movement.FacePoint(_contact);
                _stationWorking = true;
                _workStartsAt = Time.time + 0.55f;
                _nextAction = _workStartsAt + UnityEngine.Random.Range(StationMin, StationMax);
                _swinging = true; _rhythmSwitch = _workStartsAt + UnityEngine.Random.Range(SwingMin, SwingMax);
                // Logs a recovery only if a failure was recorded since the last one.
                Recover();
            }
            else if (_stationWorking && LeftAssignedAnchor())
            {
                // Drifting past LeaveHorizontal stops the hammer and sends the worker back to the
                // same spot at once.
                SetHammer(false); _stationWorking = false; _pendingSecondary = _workAtSecondary;
                _nextAction = Time.time; Failure("worker left its assigned work anchor; activity stopped");
            }
            else if (Time.time >= _nextAction)
            {
                SetHammer(false); _stationWorking = false;
                // Walks to the pending spot if there is one, otherwise to the opposite spot.
                // WorkPoint gives the foreman one point for both, so for him only the contact
                // point changes.
                BeginWalk(_pendingSecondary ?? !_workAtSecondary);
            }
            if (_stationWorking && Time.time >= _workStartsAt)
            {
                TickRhythm();
                // Checked again every 0.12 s, so the hammer comes out only while the phase rule
                // allows it and the contact surface is in reach and faced.
                SetHammer(WantsHammer() && ContactInReach());
            }
            PlayContactSound();
        }

        /// <summary>
        /// Flips between swing and rest at each deadline. Example: a swing ending at t=105 starts a
        /// rest of 1.5 to 3.5 s. The networked bool follows only while the hammer is out, and the
        /// carpenter and fitter trigger GrabItem at the start of each rest.
        /// </summary>
        private void TickRhythm()
        {
            if (Time.time < _rhythmSwitch) return;
            _swinging = !_swinging;
            _rhythmSwitch = Time.time + (_swinging ? UnityEngine.Random.Range(SwingMin, SwingMax) : UnityEngine.Random.Range(RestMin, RestMax));
            if (_hammering) _native.SetAnimationBool_Networked(null, "UseHammer", _swinging);
            if (!_swinging && _index != 0) _native.SetAnimationTrigger_Networked(null, "GrabItem");
        }

        /// <summary>
        /// GetAreaFromName gives -1 for an unknown name, and only areas 0 to 31 fit the 32-bit
        /// mask. Example: mask 1 with area 3 gives 1 | 8 = 9. The value is read back and any
        /// mismatch throws; nothing in this class catches it.
        /// </summary>
        private void GrantPropertyAccess()
        {
            if (_jobPropertyAccess) return;
            var propertyArea = NavMesh.GetAreaFromName("PropertyInterior");
            if (propertyArea < 0 || propertyArea > 31)
                throw new InvalidOperationException($"Worker {Npc.ID} cannot start its property job: named PropertyInterior navigation area is missing");
            // The original mask is widened, never replaced, so every other area stays walkable.
            var required = _originalAreaMask | (1 << propertyArea);
            // Granted per worker and only while on duty.
            _agent.areaMask = required;
            if (_agent.areaMask != required)
                throw new InvalidOperationException($"Worker {Npc.ID} PropertyInterior access write was not acknowledged: required={required}, actual={_agent.areaMask}");
            _jobPropertyAccess = true;
            _info($"workers: {Npc.ID} on-duty PropertyInterior access acknowledged: mask {_originalAreaMask} -> {required}, named area={propertyArea}");
        }

        private void RestorePropertyAccess()
        {
            if (!_jobPropertyAccess) return;
            // The vanilla agent may already have been destroyed during shutdown. Do not dereference
            // a destroyed native pointer; just clear the managed flag.
            if (_agent == null) { _jobPropertyAccess = false; _info($"workers: {Npc.ID} PropertyInterior access ended after native agent destruction"); return; }
            // Writes the original mask back and confirms it, as GrantPropertyAccess does for the
            // wider mask.
            _agent.areaMask = _originalAreaMask;
            if (_agent.areaMask != _originalAreaMask)
                throw new InvalidOperationException($"Worker {Npc.ID} original navigation mask restore was not acknowledged: required={_originalAreaMask}, actual={_agent.areaMask}");
            _jobPropertyAccess = false;
            _info($"workers: {Npc.ID} original navigation access restored and acknowledged: mask {_originalAreaMask}");
        }

        /// <summary>
        /// SamplePosition searches within 0.6 m, but any projection more than 0.2 m away
        /// horizontally or vertically is refused. Example: an anchor at y -0.25 over a surface at
        /// -0.5 differs by 0.25 m and is rejected.
        /// </summary>
        private bool TryResolveAnchor(Vector3 requested, out Vector3 resolved, out string reason)
        {
            var filter = new NavMeshQueryFilter { agentTypeID = _agent.agentTypeID, areaMask = _agent.areaMask };
            if (!NavMesh.SamplePosition(requested, out var hit, 0.6f, filter))
            {
                resolved = default; reason = $"no navigation surface within 0.6m of work anchor {requested} for worker agent/mask"; return false;
            }
            resolved = hit.position;
            if (HorizontalDistance(requested, resolved) > 0.2f || Mathf.Abs(requested.y - resolved.y) > 0.2f)
            {
                reason = $"work anchor projection exceeds 0.2m horizontally or {0.2f}m in height: {requested}"; return false;
            }
            reason = ""; return true;
        }

        private void BeginWalk(bool secondary)
        {
            // Recorded first, so every failure below retries this same spot after its 8-second
            // backoff.
            _pendingSecondary = secondary;
            // Exact intended point, never a nearby replacement; its resolved surface defines arrival.
            var intended = WorkPoint(secondary);
            if (!TryResolveAnchor(intended, out var resolved, out var reason))
            {
                Failure(reason); _nextAction = Time.time + 8f; return;
            }
            var filter = new NavMeshQueryFilter { agentTypeID = _agent.agentTypeID, areaMask = _agent.areaMask };
            var path = new NavMeshPath();
            if (!_agent.isOnNavMesh || !NavMesh.CalculatePath(Npc.Position, resolved, filter, path) || path.status != NavMeshPathStatus.PathComplete)
            { Failure($"no complete path to work anchor {intended} for worker agent/mask; placing the worker again"); _placed = false; _nextAction = Time.time + 8f; return; }
            CommitAnchor(secondary, intended, resolved); _pendingSecondary = null;
            _agent.stoppingDistance = WorkStoppingDistance;
            // The complete path check above is what makes the request honest. The 15-second
            // fail-closed timer stays.
            _native.Movement.SetDestination(resolved, null, ArrivalHorizontal, 0.01f);
            if (!_agent.SetPath(path))
            { _native.Movement.Stop(); Failure($"work anchor path to {intended} was refused by the agent"); _nextAction = Time.time + 8f; return; }
            // Starts the 15-second arrival deadline that the walking branch of Tick checks.
            _walking = true; _nextAction = Time.time + 15f;
        }

        /// <summary>
        /// Committing marks the target valid and derives the contact point from the chosen spot.
        /// </summary>
        private void CommitAnchor(bool secondary, Vector3 requested, Vector3 resolved)
        {
            _workAtSecondary = secondary; _requestedAnchor = requested;
            _resolvedAnchor = resolved;
            _contact = ContactPoint(secondary); _targetValid = true;
        }

        /// <summary>
        /// The height is checked against both the resolved and the requested anchor, so a body on a
        /// different floor never counts as arrived.
        /// </summary>
        private bool AtAssignedAnchor() =>
            _targetValid
            && HorizontalDistance(Npc.Position, _resolvedAnchor) <= ArrivalHorizontal
            && Mathf.Abs(Npc.Position.y - _resolvedAnchor.y) <= ArrivalVertical
            && Mathf.Abs(Npc.Position.y - _requestedAnchor.y) <= ArrivalVertical;

        /// <summary>
        /// An invalid target counts as left. Only the resolved anchor is checked here.
        /// </summary>
        private bool LeftAssignedAnchor() => !_targetValid || HorizontalDistance(Npc.Position, _resolvedAnchor) > LeaveHorizontal || Mathf.Abs(Npc.Position.y - _resolvedAnchor.y) > ArrivalVertical;

        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            // Ignores height: only x and z count.
            return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
        }

        // The foreman never touches a hammer. The carpenter skips it at his secondary spot during
        // the breakthrough, and the fitter skips it for the whole breakthrough.
        private bool WantsHammer() => (_index == 1 && (_phase != "breakthrough" || !_workAtSecondary)) || (_index == 2 && _phase != "breakthrough");

        // Require the worker to be near the expected surface and roughly face it.
        private bool ContactInReach()
        {
            // Example with the fitter at (-54.7, -0.25, 140.1) and contact (-54.1, 0.9, 140.1):
            // horizontal 0.6 ≤ 0.85, and hand height -0.25 + 0.9 = 0.65 is 0.25 ≤ 0.35 below the
            // contact. So he only has to face within 20°.
            var toContact = _contact - Npc.Position; toContact.y = 0f;
            return HorizontalDistance(Npc.Position, _contact) <= 0.85f
                && Mathf.Abs(Npc.Position.y + 0.9f - _contact.y) <= 0.35f
                && Vector3.Angle(Npc.Transform.forward, toContact) <= 20f;
        }

        private Vector3 WorkPoint(bool secondary)
        {
            // Every anchor uses the spawn height, so TryResolveAnchor's 0.2 m height check
            // compares against the floor at that level.
            const float npcY = -0.25f;
            if (_index == 0)
                return new Vector3(-57.5f, npcY, 143.2f);
            if (_index == 1)
                return secondary
                    ? new Vector3(-56.4f, npcY, 143.45f)
                    : new Vector3(-57.8f, npcY, 137.55f);
            return secondary
                ? new Vector3(-54.7f, npcY, 138.4f)
                : new Vector3(-54.7f, npcY, 140.1f);
        }

        private Vector3 ContactPoint(bool secondary)
        {
            var work = WorkPoint(secondary);
            // The foreman has one work point but two contact points, so each time he alternates he
            // turns to face a new place.
            if (_index == 0)
                return secondary
                    ? new Vector3(-58.85f, 0.1f, 144f)
                    : new Vector3(-57.5f, 0.45f, 142.4f);
            if (_index == 1)
            {
                // at the south spot: swing at the back panel
                if (work.z < 140f) return new Vector3(-57.8f, 0.45f, 136.95f);
                // At his north spot the carpenter's contact depends on the phase when the anchor
                // is committed. Update resets work on each phase change, so it is always
                // recommitted.
                return (_phase == "breakthrough")
                    ? new Vector3(-57.2f, 0.45f, 142.05f)
                    : new Vector3(-56.4f, 0.45f, 144.05f);
            }
            // The fitter faces 0.6 m east of either spot at height 0.9, keeping the spot's z.
            return new Vector3(-54.1f, 0.9f, work.z);
        }

        private void SetVisible(bool visible)
        {
            // Controlled NPC visibility first, then exact collider restoration for new/spawned bodies.
            if (_native == null) return;
            // Native visibility is corrected whenever it differs, even when Visible already
            // matches.
            if (_native.isVisible != visible) _native.SetVisible(visible, false);
            if (Visible == visible) return;
            Visible = visible;
            // Colliders change only when Visible flips. Each collider is enabled only if it is
            // being shown and was enabled at attach time.
            foreach (var (collider, original) in _colliders)
                if (collider != null) collider.enabled = visible && original;
        }

        private void SetHammer(bool enabled)
        {
            // Only the host acts, and only on a real change, so repeated calls from each 0.12 s
            // check do nothing.
            if (_hammering == enabled || !InstanceFinder.IsServer) return;
            _hammering = enabled;
            // tool, animator, contact-sound follow together
            Equip(enabled ? "Avatar/Equippables/Hammer" : "");
            // The bool is true only if the rhythm is in its swing half right now. Otherwise
            // TickRhythm sets it at the next flip.
            _native.SetAnimationBool_Networked(null, "UseHammer", enabled && _swinging);
            // Clears the sampled layer and time so the next swing is measured fresh.
            _previousNormalized = -1f; _hammerLayer = -1;
            if (!enabled) _audio.Stop();
        }

        private void Equip(string path)
        {
            // An empty path is passed by SetHammer and ResetWork to clear the held item.
            _native.SetEquippable_Client(null, path);
        }

        private bool PlaysHammerClip(int layer)
        {
            // Only reached after PlayContactSound has checked that _animator is not null.
            var clips = _animator!.GetCurrentAnimatorClipInfo(layer);
            for (var i = 0; i < clips.Length; i++)
                if (clips[i].clip != null && clips[i].clip.name == "UseHammer" && clips[i].weight > 0.5f)
                    return true;
            return false;
        }

        private void PlayContactSound()
        {
            if (!Visible || _animator == null) return;
            // Runs on every peer. With UseHammer off, the sampling state is dropped so the next
            // swing starts fresh.
            if (!_animator.GetBool(UseHammerParameter)) { _hammerLayer = -1; _previousNormalized = -1f; return; }
            // Resolve the swing layer once: searching per tick let a transitional layer replace
            // the hammer layer, whose normalized time then reset, which read as several contacts
            // per arc.
            if (_hammerLayer < 0)
            {
                for (var l = 0; l < _animator.layerCount; l++)
                {
                    if (PlaysHammerClip(l)) { _hammerLayer = l; break; }
                }
                if (_hammerLayer < 0) return;
            }
            else if (!PlaysHammerClip(_hammerLayer))
            {
                _hammerLayer = -1; _previousNormalized = -1f; return;
            }
            // Contact test example with contact 0.325: at prev 0.30, floor(-0.025) is -1; at now
            // 0.35, floor(0.025) is 0 > -1, so one sound plays. The looped time later crosses
            // 1.325 in the same way. A drop in time never plays a sound.
            var normalized = _animator.GetCurrentAnimatorStateInfo(_hammerLayer).normalizedTime;
            if (_previousNormalized >= 0f)
            {
                var contact = Mathf.Clamp01(HammerContactNormalizedTime);
                var before = Mathf.FloorToInt(_previousNormalized - contact);
                // once per swing, at the contact time; a multi-frame hitch fires on the next tick
                if (Mathf.FloorToInt(normalized - contact) > before)
                {
                    var clips = Clips();
                    if (clips.Length != 0)
                    {
                        // The clip index wraps to however many clips exist. Pitch still cycles
                        // through 0.95, 1.00 and 1.05 for sounds 1, 2 and 3 and then repeats.
                        var clip = clips[_soundIndex++ % clips.Length];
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
            // Only the host changes equipment and movement; every peer clears the local flags
            // below.
            if (InstanceFinder.IsServer)
            {
                SetHammer(false);
                if (_planEquipped)
                {
                    Equip("");
                    _planEquipped = false;
                }
                Npc.Movement.Stop();
            }
            // _placed is left as is, so after a reset during a shift the worker walks from where
            // it stands rather than warping.
            _walking = _stationWorking = _targetValid = false; _pendingSecondary = null;
            // A cancelled activity must not keep the short work stopping distance.
            if (_agent != null) _agent.stoppingDistance = _originalStoppingDistance;
            _audio.Stop();
            // Example: the carpenter waits 1 + 2.35 = 3.35 s before his next action.
            _nextAction = Time.time + 1f + (_index * 2.35f);
        }

        private void Failure(string reason)
        {
            // Consecutive identical reasons log once. Recover clears _failure, so the same reason
            // can log again after a success.
            if (_failure == reason) return;
            _failure = reason;
            _warn($"workers: {Npc.ID} phase={_phase ?? "none"}: {reason}");
        }

        private void Recover()
        {
            if (_failure == null) return;
            _info($"workers: {Npc.ID} recovered from {_failure}");
            _failure = null;
        }

        internal void Dispose()
        {
            // Resets first, while the agent still carries the work settings, then returns the
            // mask, hides the body and destroys the audio child object.
            ResetWork();
            // The S1API worker object outlives this cleanup; it must not keep property access.
            RestorePropertyAccess();
            SetVisible(false);
            if (_audio != null) UnityEngine.Object.Destroy(_audio.gameObject);
        }
    }
}
