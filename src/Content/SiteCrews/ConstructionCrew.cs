/*
 * Runs a construction crew on a property. The crew registers its Personnel worker definitions and
 * attaches each worker once its network object is spawned. On each Tick it decides, from the build
 * stage, the phase and the clock, whether the workers are on the job. The nested Worker drives one
 * NPC: on the server it warps the NPC onto a work anchor, walks it between two anchors, alternates
 * hammer swings and rests there, and schedules cigarette breaks on the game clock. Clients only
 * set visibility and play impact sounds timed from the hammer animation. Initialize must run
 * before Tick does anything, and Cleanup disposes the workers so a later run starts over.
 */
using Based.Core;
using Based.Runtime;
using Il2CppFishNet;
using Il2CppScheduleOne.Core.Equipping.Framework;
using Il2CppScheduleOne.DevUtilities;
using Personnel;
using Personnel.Model;
using S1API.Entities;
using S1API.Entities.Dialogue;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using AvatarFramework = Il2CppScheduleOne.AvatarFramework;

namespace Based.Content.SiteCrews;

/// <summary>
/// Base for a site's crew. A subclass supplies the worker identities and names, the spawn point,
/// two work anchors and contact points per worker and phase, the lines, and whether a worker
/// hammers; this class turns those answers into behaviour.
/// </summary>
internal abstract class ConstructionCrew : ISiteCrew
{
    /// <summary>
    /// Wraps one attached NPC. Movement, equipment and animation are driven from the server path of
    /// Tick, while the visibility and sound checks also run on clients. The crew holds at most one
    /// Worker per identity in Workers.
    /// </summary>
    private sealed class Worker
    {
        private readonly ConstructionCrew _crew;
        internal readonly PersonnelNpc Npc;
        private readonly Il2CppScheduleOne.NPCs.NPC _native;
        /// <summary>
        /// Every collider under the NPC, with the enabled state it had at attach time, so showing
        /// the worker restores that state instead of enabling colliders that were off.
        /// </summary>
        private readonly List<(Collider Collider, bool Enabled)> _colliders = [];
        private readonly int _index;
        private readonly AudioSource _audio;
        private readonly Animator _animator;
        private readonly NavMeshAgent _agent;
        /// <summary>
        /// Agent settings captured at attach; ResetWork and RestorePropertyAccess put them back
        /// after the job changes them.
        /// </summary>
        private readonly float _originalStoppingDistance;
        private readonly int _originalAreaMask;
        /// <summary>
        /// True while the agent's mask includes the PropertyInterior area; it guards against
        /// granting or restoring twice.
        /// </summary>
        private bool _jobPropertyAccess;
        /// <summary>
        /// Point the worker faces and whose reach and height gate the hammer; it is set with each
        /// committed anchor.
        /// </summary>
        private Vector3 _contact;
        /// <summary>
        /// Time.time of the next decision, and its meaning depends on the state: the walk deadline
        /// while walking, the end of the stay at a station, the retry time after a failure, or a
        /// staggered start after a reset.
        /// </summary>
        private float _nextAction;
        private float _nextCheck;
        /// <summary>
        /// Time.time after arrival from which the rhythm runs and the hammer may be shown.
        /// </summary>
        private float _workStartsAt;
        /// <summary>
        /// Time.time at which TickRhythm flips between swing and rest.
        /// </summary>
        private float _rhythmSwitch;
        private bool _placed;
        private bool _hammering;
        private bool _swinging;
        private bool _walking;
        /// <summary>
        /// Which of the two WorkPoint anchors the worker is assigned to; a normal move goes to the
        /// other one.
        /// </summary>
        private bool _workAtSecondary;
        /// <summary>
        /// True once an anchor is committed. ResetWork clears it, so arrival fails and leaving is
        /// reported until a new anchor is set.
        /// </summary>
        private bool _targetValid;
        /// <summary>
        /// Anchor to retry: it is set when a walk fails or the worker drifts off, so the next walk
        /// aims at the same anchor instead of switching; null means switch.
        /// </summary>
        private bool? _pendingSecondary;
        /// <summary>
        /// True while standing at a reached anchor; the rhythm and the hammer only run in this
        /// state.
        /// </summary>
        private bool _stationWorking;
        /// <summary>
        /// Foreman only: whether the clipboard has been put in hand since the last reset.
        /// </summary>
        private bool _planEquipped;
        /// <summary>
        /// Anchor as WorkPoint gave it and as projected onto the navmesh; the arrival check
        /// compares the height against both.
        /// </summary>
        private Vector3 _requestedAnchor;
        private Vector3 _resolvedAnchor;
        /// <summary>
        /// Walk tuning in metres. The agent stops 0.15 m short, and arrival needs 0.22 m
        /// horizontally and 0.20 m vertically. The worker only counts as having left beyond 0.45 m,
        /// so small drift after arrival does not end the station.
        /// </summary>
        private const float WorkStoppingDistance = 0.15f;
        private const float ArrivalHorizontal = 0.22f;
        private const float ArrivalVertical = 0.20f;
        private const float LeaveHorizontal = 0.45f;
        private const float FloorHeightTolerance = 0.20f;
        /// <summary>
        /// Path length of the current walk, kept for the timeout report.
        /// </summary>
        private float _walkLength;
        /// <summary>
        /// Animator normalized time seen on the previous sound check; -1 means no baseline yet, so
        /// that call only records the time.
        /// </summary>
        private float _previousNormalized = -1f;
        /// <summary>
        /// Running count of impacts; it picks the clip and the pitch in turn.
        /// </summary>
        private int _soundIndex;
        /// <summary>
        /// Seconds allowed for the current walk; it stays 15 until BeginWalk computes one.
        /// </summary>
        private float _walkLimit = 15f;
        /// <summary>
        /// Animator layer found playing the hammer clip; -1 means search again.
        /// </summary>
        private int _hammerLayer = -1;

        // Breaks. Each worker starts on its own minute; later breaks are
        // drawn from BreakJitter around the hour. Two workers never break
        // at the same time: the line waits.
        private const int BreakFirstMin = 20;
        /// <summary>
        /// Random.Range with int bounds excludes the maximum, so the first break falls 20 to 79
        /// minutes out, plus 17 per worker index. StartBreak adds 1 to BreakMax to get breaks of 5
        /// to 10 minutes.
        /// </summary>
        private const int BreakFirstMax = 80;
        private const int BreakMin = 5;
        private const int BreakMax = 10;
        private const int BreakJitter = 15;
        /// <summary>
        /// Minutes a due break is pushed back while another worker is on one.
        /// </summary>
        private const int BreakDelay = 5;
        /// <summary>
        /// Absolute game minute of the next break; -1 means no plan yet, and TickBreak then draws a
        /// first one.
        /// </summary>
        private int _nextBreak = -1;
        /// <summary>
        /// Absolute game minute at which the current break ends; -1 when not on a break, which is
        /// what OnBreak reads.
        /// </summary>
        private int _breakEnds = -1;
        /// <summary>
        /// Static, so shared by all workers and crews: the loaded cigarette, and a flag so that its
        /// absence is warned about only once.
        /// </summary>
        private static EquippableData _cigaretteData;
        private static bool _cigaretteMissing;
        /// <summary>
        /// Handle of the equipped cigarette, needed to unequip it when the break ends.
        /// </summary>
        private IEquippedItemHandler _cigarette;

        internal int Index => _index;

        /// <summary>
        /// Throws when the NPC lacks its native NPC component or navigation agent, or when its
        /// appearance cannot be applied. Attach lets the exception out before adding the worker, so
        /// the next spawn scan tries again.
        /// </summary>
        internal Worker(ConstructionCrew crew, PersonnelNpc npc, int index)
        {
            _crew = crew;
            Npc = npc;
            _index = index;
            _native = npc.gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>();
            if (_native == null)
                throw new InvalidOperationException($"Worker {npc.ID} has no vanilla NPC component");
            _agent = npc.gameObject.GetComponent<NavMeshAgent>();
            if (_agent == null)
                throw new InvalidOperationException($"Worker {npc.ID} has no native navigation agent");
            _originalStoppingDistance = _agent.stoppingDistance;
            _originalAreaMask = _agent.areaMask;
            ApplyAppearance();
            foreach (var collider in npc.gameObject.GetComponentsInChildren<Collider>(true))
                _colliders.Add((collider, collider.enabled));

            // Impact sounds come from a child object at a fixed local offset in front of the NPC:
            // a 3D source heard from 1 to 12 m, at low volume and without Doppler shift.
            var source = new GameObject("Based.HammerContact");
            source.transform.SetParent(npc.gameObject.transform, false);
            source.transform.localPosition = new Vector3(0f, 0.9f, 0.55f);
            _audio = source.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.loop = false;
            _audio.spatialBlend = 1f;
            _audio.minDistance = 1f;
            _audio.maxDistance = 12f;
            _audio.volume = 0.14f;
            _audio.dopplerLevel = 0f;
            _animator = npc.gameObject.GetComponentInChildren<Animator>(true);
            // Workers start 2.35 s apart by index so they do not move in step; for index 2 the
            // delay is 4.7 s.
            _nextAction = Time.time + index * 2.35f;
            OpenTalkAngle(crew, npc);
        }

        /// <summary>Anyone on the site may talk to the crew from every
        /// side: the talk interaction's angle limit is lifted per
        /// worker.</summary>
        private static void OpenTalkAngle(ConstructionCrew crew, PersonnelNpc npc)
        {
            // Takes the interactable of the first dialogue controller found, inactive children
            // included.
            var interactable = npc.gameObject.GetComponentInChildren<Il2CppScheduleOne.Dialogue.DialogueController>(true)?._interactable;
            if (interactable == null)
            {
                crew._warn($"{crew.Tag}: {npc.ID} has no talk interaction; the angle limit stays.");
                return;
            }

            interactable.LimitInteractionAngle = false;
            interactable.Priority = 1;
            crew._info($"{crew.Tag}: {npc.ID} can be talked to from every side.");
        }

        /// <summary>
        /// Checks that the hair, every face layer and every accessory resource loads before
        /// applying anything, so a missing asset fails the attach with the missing path in the
        /// message.
        /// </summary>
        private void ApplyAppearance()
        {
            if (!Personnel.API.TryGet(Npc.ID, out var definition) || definition == null)
                throw new InvalidOperationException($"Worker appearance definition missing: {Npc.ID}");
            var appearance = definition.Appearance;
            if (Resources.Load<GameObject>(appearance.HairPath) == null)
                throw new InvalidOperationException($"Worker hair resource missing: {appearance.HairPath}");
            foreach (var face in appearance.FaceLayers)
            {
                if (Resources.Load<AvatarFramework.AvatarLayer>(face.Path) == null)
                    throw new InvalidOperationException($"Worker face resource missing: {face.Path}");
            }
            foreach (var accessory in appearance.Accessories)
            {
                if (Resources.Load<GameObject>(accessory.Path) == null)
                    throw new InvalidOperationException($"Worker accessory resource missing: {accessory.Path}");
            }
            if (!Personnel.API.ApplyAppearance(_native.Avatar, definition))
                throw new InvalidOperationException($"Worker appearance could not be applied: {Npc.ID}");
            _crew._info($"{_crew.Tag}: {Npc.ID} appearance applied after native spawn, including saved workers; skin={appearance.SkinColor}");
        }

        /// <summary>The crew talks about the current phase: the foreman
        /// explains the plan, the rest say their own line. When the site
        /// is rained out, the foreman says so instead.</summary>
        internal void RefreshDialogue()
        {
            try
            {
                // Only the foreman switches to the rain line; the other workers keep their phase
                // line from Line.
                var rained = _crew._rainedOut && _index == _crew.ForemanIndex;
                var line = Based.UI.Text.T(rained ? "Rain soaked the site. One more night."
                    : _crew.Line(_index, _crew._phase));
                // The foreman's container is built by Tips around the line, and every other worker
                // gets a single ENTRY node. The same container name is used on every refresh.
                Npc.Dialogue.BuildAndRegisterContainer("based_construction", builder =>
                {
                    if (_index == _crew.ForemanIndex)
                        Tips.Build(_crew.BaseId, builder, line);
                    else
                        builder.AddNode("ENTRY", line);
                });
                // A failed bind or a thrown build goes through Failure as a non-transient reason,
                // so it is warned about at once.
                if (!Npc.Dialogue.UseContainerOnInteract("based_construction"))
                    Failure("construction dialogue could not bind to interaction");
            }
            catch (Exception ex)
            {
                Failure($"construction dialogue failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Absolute game minute, days times 1440 plus the minute of the day, so break times stay
        /// comparable across midnight; -1 when no time manager exists.
        /// </summary>
        private static int GameMinute()
        {
            if (!NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.InstanceExists)
                return -1;
            var time = NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
            return time.ElapsedDays * 1440 + Il2CppScheduleOne.GameTime.TimeManager.GetMinSumFrom24HourTime(time.CurrentTime);
        }

        /// <summary>
        /// Current clock as four digits for log lines, or ? without a time manager.
        /// </summary>
        private static string Clock()
            => NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.InstanceExists
                ? NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance.CurrentTime.ToString("0000")
                : "?";

        /// <summary>
        /// A break is in progress exactly when its end minute is set.
        /// </summary>
        internal bool OnBreak => _breakEnds >= 0;

        /// <summary>Returns true while the worker is on a break, so Tick
        /// neither hammers nor walks.</summary>
        private bool TickBreak()
        {
            // Without a clock nothing changes: a running break keeps blocking work, and no plan is
            // drawn.
            var minute = GameMinute();
            if (minute < 0)
                return OnBreak;
            // A reload puts the clock back; a break promised for next day
            // is a site that waits days for a cigarette.
            if (OnBreak && _breakEnds - minute > BreakMax)
            {
                _crew._info($"{_crew.Tag}: {Npc.ID} break ends {_breakEnds - minute} game minutes ahead; the clock went back.");
                EndBreak("the clock went back");
                _nextBreak = -1;
                return false;
            }
            // This limit is larger than any distance a plan can have (a first plan at most 79 plus
            // 17 per index, later ones at most 75, a delay 5), so only a clock that moved back
            // trips it. For index 1 the limit is 80 + 17 + 60 + 15 = 172 minutes.
            if (_nextBreak - minute > BreakFirstMax + _index * 17 + 60 + BreakJitter)
            {
                _crew._info($"{_crew.Tag}: {Npc.ID} next break was {_nextBreak - minute} game minutes ahead; the clock went back, the plan starts over.");
                _nextBreak = -1;
            }
            if (_nextBreak < 0)
            {
                // First plan after a reset. For example, index 1 at minute 600 with a draw of 30
                // gives 600 + 30 + 17 = 647. Returning false lets the worker go on working this
                // tick.
                _nextBreak = minute + UnityEngine.Random.Range(BreakFirstMin, BreakFirstMax) + _index * 17;
                return false;
            }
            if (OnBreak)
            {
                if (minute < _breakEnds)
                    return true;
                EndBreak("the break is over");
                return false;
            }
            // A due break waits while the worker is mid-walk, so it only starts at a station or
            // between walks.
            if (minute < _nextBreak || _walking)
                return false;

            // Looks at every other worker of this crew; if one is on a break, this worker asks
            // again 5 minutes later instead of starting.
            var onBreak = _crew.Workers.Values.Where(w => !ReferenceEquals(w, this) && w.OnBreak).ToArray();
            if (onBreak.Length > 0)
            {
                _nextBreak = minute + BreakDelay;
                _crew._info($"{_crew.Tag}: {Npc.ID} break waits {BreakDelay} game minutes; {onBreak[0].Npc.ID} is on a break.");
                return false;
            }
            StartBreak(minute);
            return true;
        }

        /// <summary>
        /// ResetWork runs first, so the hammer, the clipboard and the movement stop before the
        /// cigarette goes in hand.
        /// </summary>
        private void StartBreak(int now)
        {
            ResetWork();
            // Int Random.Range excludes the upper bound, hence the + 1, which gives 5 to 10
            // minutes.
            var minutes = UnityEngine.Random.Range(BreakMin, BreakMax + 1);
            _breakEnds = now + minutes;
            // A cigarette with the break, in hand.
            var data = Cigarette(_crew);
            try
            {
                if (data != null)
                {
                    // Only tried when the cigarette loaded. An exception leaves the break running
                    // without it, and the log line reports whether a cigarette was equipped.
                    _cigarette = _native.Equip_Networked(data);
                    _native.Avatar?.LookController?.OverrideIKWeight(0.3f);
                }
            }
            catch (Exception ex)
            {
                _crew._warn($"{_crew.Tag}: {Npc.ID} break without a cigarette: {ex.Message}");
            }
            _crew._info($"{_crew.Tag}: {Npc.ID} break starts at {Clock()} for {minutes} game minutes{(_cigarette != null ? " with a cigarette" : "")}.");
        }

        /// <summary>
        /// Does nothing when no break runs, so callers may call it unconditionally. It plans the
        /// next break from now, puts the cigarette away on the server and sets _nextAction to now
        /// so the worker resumes at once.
        /// </summary>
        internal void EndBreak(string why)
        {
            if (!OnBreak)
                return;
            _breakEnds = -1;
            var now = GameMinute();
            // Next break 45 to 75 minutes later; for example, a break ending at minute 700 with a
            // draw of -10 gives 750. With no clock the plan is dropped and TickBreak draws a first
            // one.
            _nextBreak = now < 0 ? -1 : now + 60 + UnityEngine.Random.Range(-BreakJitter, BreakJitter + 1);
            try
            {
                // Unequipping happens only on the server. _cigarette is cleared either way, so a
                // failed unequip is not retried.
                if (_cigarette != null && InstanceFinder.IsServer)
                {
                    _native.Unequip(_cigarette);
                    _native.Avatar?.LookController?.OverrideIKWeight(0.2f);
                }
            }
            catch (Exception ex)
            {
                _crew._warn($"{_crew.Tag}: {Npc.ID} cigarette not put away: {ex.Message}");
            }
            _cigarette = null;
            // StartBreak already ran ResetWork, so the next server tick finds no walk, no station
            // and no pending anchor, and it starts a walk to the other anchor right away.
            _nextAction = Time.time;
            _crew._info($"{_crew.Tag}: {Npc.ID} break ends at {Clock()}: {why}.");
        }

        /// <summary>
        /// The resource load is repeated on each call while the cigarette is missing; the warning
        /// is given only the first time.
        /// </summary>
        private static EquippableData Cigarette(ConstructionCrew crew)
        {
            if (_cigaretteData != null)
                return _cigaretteData;
            _cigaretteData = Resources.Load<EquippableData>("equippables/cigarette/Cigarette");
            if (_cigaretteData == null && !_cigaretteMissing)
            {
                _cigaretteMissing = true;
                crew._warn($"{crew.Tag}: the vanilla cigarette is missing; workers take breaks without one.");
            }
            return _cigaretteData;
        }

        /// <summary>working is the job on this map, decided by the crew.
        /// Dialogue in progress stops the work at once, and the anchor is
        /// resolved before the worker is placed.</summary>
        internal void Tick(bool working)
        {
            // A destroyed or deactivated NPC is skipped entirely and keeps its last state.
            if (Npc.gameObject == null || !Npc.gameObject.activeInHierarchy)
                return;
            var serverSide = InstanceFinder.IsServer;
            // Off duty, checked once per second. It ends any break on the server, drops the break
            // plan, stops work, gives back the original navigation mask and hides the NPC.
            // Clearing _placed makes the next shift start with a fresh warp onto the anchor.
            if (!working)
            {
                if (Time.time < _nextCheck)
                    return;
                _nextCheck = Time.time + 1f;
                if (serverSide)
                    EndBreak("work ended for the day");
                _nextBreak = -1;
                if (_hammering || _walking || _stationWorking || _targetValid)
                    ResetWork();
                RestorePropertyAccess();
                SetVisible(false);
                _placed = false;
                return;
            }
            // Clients only show the worker and play impact sounds; the animation bool they read is
            // set through the server's networked call.
            if (!serverSide)
            {
                SetVisible(true);
                PlayContactSound();
                return;
            }
            // Server decisions run every 0.12 s. Between them only the sound check runs, so the
            // impact stays in line with the animation frame.
            if (Time.time < _nextCheck)
            {
                PlayContactSound();
                return;
            }
            _nextCheck = Time.time + 0.12f;
            // Being unconscious or talking stops all work, and the 2 s delay keeps the worker
            // still briefly after it ends.
            if (!Npc.IsConscious || Npc.Dialogue.IsDialogueInProgress)
            {
                ResetWork();
                _nextAction = Time.time + 2f;
                return;
            }

            // Must come before anchor resolution: TryResolveAnchor and BeginWalk query the navmesh
            // with the agent's current mask, so without the PropertyInterior bit, anchors on that
            // area would not sample.
            GrantPropertyAccess();
            if (!_placed)
            {
                // First tick on duty: the worker is warped straight onto its anchor instead of
                // walking there. A failed projection keeps it hidden and is retried at the next
                // check.
                var requested = _crew.WorkPoint(_index, _workAtSecondary, _crew._phase);
                if (!TryResolveAnchor(requested, out var resolved, out var reason))
                {
                    Failure(reason, transient: true);
                    SetVisible(false);
                    return;
                }
                Npc.Movement.Warp(resolved);
                CommitAnchor(_workAtSecondary, requested, resolved);
                _placed = true;
                // After the warp, _walking and _stationWorking are both false, so the worker
                // stands until this staggered time and then walks to the other anchor; index 0
                // leaves at once.
                _nextAction = Time.time + _index * 2.35f;
            }
            SetVisible(true);
            // Placement and visibility come before the break check, so a worker on a break still
            // stands visible at its spot.
            if (TickBreak())
                return;
            // The clipboard goes back in hand after each reset, since ResetWork clears
            // _planEquipped.
            if (_index == _crew.ForemanIndex && !_planEquipped)
            {
                Equip("tools/managementclipboard/ManagementClipboard_AvatarEquippable");
                _planEquipped = true;
            }

            // While walking, _nextAction holds the walk deadline set by BeginWalk.
            if (_walking)
            {
                if (!AtAssignedAnchor())
                {
                    if (Time.time > _nextAction)
                    {
                        var state = "work anchor path did not arrive within " + _walkLimit.ToString("0")
                            + " seconds (path " + _walkLength.ToString("0.0") + " m)"
                            + ": at " + Npc.Position.ToString("F2")
                            + ", anchor " + _resolvedAnchor.ToString("F2")
                            + ", horizontal " + HorizontalDistance(Npc.Position, _resolvedAnchor).ToString("0.00") + " m"
                            + (_agent != null ? ", agent on mesh " + _agent.isOnNavMesh + ", on link " + _agent.isOnOffMeshLink
                                + ", stopped " + _agent.isStopped + ", path " + _agent.pathStatus + ", has path " + _agent.hasPath
                                + ", remaining " + _agent.remainingDistance.ToString("0.00")
                                + ", velocity " + _agent.velocity.magnitude.ToString("0.00") : ", no agent");
                        Npc.Movement.Stop();
                        _walking = false;
                        // The timed-out walk is retried toward the same anchor after 8 s. The
                        // reason is non-transient, so it is warned about once, and repeats that
                        // carry state are logged as still failing.
                        _pendingSecondary = _workAtSecondary;
                        Failure("work anchor path did not arrive within the walk limit", state: state);
                        _nextAction = Time.time + 8f;
                    }
                    return;
                }
                _walking = false;
                Npc.Movement.Stop();
                Npc.Movement.FacePoint(_contact);
                _stationWorking = true;
                // Arrive, look at the piece, then begin the rhythm.
                _workStartsAt = Time.time + 0.55f;
                // The stay ends StationMin to StationMax seconds after work starts; for example,
                // arrival at t=50 with a draw of 12 ends the station at 50 + 0.55 + 12 = 62.55.
                _nextAction = _workStartsAt + UnityEngine.Random.Range(StationMin, StationMax);
                _swinging = true;
                _rhythmSwitch = _workStartsAt + UnityEngine.Random.Range(SwingMin, SwingMax);
                // Reaching an anchor is the only point where a failure streak is cleared.
                Recover();
            }
            else if (_stationWorking && LeftAssignedAnchor())
            {
                // Hysteresis: arrival needs 0.22 m, but leaving only counts beyond 0.45 m or 0.2 m
                // of height. A worker that drifted off walks back to the same anchor at once.
                SetHammer(false);
                _stationWorking = false;
                _pendingSecondary = _workAtSecondary;
                _nextAction = Time.time;
                Failure("worker left its assigned work anchor; activity stopped", transient: true);
            }
            else if (Time.time >= _nextAction)
            {
                // The stay is over: the hammer is put away, and the worker walks to the other
                // anchor, or to the pending retry anchor if one is set.
                SetHammer(false);
                _stationWorking = false;
                BeginWalk(_pendingSecondary ?? !_workAtSecondary);
            }
            if (_stationWorking && Time.time >= _workStartsAt)
            {
                TickRhythm();
                // The hammer is out only while the subclass wants it for this anchor and phase and
                // the contact point is in reach and in front; otherwise it is put away, and
                // SetHammer ignores repeated requests.
                SetHammer(_crew.WantsHammer(_index, _workAtSecondary, _crew._phase) && ContactInReach());
            }
            PlayContactSound();
        }

        /// <summary>Work is a rhythm: swing, rest, and swing again, with a
        /// grab between swings now and then.</summary>
        private void TickRhythm()
        {
            if (Time.time < _rhythmSwitch)
                return;
            // A swing lasts 2.5 to 5 s and a rest 1.5 to 3.5 s.
            _swinging = !_swinging;
            _rhythmSwitch = Time.time + (_swinging
                ? UnityEngine.Random.Range(SwingMin, SwingMax)
                : UnityEngine.Random.Range(RestMin, RestMax));
            // The animation bool follows the swing only while the hammer is out; SetHammer sets it
            // from the current _swinging when the hammer is equipped.
            if (_hammering)
                _native.SetAnimationBool_Networked(null, "UseHammer", _swinging);
            // A grab is triggered once, at the start of each rest, for the workers the subclass
            // allows.
            if (!_swinging && _crew.GrabsBetweenSwings(_index))
                _native.SetAnimationTrigger_Networked(null, "GrabItem");
        }

        /// <summary>On duty, the worker's navigation agent is granted the
        /// PropertyInterior area; the write must be acknowledged.</summary>
        private void GrantPropertyAccess()
        {
            if (_jobPropertyAccess)
                return;
            // The bit is resolved by name and never assumed by number.
            var area = NavMesh.GetAreaFromName("PropertyInterior");
            // The mask is a 32-bit int, so only area indices 0 to 31 can be set. The write is read
            // back, and a mismatch throws out of Tick.
            if (area < 0 || area > 31)
                throw new InvalidOperationException($"Worker {Npc.ID} cannot start its property job: named PropertyInterior navigation area is missing");
            // For example, an original mask of 1 and the area at index 3 give 1 | 8 = 9.
            var required = _originalAreaMask | (1 << area);
            _agent.areaMask = required;
            if (_agent.areaMask != required)
                throw new InvalidOperationException($"Worker {Npc.ID} PropertyInterior access write was not acknowledged: required={required}, actual={_agent.areaMask}");
            _jobPropertyAccess = true;
            _crew._info($"{_crew.Tag}: {Npc.ID} on-duty PropertyInterior access acknowledged: mask {_originalAreaMask} -> {required}, named area={area}");
        }

        private void RestorePropertyAccess()
        {
            if (!_jobPropertyAccess) return;
            // Unity's null check is true for a destroyed agent; in that case only the flag is
            // cleared.
            if (_agent == null)
            {
                _jobPropertyAccess = false;
                _crew._info($"{_crew.Tag}: {Npc.ID} PropertyInterior access ended after native agent destruction");
                return;
            }
            // Puts back the whole mask captured at attach, not just the removal of the area bit.
            _agent.areaMask = _originalAreaMask;
            if (_agent.areaMask != _originalAreaMask)
                throw new InvalidOperationException($"Worker {Npc.ID} original navigation mask restore was not acknowledged: required={_originalAreaMask}, actual={_agent.areaMask}");
            _jobPropertyAccess = false;
            _crew._info($"{_crew.Tag}: {Npc.ID} original navigation access restored and acknowledged: mask {_originalAreaMask}");
        }

        /// <summary>
        /// Projects a requested anchor onto the navmesh this agent can use with its current mask,
        /// and refuses projections that move the point more than 0.2 m sideways or in height. For
        /// example, a request at (4, 1.0, 7) that lands at (4.1, 0.9, 7) passes; one that lands at
        /// (4.3, 1.0, 7) is refused.
        /// </summary>
        private bool TryResolveAnchor(Vector3 requested, out Vector3 resolved, out string reason)
        {
            var filter = new NavMeshQueryFilter
            {
                agentTypeID = _agent.agentTypeID,
                areaMask = _agent.areaMask
            };
            if (!NavMesh.SamplePosition(requested, out var hit, 0.6f, filter))
            {
                resolved = default;
                reason = $"no navigation surface within 0.6m of work anchor {requested} for worker agent/mask";
                return false;
            }
            resolved = hit.position;
            if (HorizontalDistance(requested, resolved) > 0.2f || Mathf.Abs(requested.y - resolved.y) > ArrivalVertical)
            {
                reason = $"work anchor projection exceeds 0.2m horizontally or {ArrivalVertical}m in height: {requested}";
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// _pendingSecondary is set first so that any failure below retries the same anchor. A path
        /// that does not complete clears _placed, so the next check warps the worker onto the
        /// anchor instead.
        /// </summary>
        private void BeginWalk(bool secondary)
        {
            _pendingSecondary = secondary;
            var requested = _crew.WorkPoint(_index, secondary, _crew._phase);
            if (!TryResolveAnchor(requested, out var resolved, out var reason))
            {
                Failure(reason, transient: true);
                _nextAction = Time.time + 8f;
                return;
            }
            var filter = new NavMeshQueryFilter
            {
                agentTypeID = _agent.agentTypeID,
                areaMask = _agent.areaMask
            };
            var path = new NavMeshPath();
            if (!_agent.isOnNavMesh || !NavMesh.CalculatePath(Npc.Position, resolved, filter, path)
                || path.status != NavMeshPathStatus.PathComplete)
            {
                Failure($"no complete path to work anchor {requested} for worker agent/mask; placing the worker again", transient: true);
                _placed = false;
                _nextAction = Time.time + 8f;
                return;
            }
            CommitAnchor(secondary, requested, resolved);
            _pendingSecondary = null;
            // The tighter stopping distance lasts until ResetWork restores the original.
            _agent.stoppingDistance = WorkStoppingDistance;
            // AssignPath reports whether the agent accepted the precomputed path.
            if (!AssignPath(resolved, path))
            {
                var reasons = AgentState(path);
                // A refused path: a warp on the spot re-seats the agent on
                // the mesh and the path is asked again.
                Npc.Movement.Warp(Npc.Position);
                path = new NavMeshPath();
                if (!_agent.isOnNavMesh || !NavMesh.CalculatePath(Npc.Position, resolved, filter, path)
                    || path.status != NavMeshPathStatus.PathComplete || !AssignPath(resolved, path))
                {
                    _native.Movement.Stop();
                    _placed = false;
                    Failure($"work anchor path to {requested} was refused by the agent, also after a warp on the spot ({reasons}; after the warp {AgentState(path)}); placing the worker again", transient: true);
                    _nextAction = Time.time + 8f;
                    return;
                }
                _crew._info($"{_crew.Tag}: {Npc.ID} work anchor path to {requested} was refused by the agent ({reasons}) and accepted after a warp on the spot");
            }
            _walking = true;
            _walkLength = PathLength(path);
            // The walk limit is 1.5 times the travel time plus 5 s, at least 15 s, with the speed
            // floored at 0.5 m/s. At 2 m/s, 30 m gives 30 / 2 * 1.5 + 5 = 27.5 s, while 8 m gives
            // 11 s and so 15 s.
            _walkLimit = Mathf.Max(15f, _walkLength / Mathf.Max(_agent.speed, 0.5f) * 1.5f + 5f);
            _nextAction = Time.time + _walkLimit;
        }

        /// <summary>
        /// Sets the destination through native movement first, then hands the agent the computed
        /// path; only the agent's acceptance is returned.
        /// </summary>
        private bool AssignPath(Vector3 resolved, NavMeshPath path)
        {
            _native.Movement.SetDestination(resolved, null, ArrivalHorizontal, 0.01f);
            return _agent.SetPath(path);
        }

        /// <summary>
        /// Diagnostic text for refused paths: the positions, the mesh seating, the agent type, the
        /// path status and the first corner.
        /// </summary>
        private string AgentState(NavMeshPath path)
        {
            var corners = path.corners;
            return $"npc {Npc.Position.ToString("F2")}, agent next {_agent.nextPosition.ToString("F2")}"
                + $", onMesh {_agent.isOnNavMesh}, type {_agent.agentTypeID}, path {path.status}"
                + $" from {(corners.Length > 0 ? corners[0].ToString("F2") : "none")}";
        }

        /// <summary>
        /// Sum of the straight segments between corners; a path with fewer than two corners has
        /// length 0.
        /// </summary>
        private static float PathLength(NavMeshPath path)
        {
            var corners = path.corners;
            var length = 0f;
            for (var i = 1; i < corners.Length; i++)
                length += Vector3.Distance(corners[i - 1], corners[i]);
            return length;
        }

        /// <summary>
        /// Commits the target for the arrival, leave and reach checks; the contact point comes from
        /// the subclass for the same anchor and phase.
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
        /// Arrival needs the resolved point within 0.22 m sideways, and both the resolved and the
        /// requested height within 0.2 m.
        /// </summary>
        private bool AtAssignedAnchor()
            => _targetValid && HorizontalDistance(Npc.Position, _resolvedAnchor) <= ArrivalHorizontal
               && Mathf.Abs(Npc.Position.y - _resolvedAnchor.y) <= 0.2f
               && Mathf.Abs(Npc.Position.y - _requestedAnchor.y) <= 0.2f;
        private bool LeftAssignedAnchor()
            => !_targetValid || HorizontalDistance(Npc.Position, _resolvedAnchor) > LeaveHorizontal
               || Mathf.Abs(Npc.Position.y - _resolvedAnchor.y) > 0.2f;

        private static float HorizontalDistance(Vector3 a, Vector3 b)
            => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        /// <summary>
        /// Reach needs the contact within 0.85 m sideways, its height within 0.35 m of a point 0.9
        /// m above the feet, and the facing within FailureGrace (20) degrees of the flattened
        /// direction to it. For example, feet at y=0 and a contact at y=1.1 differ by 0.2, which is
        /// in range.
        /// </summary>
        private bool ContactInReach()
        {
            var toContact = _contact - Npc.Position;
            toContact.y = 0f;
            return HorizontalDistance(Npc.Position, _contact) <= 0.85f
                   && Mathf.Abs(Npc.Position.y + 0.9f - _contact.y) <= 0.35f
                   && Vector3.Angle(Npc.Transform.forward, toContact) <= FailureGrace;
        }

        /// <summary>
        /// Crew-side visibility flag; IsVisible, ActiveCount and the sound check read it. It starts
        /// true, as an attached body is shown, so hiding it turns its colliders off too.
        /// </summary>
        internal bool Visible = true;

        private void SetVisible(bool visible)
        {
            if (_native == null)
                return;
            // Presence is the NPC's own visibility and its colliders,
            // never SetActive.
            if (_native.isVisible != visible)
                _native.SetVisible(visible, false);
            // Native visibility is set again whenever it differs, but the colliders are only
            // changed when this flag changes.
            if (Visible == visible)
                return;
            Visible = visible;
            // Colliders that were disabled at attach stay disabled when the worker is shown.
            foreach (var (collider, enabled) in _colliders)
            {
                if (collider != null)
                    collider.enabled = visible && enabled;
            }
        }

        /// <summary>
        /// Runs only on the server and does nothing when the state is unchanged. Putting the hammer
        /// away equips an empty path. Sound tracking restarts, so the hammer layer is searched
        /// again.
        /// </summary>
        private void SetHammer(bool enabled)
        {
            if (_hammering == enabled || !InstanceFinder.IsServer)
                return;
            _hammering = enabled;
            Equip(enabled ? _crew.Tool(_index) : "");
            _native.SetAnimationBool_Networked(null, "UseHammer", enabled && _swinging);
            _previousNormalized = -1f;
            _hammerLayer = -1;
            if (!enabled)
                _audio.Stop();
        }

        /// <summary>
        /// An empty path is how this code clears the equipped item, for the tool and the clipboard
        /// alike.
        /// </summary>
        private void Equip(string equippablePath)
            => _native.SetEquippable_Client(null, equippablePath);

        /// <summary>
        /// A layer counts when its current clips include UseHammer with a weight above 0.5, so a
        /// fading blend does not count.
        /// </summary>
        private bool PlaysHammerClip(int layer)
        {
            var clips = _animator.GetCurrentAnimatorClipInfo(layer);
            for (var i = 0; i < clips.Length; i++)
                if (clips[i].clip != null && clips[i].clip.name == "UseHammer"
                    && clips[i].weight > 0.5f)
                    return true;
            return false;
        }

        /// <summary>
        /// Runs on the server and on clients from Tick, and plays nothing while the worker is
        /// hidden or the animator bool is off.
        /// </summary>
        private void PlayContactSound()
        {
            if (!Visible || _animator == null)
                return;
            if (!_animator.GetBool(UseHammerParameter))
            {
                _hammerLayer = -1;
                _previousNormalized = -1f;
                return;
            }
            // Find the layer that plays the UseHammer clip.
            if (_hammerLayer < 0)
            {
                for (var layer = 0; layer < _animator.layerCount; layer++)
                {
                    if (PlaysHammerClip(layer))
                    {
                        _hammerLayer = layer;
                        break;
                    }
                }
                if (_hammerLayer < 0)
                    return;
            }
            else if (!PlaysHammerClip(_hammerLayer))
            {
                _hammerLayer = -1;
                _previousNormalized = -1f;
                return;
            }
            // normalizedTime grows past 1 as a looping state repeats, so its integer part counts
            // the cycles.
            var normalized = _animator.GetCurrentAnimatorStateInfo(_hammerLayer).normalizedTime;
            if (_previousNormalized >= 0f)
            {
                // Each cycle crosses the configured contact time exactly once.
                var contact = Mathf.Clamp01(HammerContact);
                // Shifting by the contact time makes each contact a step in the floor. With
                // contact 0.325, a time of 0.30 gives floor(-0.025) = -1 and 0.35 gives 0, so one
                // impact plays; in the next cycle 1.30 gives 0 and 1.34 gives 1. A frame that
                // skips several cycles still plays only one impact.
                var before = Mathf.FloorToInt(_previousNormalized - contact);
                var now = Mathf.FloorToInt(normalized - contact);
                if (now > before)
                {
                    var clips = _crew.Clips();
                    if (clips.Length > 0)
                    {
                        // Clips rotate in order and the pitch steps through 0.95, 1.00 and 1.05,
                        // so repeats sound different.
                        var clip = clips[_soundIndex++ % clips.Length];
                        _audio.pitch = 0.95f + ((_soundIndex - 1) % 3) * 0.05f;
                        _audio.PlayOneShot(clip);
                    }
                }
            }
            _previousNormalized = normalized;
        }

        /// <summary>
        /// Clears the work state on every side, but the hammer, the clipboard and the movement are
        /// only changed on the server. The next action is staggered by 1 s plus 2.35 s per index.
        /// </summary>
        internal void ResetWork()
        {
            if (Npc.gameObject == null)
                return;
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
            _walking = false;
            _stationWorking = false;
            _targetValid = false;
            _pendingSecondary = null;
            if (_agent != null)
                _agent.stoppingDistance = _originalStoppingDistance;
            _audio.Stop();
            _nextAction = Time.time + 1f + _index * 2.35f;
        }

        /// <summary>
        /// Failure streak state: the current reason, when the streak began, whether it was warned
        /// about, and whether it is transient. The last warned reason survives reason changes until
        /// Recover.
        /// </summary>
        private string _failure;
        /// <summary>
        /// Seconds a transient streak may last before it is warned about; ContactInReach also uses
        /// this value as its angle limit.
        /// </summary>
        private const float FailureGrace = 20f;
        private float _failureSince;
        private bool _failureWarned;
        private bool _failureTransient;
        private string _warnedReason;

        /// <summary>Complaint rules: a reason is said once; a transient
        /// reason is logged as retrying and warned about only when it
        /// lasts past the grace time; a reason already warned about is
        /// not warned about again until the worker recovers.</summary>
        private void Failure(string reason, bool transient = false, string state = null)
        {
            var detail = _crew.Tag + ": " + Npc.ID + " phase=" + (_crew._phase ?? "none") + ": " + reason
                + (state != null ? " (" + state + ")" : "");
            if (_failure == reason && state != null)
                _crew._info(detail + "; still failing");

            if (_failure != reason)
            {
                // A new transient reason after a transient one keeps the streak start, so
                // alternating retries still reach the grace warning. For example, sampling fails
                // at t=100 and the path at t=108: the start stays at 100, and a repeat at t=121
                // warns with "for 21 s".
                var knownTransient = transient && _failure != null && _failureTransient;
                _failure = reason;
                _failureTransient = transient;
                if (transient)
                    _crew._info(detail + "; retrying");
                else if (_warnedReason == reason)
                    _crew._info(detail + "; still failing since the last warning");
                else
                {
                    _warnedReason = reason;
                    _crew._warn(detail);
                }
                // A non-transient reason counts as already warned, so no grace warning follows it.
                if (!knownTransient)
                {
                    _failureSince = Time.time;
                    _failureWarned = !transient;
                    return;
                }
            }
            // Repeats of the same reason land here and warn at most once per streak.
            if (_failureWarned || Time.time - _failureSince < FailureGrace)
                return;
            _failureWarned = true;
            _crew._warn(detail + " (for " + Mathf.RoundToInt(Time.time - _failureSince) + " s)");
        }

        /// <summary>
        /// Called only when a worker reaches an anchor. It clears the streak and the warned reason,
        /// so the next failure is warned about again.
        /// </summary>
        private void Recover()
        {
            if (_failure == null)
                return;
            _crew._info(_crew.Tag + ": " + Npc.ID + " recovered from " + _failure + " after "
                + Mathf.RoundToInt(Time.time - _failureSince) + " s");
            _failure = null;
            _failureWarned = false;
            _warnedReason = null;
        }

        /// <summary>
        /// Ends the break on the server, stops work, restores the navigation mask, hides the NPC
        /// and destroys the audio child; the NPC object itself is not destroyed here.
        /// </summary>
        internal void Dispose()
        {
            if (InstanceFinder.IsServer)
                EndBreak("the crew was cleaned up");
            ResetWork();
            RestorePropertyAccess();
            SetVisible(false);
            if (_audio != null)
                UnityEngine.Object.Destroy(_audio.gameObject);
        }
    }

    /// <summary>
    /// Attached workers by identity, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, Worker> Workers = new(StringComparer.Ordinal);
    /// <summary>
    /// Identities seen but not yet network-spawned: when they were first seen in real time, the
    /// last reason, and whether the 20 s error was logged.
    /// </summary>
    private readonly Dictionary<string, (float At, string Last, bool Said)> PendingSpawns = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at RightsMissing, so no one works until Update supplies a stage.
    /// </summary>
    private UpgradeStage _stage = UpgradeStage.RightsMissing;
    private string _phase;
    /// <summary>
    /// Upgrade and rain as of the last Update. Follow and RainedOut only take effect when Update
    /// next compares against these.
    /// </summary>
    private string _updatedUpgrade = "";
    protected string Upgrade { get; private set; } = "";
    protected string Phase => _phase;
    private bool _rainedOut;
    private bool _updatedRain;
    private string _audioWarning;
    /// <summary>
    /// The loggers default to MelonLoader and are replaced by Initialize when it receives non-null
    /// ones.
    /// </summary>
    private Action<string> _info = MelonLoader.MelonLogger.Msg;
    private Action<string> _warn = MelonLoader.MelonLogger.Warning;
    private AudioClip[] _clips;
    private bool _initialized;
    private float _nextSpawnScan;
    private const float SpawnScanInterval = 1f;
    private const float IdleCheckInterval = 1f;
    // How a worker strikes: swings and short rests alternate.
    private const float SwingMin = 2.5f, SwingMax = 5f, RestMin = 1.5f, RestMax = 3.5f;
    // How long a worker stays at one work spot before walking to the other.
    private const float StationMin = 10f, StationMax = 18f;
    /// <summary>
    /// Hashed once; the sound check reads the bool on every call.
    /// </summary>
    private static readonly int UseHammerParameter = Animator.StringToHash("UseHammer");

    /// <summary>Normalized animator time of hammer contact.</summary>
    internal static float HammerContact { get; set; } = 0.325f;

    protected abstract string Tag { get; }
    protected abstract string BaseId { get; }
    /// <summary>
    /// Ids and Names are paired by position. A worker's index is its position in Ids, and it drives
    /// the staggering, the break offsets and which worker is foreman.
    /// </summary>
    protected abstract string[] Ids { get; }
    protected abstract string[] Names { get; }
    protected abstract Vector3 SpawnPosition { get; }
    protected abstract bool Owns(PersonnelNpc npc);
    protected abstract Personnel.Model.NpcAppearance CreateAppearance(int index);
    protected virtual string Region => "Northtown";
    protected abstract string Line(int index, string phase);
    /// <summary>
    /// WorkPoint gives the requested anchor, which is projected onto the navmesh before use;
    /// ContactPoint gives where the worker faces and aims the hammer.
    /// </summary>
    protected abstract Vector3 WorkPoint(int index, bool secondary, string phase);
    protected abstract Vector3 ContactPoint(int index, bool secondary, string phase);
    protected abstract bool WantsHammer(int index, bool secondary, string phase);

    /// <summary>Stages and phases the crew works in: by default a
    /// constructing stage with a known phase.</summary>
    protected virtual bool WorksOn(UpgradeStage stage, string phase)
        => stage == UpgradeStage.Constructing && phase != null;

    /// <summary>Per-identity job gate, day to day; by default every
    /// worker is on the job.</summary>
    protected virtual bool OnJob(int index, string phase) => true;

    /// <summary>The identity that holds the plan; the rest mirror its
    /// words.</summary>
    protected virtual int ForemanIndex => 0;

    /// <summary>One tool per piece of physical work; hand-only work is
    /// legal by design, so Tool may be empty.</summary>
    protected virtual string Tool(int index) => "Avatar/Equippables/Hammer";

    /// <summary>Whether a worker grabs between swings; the foreman holds
    /// the plan and does not.</summary>
    protected virtual bool GrabsBetweenSwings(int index) => index != ForemanIndex;

    /// <summary>
    /// CurrentTime is compared as a 24-hour integer, from 800 up to but not including 1800. Without
    /// a time manager the crew is off duty.
    /// </summary>
    protected bool WorkingHours => WorksOn(_stage, _phase)
        && NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.InstanceExists
        && NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance.CurrentTime >= 800
        && NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance.CurrentTime < 1800;

    /// <summary>Whether the worker with that identity is standing on the
    /// site. An unknown identity counts as not visible.</summary>
    protected bool IsVisible(string id)
        => Workers.TryGetValue(id, out var worker) && worker.Visible;

    /// <summary>Workers of this crew standing visible on the site.</summary>
    public int ActiveCount => Workers.Values.Count(w => w.Visible);

    /// <summary>
    /// The loggers are swapped on every call, but registration runs only once. Identities already
    /// known to Personnel are skipped, and a failed registration throws before _initialized is set,
    /// so a later call tries again.
    /// </summary>
    public void Initialize(Action<string> info, Action<string> warn)
    {
        if (info != null)
            _info = info;
        if (warn != null)
            _warn = warn;
        if (_initialized)
            return;
        for (var i = 0; i < Ids.Length; i++)
        {
            if (Personnel.API.TryGet(Ids[i], out _))
                continue;
            if (!Personnel.API.Register(new Personnel.Model.NpcDef
            {
                Id = Ids[i], SaveId = Ids[i], Source = "Based", DisplayName = Names[i],
                Spawn = new Personnel.Model.NpcSpawn { Physical = true, Auto = false, Region = Region, Position = SpawnPosition },
                Contact = new Personnel.Model.NpcContact { Visible = false, MapMarker = false },
                Behavior = new Personnel.Model.NpcBehavior { Aggression = 0f, Conversation = "none", MaxHealth = 100f, Scale = 1f },
                Appearance = CreateAppearance(i)
            }))
                throw new InvalidOperationException($"Based could not register worker definition {Ids[i]}");
        }
        _initialized = true;
        _info($"{Tag}: {Ids.Length} stable Personnel definitions registered; S1API owns instantiation and networking");
    }

    /// <summary>
    /// Takes effect on the next Update, which treats a changed upgrade as a state change.
    /// </summary>
    public void Follow(string upgrade)
    {
        Upgrade = upgrade;
    }

    /// <summary>
    /// Takes effect on the next Update, which treats a changed rain state as a state change.
    /// </summary>
    public void RainedOut(bool rainedOut)
    {
        _rainedOut = rainedOut;
    }

    public void Update(UpgradeStage stage, string phase)
    {
        // A change in the stage, phase, upgrade or rain counts; repeating the same values does
        // nothing.
        var changed = stage != _stage || phase != _phase || Upgrade != _updatedUpgrade
            || _rainedOut != _updatedRain;
        _stage = stage;
        _phase = phase;
        _updatedUpgrade = Upgrade;
        _updatedRain = _rainedOut;
        if (!changed)
            return;
        // On a change, every worker's break ends, its work stops and its dialogue is rebuilt, so
        // the next server tick starts it walking afresh.
        foreach (var worker in Workers.Values)
        {
            worker.EndBreak("the build stage changed");
            worker.ResetWork();
            worker.RefreshDialogue();
        }
        _info($"{Tag}: state={stage}, phase={phase ?? "none"}{(Upgrade.Length > 0 ? $", upgrade={Upgrade}" : "")}");
    }

    /// <summary>
    /// Does nothing before Initialize. Spawn scans run once per second of unscaled time until every
    /// identity is attached to a live object, and each worker's duty is the working hours gated by
    /// OnJob.
    /// </summary>
    public void Tick()
    {
        if (!_initialized)
            return;
        if (Time.unscaledTime >= _nextSpawnScan
            && (Workers.Count < Ids.Length || Workers.Values.Any(w => w.Npc.gameObject == null)))
        {
            _nextSpawnScan = Time.unscaledTime + SpawnScanInterval;
            ScanForSpawnedWorkers();
        }
        var working = WorkingHours;
        foreach (var worker in Workers.Values)
            worker.Tick(working && OnJob(worker.Index, _phase));
    }

    /// <summary>S1API spawns the workers; the crew attaches each one once
    /// its native network spawn is confirmed and never spawns a
    /// replacement. A worker that fails to attach is reported and tried
    /// again at the next scan.</summary>
    private void ScanForSpawnedWorkers()
    {
        // Walks the global NPC list for this crew's PersonnelNpc instances that are not yet
        // attached; ready ones attach, and the others are tracked in PendingSpawns.
        foreach (var npc in NPC.All)
        {
            if (npc is not PersonnelNpc worker || !Owns(worker) || worker.gameObject == null
                || (Workers.TryGetValue(worker.ID, out var known) && known.Npc.gameObject != null))
                continue;
            if (NativeSpawnReady(worker, out var reason))
            {
                // The confirmation is logged only for workers that had to wait.
                if (PendingSpawns.Remove(worker.ID))
                    _info($"{Tag}: {worker.ID} native network spawn confirmed");
                try
                {
                    Attach(worker);
                }
                catch (Exception ex)
                {
                    _warn($"{Tag}: {worker.ID} could not be attached: {ex.Message}");
                }
                continue;
            }

            if (!PendingSpawns.TryGetValue(worker.ID, out var pending))
            {
                PendingSpawns.Add(worker.ID, (Time.realtimeSinceStartup, reason, false));
                _info($"{Tag}: {worker.ID} awaiting native network spawn: {reason}");
                continue;
            }
            // A changed reason is logged. Value tuples are copied out of the dictionary, so the
            // changed tuple is written back.
            if (pending.Last != reason)
            {
                _info($"{Tag}: {worker.ID} native spawn wait changed: {reason}");
                pending = pending with { Last = reason };
                PendingSpawns[worker.ID] = pending;
            }
            // Real time since the worker was first seen; at 20 s or more the error is logged once,
            // and the flag stops repeats.
            var elapsed = Time.realtimeSinceStartup - pending.At;
            // After 20 seconds the wait is reported once as an error.
            if (!pending.Said && elapsed >= 20f)
            {
                PendingSpawns[worker.ID] = (pending.At, pending.Last, true);
                MelonLoader.MelonLogger.Error($"{Tag}: {worker.ID} native network spawn unconfirmed after {elapsed:F1}s: {reason}; S1API CustomNpcsReady={NPC.CustomNpcsReady}. Inspect the original S1API spawn error; Based has not spawned a replacement.");
            }
        }
    }

    // Native availability asks each worker's own network object and root.
    private static bool NativeSpawnReady(PersonnelNpc npc, out string reason)
    {
        if (npc.gameObject == null)
        {
            reason = "root missing";
            return false;
        }
        // The checks run in order: root, NetworkObject, IsSpawned, active root; the first check
        // that fails gives the reported reason.
        var network = npc.gameObject.GetComponent<Il2CppFishNet.Object.NetworkObject>();
        if (network == null)
        {
            reason = "NetworkObject missing";
            return false;
        }
        if (!network.IsSpawned)
        {
            reason = $"NetworkObject.IsSpawned=false, rootActive={npc.gameObject.activeInHierarchy}";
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
        // Readiness is checked again here, and a worker that is not ready throws instead of
        // attaching.
        if (!NativeSpawnReady(npc, out var notReady))
            throw new InvalidOperationException($"Cannot attach worker {npc.ID} before native network spawn: {notReady}");

        if (Workers.TryGetValue(npc.ID, out var current))
        {
            // The same object seen twice is ignored; a second live instance
            // of the identity is hidden.
            if (ReferenceEquals(current.Npc.gameObject, npc.gameObject))
                return;
            if (current.Npc.gameObject != null)
            {
                _warn($"{Tag}: duplicate S1API identity {npc.ID}; second instance is hidden");
                npc.gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>()?.SetVisible(false, false);
                foreach (var collider in npc.gameObject.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;
                return;
            }
            // An entry whose NPC object was destroyed is dropped and replaced by this instance.
            Workers.Remove(npc.ID);
        }
        // The index is the position in Ids; an NPC the subclass claims but that is not in Ids
        // throws.
        var index = Array.IndexOf(Ids, npc.ID);
        if (index < 0)
            throw new InvalidOperationException($"Unknown construction worker identity {npc.ID}");
        var worker = new Worker(this, npc, index);
        Workers.Add(npc.ID, worker);
        // The foreman is bound to the tips, and its dialogue is rebuilt at each conversation
        // start, so the tips match the state at the moment it is talked to.
        if (index == ForemanIndex)
        {
            Tips.Bind(BaseId, npc);
            npc.Dialogue.OnConversationStart(worker.RefreshDialogue);
        }
        worker.RefreshDialogue();
        // Runs the off-duty branch at once: the break plan is cleared, the original mask is kept,
        // native visibility is turned off and _placed stays false until the next crew Tick
        // decides.
        worker.Tick(false);
    }

    /// <summary>
    /// Disposes every worker and resets the stage, phase and upgrade, so the next Update counts as
    /// a change. _initialized stays set, so a later Initialize only swaps the loggers.
    /// </summary>
    public void Cleanup()
    {
        foreach (var worker in Workers.Values)
            worker.Dispose();
        Workers.Clear();
        PendingSpawns.Clear();
        // Dropping the cache and the warning lets the next sound search run, and warn, again.
        _clips = null;
        _audioWarning = null;
        _stage = UpgradeStage.RightsMissing;
        _phase = null;
        Upgrade = "";
        _updatedUpgrade = "";
    }

    /// <summary>
    /// Searches all loaded clips once and caches the result, even an empty one, until Cleanup.
    /// </summary>
    private AudioClip[] Clips()
    {
        if (_clips != null)
            return _clips;
        var loaded = Resources.FindObjectsOfTypeAll<AudioClip>();
        var clips = new List<AudioClip>();
        // The three loaded vanilla hammer impact variants; a missing clip
        // is skipped, never replaced.
        for (var i = 1; i <= 3; i++)
        {
            var name = "Generic smooth hammer impact " + i;
            var clip = loaded.FirstOrDefault(c => c != null && c.name == name);
            if (clip != null)
                clips.Add(clip);
        }
        _clips = clips.ToArray();
        // The warning is given once per cache, and only when fewer than three clips were found.
        if (_clips.Length < 3 && _audioWarning == null)
        {
            _audioWarning = Tag + ": expected three loaded vanilla hammer impact clips, found " + _clips.Length + "; missing clips are not replaced";
            _warn(_audioWarning);
        }
        return _clips;
    }
}
