/*
 * Runs on the host to choose short lines for employees at a player's bases, and on every player's
 * machine to show them. Tick fires every half second on the host. It rebuilds each base's staff
 * and centre from the employee manager, fires due replies, then handles each player in turn:
 * UpdateVisit finds the base the player is at, a gaze pass finds who they look at, and then either
 * TickWatch (a watch of idle crew) or the ordinary gates and PickTrigger choose a trigger. Say
 * renders the line in English and sends a prefixed JSON packet to each player's connection.
 * OnClient renders it in the local language and shows the bubble. All state is static, and Reset
 * clears it for a new session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelteNia.Localization;
using Il2CppFishNet;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using MelonLoader;
using Newtonsoft.Json;
using Based.Persistence;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Time = UnityEngine.Time;

namespace Based.Runtime
{
    /// <summary>
    /// Decides, on the host, when an employee in an owned base says a line worth saying.
    /// </summary>
    internal static partial class ChatterDirector
    {
        /// <summary>
        /// Every payload starts with this prefix; OnClient ignores any message without it and
        /// strips it before parsing the JSON.
        /// </summary>
        private const string Wire = "based/chatter:";
        /// <summary>
        /// Tick does its work at most once per this many seconds, so every time threshold below is
        /// only met to within half a second.
        /// </summary>
        private const float Interval = 0.5f;
        private const float CollectEvery = 2f;

        // A watcher within SeeDistance and SeeAngle who has looked for SeeTime sees an employee.
        private const float SeeDistance = 12f;
        /// <summary>
        /// Measured in degrees by Vector3.Angle between the player's view direction and the
        /// direction to the employee's eye point.
        /// </summary>
        private const float SeeAngle = 45f;
        /// <summary>
        /// LookingSince must be at least this old before an employee can become the best target;
        /// shorter looks still count as seen.
        /// </summary>
        private const float SeeTime = 2f;
        private const float StareDistance = 6f;
        private const float StareTime = 4f;

        // Coming this close to a base counts as being there; leaving needs LeaveRadius.
        private const float EnterRadius = 40f;
        /// <summary>
        /// Hysteresis: a player must come within 40 m of a base's centre to arrive, but stays there
        /// until beyond 60 m, so standing at 50 m neither enters nor leaves.
        /// </summary>
        private const float LeaveRadius = 60f;

        // No two lines at once within this distance.
        private const float AreaRadius = 15f;

        /// <summary>
        /// A responder kept from the first choice may stand up to ReplyRadius + 1 = 7 m from the
        /// speaker before Reply picks someone else.
        /// </summary>
        private const float ReplyRadius = 6f;
        private const float PairRadius = 3f;

        // Between spoken lines: this per watcher, and this per employee.
        private const float PlayerGap = 90f;
        /// <summary>
        /// Multiplied by Scale, so it is 600 s on rare and 180 s on chatty. A "return" greeting
        /// skips this gap.
        /// </summary>
        private const float EmployeeGap = 300f;

        // Two employees talking to each other, once every PairMin..PairMax of gameplay.
        private const float PairMin = 300f;
        private const float PairMax = 600f;

        // No more than WindowMax lines toward one watcher in Window seconds.
        private const int WindowMax = 5;
        /// <summary>
        /// Bubbles entries older than now minus Window are dropped at the start of each TickPlayer,
        /// so WindowMax counts only the last 10 minutes.
        /// </summary>
        private const float Window = 600f;

        private const float LingerAfter = 300f;

        // Per base: the last lines said, not repeated while they are in the list.
        private const int RecentPerBase = 50;

        // A waiting event survives a short absence, but not too long.
        private const float EventLife = 600f;

        /// <summary>
        /// The Time.time before which Tick returns at once; it is set before the host check, so
        /// clients are throttled too.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Starts at 0, so the first host tick collects bases immediately.
        /// </summary>
        private static float _nextCollect;
        private static bool _started;
        /// <summary>
        /// Lets the "first line of the session" log appear once per session; Reset clears it.
        /// </summary>
        private static bool _reportedFirst;
        private static int _spoken;

        /// <summary>
        /// MoodOf indexes this array with a hash, so changing its order or length changes every
        /// employee's mood.
        /// </summary>
        private static readonly string[] Moods = { "bragger", "grumbler", "chiller", "nerd" };
        /// <summary>
        /// Null until Initialize runs; Scale then reads "normal".
        /// </summary>
        private static MelonPreferences_Entry<string>? _setting;

        /// <summary>
        /// Raised on the host after each line is sent, with the line key, the English text and the
        /// speaker; handler exceptions are caught and logged.
        /// </summary>
        internal static event Action<string, string, Employee?>? LineSpoken;

        /// <summary>
        /// A pending happening at a base. Until is an absolute Time.time after which the tick
        /// prunes it.
        /// </summary>
        private sealed class Event
        {
            internal float Until;
            internal string Trigger = "";
        }

        /// <summary>
        /// Everything known about one property that has had staff: current staff, waiting events,
        /// recently used line keys and the centre used for arrival distance.
        /// </summary>
        private sealed class Base
        {
            internal string Code = "";
            internal string Name = "";
            internal readonly List<Employee> Staff = new();
            internal readonly List<Event> Events = new();
            internal readonly LinkedList<string> Recent = new();
            internal Vector3 Center;
            /// <summary>
            /// Written by Consume when a "pair" line is said; stays -1 until then.
            /// </summary>
            internal float NextPair = -1f;
        }

        /// <summary>
        /// Per-player state, kept across ticks and keyed by player code or name. It covers the
        /// visit, the line budget, gaze timers, the last logged reason and the crew watch.
        /// </summary>
        private sealed class Watcher
        {
            internal string Id = "";
            /// <summary>
            /// The code of the base the player is at, or null while at none.
            /// </summary>
            internal string? At;
            internal float ArrivedAt;
            internal string? LastBase;
            /// <summary>
            /// Game minutes at the last departure; NaN until the player has left a base once, so
            /// the first visit is always an "enter".
            /// </summary>
            internal double LeftAtMinute = double.NaN;
            /// <summary>
            /// Set when an "enter" or "arrive" line is consumed.
            /// </summary>
            internal bool EnterUsed;
            /// <summary>
            /// Return greetings still owed after a long absence; set to min(3, staff) on return and
            /// decremented by each "return" line.
            /// </summary>
            internal int ReturnRound;
            /// <summary>
            /// Starts far in the past so the first gap check passes.
            /// </summary>
            internal float LastBubble = -999f;
            /// <summary>
            /// Time.time of each line said toward this player, oldest first, for the window limit.
            /// </summary>
            internal readonly Queue<float> Bubbles = new();
            /// <summary>
            /// When unbroken gaze at each employee began, keyed by the employee's Pointer; removed
            /// as soon as the employee drops out of view.
            /// </summary>
            internal readonly Dictionary<IntPtr, float> LookingSince = new();
            internal string? Reason;
            /// <summary>
            /// Together with Reason, lets Why log a new reason at most every 10 s.
            /// </summary>
            internal float ReasonAt = -999f;
            // While the crew is watched: since when. -1 means not watching.
            internal float WatchSince = -1f;
            /// <summary>
            /// The last tick the crew was in view; the watch ends WatchGrace seconds after it.
            /// </summary>
            internal float WatchSeen;
            /// <summary>
            /// Earliest time for the next watch beat.
            /// </summary>
            internal float NextBeat;
            /// <summary>
            /// Index into Ladder; advances after each ladder beat. From Ladder.Length on, beats
            /// come from LateBeats.
            /// </summary>
            internal int WatchStep;
            /// <summary>
            /// The weapon and duo beats each fire once per watch; both flags are cleared when a
            /// watch starts.
            /// </summary>
            internal bool WeaponDone;
            internal bool DuoDone;
            // Since when any employee has been in view; -1 while none is.
            internal float AnySince = -1f;
        }

        /// <summary>
        /// A bubble still showing at a position; Free refuses new lines within AreaRadius of it
        /// until Until passes.
        /// </summary>
        private sealed class Speech
        {
            internal Vector3 At;
            internal float Until;
        }

        /// <summary>
        /// A reply scheduled by Say. Line is the line being answered, whose Replies keys limit the
        /// answer. Previous is who spoke it, and Depth is the chain depth the reply will have.
        /// Turned records whether the responder has already been turned toward the speaker.
        /// </summary>
        private sealed class Pending
        {
            internal ChatterLine Line = null!;
            internal Base Base = null!;
            internal Employee? Previous;
            internal float At;
            internal int Depth;
            internal Player? Watcher;
            internal Employee? Responder;
            internal bool Turned;
        }

        /// <summary>
        /// The wire form of a spoken line, in one-letter JSON names. Values carries the placeholder
        /// values so each client renders the same line in its own language. Npc is the speaker's
        /// GUID as a string, and Duration is the bubble's seconds as computed on the host.
        /// </summary>
        private sealed class Packet
        {
            [JsonProperty("k")] public string Key = "";
            [JsonProperty("e")] public string English = "";
            [JsonProperty("v")] public Dictionary<string, string> Values = new();
            [JsonProperty("n")] public string Npc = "";
            [JsonProperty("d")] public float Duration;
        }

        /// <summary>
        /// What PickTrigger returns: a trigger name and its speaker. TickPlayer assumes Speaker is
        /// set whenever a Pick is returned.
        /// </summary>
        private readonly struct Pick
        {
            internal Pick(string name, Employee? speaker)
            {
                Name = name;
                Speaker = speaker;
            }

            internal string Name { get; }
            internal Employee? Speaker { get; }
        }

        /// <summary>
        /// DueEvent picks the waiting event with the highest number here; a trigger missing from
        /// this map is never chosen by DueEvent nor consumed by TickWatch.
        /// </summary>
        private static readonly Dictionary<string, int> Priority = new(StringComparer.Ordinal)
        {
            ["arrested"] = 9,
            ["rankup"] = 9,
            ["newmix"] = 8,
            ["build"] = 8,
            ["pay"] = 7,
            ["delivery"] = 7,
            ["harvest"] = 7,
            ["return"] = 6,
            ["arrive"] = 6,
            ["enter"] = 5,
            ["stare"] = 4,
            ["pair"] = 3,
            ["linger"] = 2,
            ["work"] = 1,
            ["look"] = 1,
        };

        /// <summary>
        /// Scratch collections, cleared and refilled for each player inside TickPlayer, so they
        /// describe only the player being handled.
        /// </summary>
        private static readonly HashSet<IntPtr> _seenNow = new();
        /// <summary>
        /// The keys to drop are gathered first, because LookingSince cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<IntPtr> _lookedAway = new();
        /// <summary>
        /// Bases are added by CollectBases and removed only by Reset; a base whose staff all left
        /// stays with an empty Staff list.
        /// </summary>
        private static readonly Dictionary<string, Base> _bases = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, Watcher> _watchers = new(StringComparer.Ordinal);
        /// <summary>
        /// The last time each employee spoke, by Pointer; it serves both EmployeeGap and the
        /// shorter watch gap in Rested.
        /// </summary>
        private static readonly Dictionary<IntPtr, float> _employeeSpoke = new();
        private static readonly List<Speech> _speeches = new();
        /// <summary>
        /// Replies waiting for their time; RunPending fires and removes them.
        /// </summary>
        private static readonly List<Pending> _pending = new();

        // The beats of a watch, in order, with the seconds of watching each one waits for.
        private static readonly (string Key, float At)[] Ladder =
        {
            ("watch.notice", 3f),
            ("watch.address", 8f),
            ("watch.group", 20f),
            ("watch.busy", 30f),
            ("watch.show", 45f),
            ("watch.joke", 60f),
            ("watch.long", 120f),
        };

        // Once the ladder has run out the watch does not go quiet: these repeat, at a
        // 15 to 30 s gap.
        private static readonly string[] LateBeats = { "look", "watch.joke", "watch.long", "watch.group", "look", "watch.address" };

        /// <summary>
        /// The employees in the current player's view who are waiting outside and standing still.
        /// TickWatch, WatchSpeaker, InCrew and WatchAct read it.
        /// </summary>
        private static readonly List<Employee> _crewSeen = new();

        // A watch ends this long after the crew was last in view.
        private const float WatchGrace = 3f;
        /// <summary>
        /// Seconds between early watch beats, multiplied by Scale.
        /// </summary>
        private const float BeatMin = 10f;
        private const float BeatMax = 20f;
        private const float LateBeatMin = 15f;
        private const float LateBeatMax = 30f;
        /// <summary>
        /// Unscaled gap Rested requires between two lines of one employee during a watch.
        /// </summary>
        private const float WatchEmployeeGap = 40f;
        /// <summary>
        /// Player gap used once any employee has been in view for WorkWatchAfter seconds, in place
        /// of PlayerGap.
        /// </summary>
        private const float WorkWatchGap = 25f;
        private const float WorkWatchAfter = 10f;
        /// <summary>
        /// Once WatchStep passes this, every watch tick holds the crew's idle life back for another
        /// 10 s.
        /// </summary>
        private const int BusyStep = 3;

        /// <summary>
        /// A multiplier on every gap, so larger means rarer; 0 stops line choosing. The value is
        /// trimmed and lower-cased, so " Rare " gives 2 and PlayerGap becomes 180 s; any unknown
        /// value gives 1.
        /// </summary>
        private static float Scale => (_setting?.Value ?? "normal").Trim().ToLowerInvariant() switch
        {
            "off" => 0f,
            "rare" => 2f,
            "chatty" => 0.6f,
            _ => 1f,
        };

        /// <summary>
        /// Loads built-in lines before user data, registers facts and hooks OnClient; a machine
        /// shows lines only after this has run.
        /// </summary>
        internal static void Initialize()
        {
            _setting = MelonPreferences.CreateCategory("Based", "Based")
                .CreateEntry("StaffChatter", "normal", "Staff chatter",
                    "How often employees say a line in a speech bubble: off, rare, normal or chatty.");
            ChatterRegistry.LoadBuiltIn();
            ChatterRegistry.LoadUserData();
            ChatterFacts.Register();
            NativeBus.ClientReceived += OnClient;
            Mod.Log($"Staff chatter is {_setting.Value} (MelonPreferences Based.StaffChatter); {ChatterRegistry.Lines.Count} lines, {ChatterRegistry.FactCount} facts, {ChatterRegistry.PlaceholderCount} placeholders.");
        }

        /// <summary>
        /// Clears per-session state between sessions; the preference and the OnClient subscription
        /// stay.
        /// </summary>
        internal static void Reset()
        {
            _bases.Clear();
            _watchers.Clear();
            _employeeSpoke.Clear();
            _speeches.Clear();
            _pending.Clear();
            _next = 0f;
            _started = _reportedFirst = false;
            _spoken = 0;
            ChatterRegistry.ResetSession();
            ChatterFacts.Reset();
        }

        /// <summary>An event worth telling an employee at a base about. Events for a base
        /// without employees are dropped.</summary>
        internal static void Raise(string propertyCode, string trigger, float life = EventLife)
        {
            // A base is known only once CollectBases has seen staff assigned there; after that,
            // events queue even while its staff list is empty.
            if (!_bases.TryGetValue(propertyCode, out var place))
            {
                Mod.Log($"Chatter: {trigger} at {propertyCode} not queued: no employees there.");
                return;
            }
            // At most one event per trigger per base: raising it again replaces the old one,
            // refreshes its expiry and moves it to the end of the list.
            place.Events.RemoveAll(e => e.Trigger == trigger);
            place.Events.Add(new Event { Trigger = trigger, Until = Time.time + life });
        }

        /// <summary>
        /// Raises the trigger at every base known so far, iterating over a copy of the keys.
        /// </summary>
        internal static void RaiseEverywhere(string trigger, float life)
        {
            foreach (var code in _bases.Keys.ToList())
                Raise(code, trigger, life);
        }

        internal static void Tick()
        {
            float now = Time.time;
            if (now < _next)
                return;
            _next = now + Interval;

            if (!InstanceFinder.IsServer)
                return; // the host owns the chatter; a client only receives the lines

            if (!_started)
            {
                _started = true;
                Mod.Log("Chatter: host director running.");
            }

            // Base membership changes slowly, so it is rebuilt every CollectEvery seconds rather
            // than every tick.
            if (now >= _nextCollect)
            {
                _nextCollect = now + CollectEvery;
                CollectBases();
            }

            // Facts are polled even when chatter is off.
            ChatterFacts.Poll(now);

            float scale = Scale;
            // While off, pending replies are neither fired nor dropped; once chatter is back on,
            // any that fell due fire on the next tick.
            if (scale <= 0f)
                return; // off: no lines are chosen, and nothing runs out of turn

            // Bubbles that have ended and expired events are pruned before anything checks them.
            _speeches.RemoveAll(s => s.Until < now);
            foreach (var place in _bases.Values)
                place.Events.RemoveAll(e => e.Until < now);

            // Replies run before the players, so a reply said now registers its Speech first and
            // blocks new lines near it in this same tick.
            RunPending(now);

            var players = Player.PlayerList;
            for (int i = 0; players != null && i < players.Count; i++)
            {
                var player = players[i];
                if (player == null)
                    continue;
                // Each player is handled on their own, so an exception for one is logged and does
                // not stop the others.
                try
                {
                    TickPlayer(player, now, scale);
                }
                catch (Exception ex)
                {
                    Mod.Warn($"Chatter: tick for player {player.PlayerName} failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Rebuilds each known base's staff from the employee manager and recomputes the base's
        /// centre from that staff.
        /// </summary>
        private static void CollectBases()
        {
            var manager = NetworkSingleton<EmployeeManager>.Instance;

            // Refill what we already know, to keep the Dictionary and the Lists from being
            // recreated every 2 s. A base with no employee left stays empty, not gone.
            foreach (var place in _bases.Values)
                place.Staff.Clear();

            // With no manager every base is left with no staff, and UpdateVisit then ignores them
            // all.
            if (manager?.AllEmployees != null)
            {
                foreach (var employee in manager.AllEmployees)
                {
                    var property = employee?.AssignedProperty;
                    if (employee == null || property == null || employee.Fired)
                        continue;

                    string code = property.PropertyCode;
                    if (!_bases.TryGetValue(code, out var place))
                    {
                        place = new Base { Code = code, Name = property.PropertyName };
                        _bases[code] = place;
                        Mod.Log($"Chatter: base {code} ({place.Name}) tracked.");
                    }
                    place.Staff.Add(employee);
                }

                // The centre is the mean of the staff's points: two employees at (0,0,0) and
                // (10,0,0) give (5,0,0).
                foreach (var place in _bases.Values)
                {
                    if (place.Staff.Count == 0)
                        continue;
                    var sum = Vector3.zero;
                    int n = 0;
                    foreach (var employee in place.Staff)
                    {
                        // The idle point where there is one, else where the employee stands.
                        var point = employee.WaitOutside?.IdlePoint;
                        sum += point != null ? point.position : employee.transform.position;
                        n++;
                    }
                    place.Center = sum / n;
                }
            }
        }

        /// <summary>
        /// Handles one player for this tick: updates their visit, works out whom they see, lets a
        /// crew watch take the turn, and otherwise runs the ordinary gates before saying at most
        /// one triggered line.
        /// </summary>
        private static void TickPlayer(Player player, float now, float scale)
        {
            string id = player.PlayerCode ?? player.PlayerName ?? "player";
            if (!_watchers.TryGetValue(id, out var watcher))
                _watchers[id] = watcher = new Watcher { Id = id };

            var position = player.transform.position;
            // The visit is updated first, so arriving or leaving takes effect on this same tick.
            UpdateVisit(watcher, player, position, now);

            Base? place = null;
            if (watcher.At != null && _bases.TryGetValue(watcher.At, out var current))
                place = current;
            // A player not at any base gets no line and keeps their gaze timers untouched.
            if (place == null)
                return;

            while (watcher.Bubbles.Count > 0 && watcher.Bubbles.Peek() < now - Window)
                watcher.Bubbles.Dequeue();

            var (head, forward) = ChatterFacts.View(player);
            bool busy = ChatterFacts.PlayerBusy(player);

            Employee? best = null;
            float bestAngle = 999f;
            _seenNow.Clear();
            _crewSeen.Clear();
            foreach (var employee in place.Staff)
            {
                if (!CanSpeak(employee))
                    continue;
                // Gaze is measured to a point 1.6 m above the employee's feet.
                var eye = employee.transform.position + Vector3.up * 1.6f;
                var toEmployee = eye - head;
                float distance = toEmployee.magnitude;
                float angle = Vector3.Angle(forward, toEmployee);
                if (distance > SeeDistance || angle > SeeAngle || !ChatterFacts.LineOfSight(head, eye, employee, player))
                    continue;

                // Counted as seen even before SeeTime has passed, so the gaze timer keeps running.
                _seenNow.Add(employee.Pointer);
                // Employees waiting outside and standing still make up the crew in view.
                if (employee.WaitOutside != null && employee.WaitOutside.Active && !Walking(employee))
                    _crewSeen.Add(employee);
                // The gaze timer starts on the first tick the employee is in view.
                if (!watcher.LookingSince.ContainsKey(employee.Pointer))
                    watcher.LookingSince[employee.Pointer] = now;
                if (now - watcher.LookingSince[employee.Pointer] < SeeTime)
                    continue;
                // Among employees looked at for at least SeeTime, the one nearest the centre of
                // view wins.
                if (angle < bestAngle)
                {
                    bestAngle = angle;
                    best = employee;
                }
            }

            // Dropping out of view for even one tick restarts that employee's 2 s timer.
            _lookedAway.Clear();
            foreach (var pair in watcher.LookingSince)
            {
                if (!_seenNow.Contains(pair.Key))
                    _lookedAway.Add(pair.Key);
            }
            foreach (var pointer in _lookedAway)
                watcher.LookingSince.Remove(pointer);

            // How long any employee has been in view without a break.
            if (_seenNow.Count == 0)
            {
                watcher.AnySince = -1f;
            }
            else if (watcher.AnySince < 0f)
            {
                watcher.AnySince = now;
            }

            // When a crew watch holds the turn, none of the ordinary lines are tried.
            if (TickWatch(place, watcher, player, now, scale, best, busy))
                return;

            // Employees in view for a while: a shorter gap between lines, and no window limit.
            bool unattended = watcher.AnySince >= 0f && now - watcher.AnySince >= WorkWatchAfter;
            float playerGap = (unattended ? WorkWatchGap : PlayerGap) * scale;

            // The gates below run in a fixed order, and only the first one that fails is logged.
            if (best == null)
            {
                Why(watcher, _seenNow.Count == 0 ? "no employee in view" : "looking for less than " + SeeTime + " s", now);
                return;
            }
            if (busy)
            {
                Why(watcher, "player is busy (phone, menu, dialogue, police)", now);
                return;
            }
            if (now - watcher.LastBubble < playerGap)
            {
                Why(watcher, "player budget: last line " + (int)(now - watcher.LastBubble) + " s ago", now);
                return;
            }
            // The window limit applies only while the player is not watching employees at work.
            if (!unattended && watcher.Bubbles.Count >= WindowMax)
            {
                Why(watcher, "player budget: " + WindowMax + " lines in 10 min", now);
                return;
            }

            // PickTrigger gets the gap in force, so it works with the same pacing.
            var pick = PickTrigger(place, watcher, player, best, now, scale, playerGap);
            if (pick == null)
            {
                Why(watcher, "no trigger due", now);
                return;
            }
            var speaker = pick.Value.Speaker!;

            // The speaker's own spot, not the player's, must be free of other bubbles.
            if (!Free(speaker.transform.position, now))
            {
                Why(watcher, "someone within " + AreaRadius + " m still speaks", now);
                return;
            }
            // Each employee's own gap is measured from their last line, whichever player it was
            // for.
            if (_employeeSpoke.TryGetValue(speaker.Pointer, out float last) && now - last < EmployeeGap * scale)
            {
                // "return" greets the watcher with several employees in a row, so it ignores
                // the employee gap.
                if (pick.Value.Name != "return")
                {
                    Why(watcher, speaker.FirstName + " spoke " + (int)(now - last) + " s ago", now);
                    return;
                }
            }

            var context = new ChatterContext(speaker, place.Code, player, pick.Value.Name);
            var line = Choose(place, context, false);
            if (line == null)
            {
                Why(watcher, "no line fits " + pick.Value.Name + " for " + speaker.FirstName, now);
                return;
            }
            // Say fails only when a placeholder in the line has no value; nothing is sent or
            // recorded then.
            if (!Say(place, speaker, line, context, now, 0))
            {
                Why(watcher, line.Key + " has a placeholder without value", now);
                return;
            }

            // Clearing Reason lets the next failure be logged even if it repeats the old one.
            watcher.Reason = null;
            watcher.LastBubble = now;
            watcher.Bubbles.Enqueue(now);
            Consume(place, watcher, pick.Value.Name, now, scale);
        }

        /// <summary>
        /// What the next line is about, said by the employee looked at: greetings still owed on a
        /// return come first, then the most urgent waiting event, then a stare (the player within
        /// StareDistance looking for StareTime), a pair line once the pair gap is over and a
        /// colleague stands within PairRadius, lingering once the player has stayed LingerAfter
        /// without a line for a full gap, and last an ordinary look at idle staff or at their work.
        /// </summary>
        private static Pick? PickTrigger(Base place, Watcher watcher, Player player, Employee best, float now, float scale, float playerGap)
        {
            if (watcher.ReturnRound > 0)
                return new Pick("return", best);
            var due = DueEvent(place, now);
            if (due != null)
                return new Pick(due, best);
            if (watcher.LookingSince.TryGetValue(best.Pointer, out float since) && now - since >= StareTime
                && Vector3.Distance(player.transform.position, best.transform.position) <= StareDistance)
                return new Pick("stare", best);
            if (now >= place.NextPair && place.Staff.Any(e => e != null && e.Pointer != best.Pointer && CanSpeak(e)
                && Vector3.Distance(e.transform.position, best.transform.position) <= PairRadius))
                return new Pick("pair", best);
            if (now - watcher.ArrivedAt >= LingerAfter * scale && now - watcher.LastBubble >= playerGap)
                return new Pick("linger", best);
            return new Pick(best.WaitOutside != null && best.WaitOutside.Active ? "look" : "work", best);
        }

        /// <summary>
        /// Who answers the speaker: the nearest colleague within ReplyRadius who can speak and
        /// stands still; the one the speaker answered only when nobody else is there.
        /// </summary>
        private static Employee? Responder(Base place, Employee speaker, Employee? before = null)
        {
            return place.Staff
                .Where(e => e != null && e.Pointer != speaker.Pointer && CanSpeak(e) && !Walking(e)
                    && Vector3.Distance(e.transform.position, speaker.transform.position) <= ReplyRadius)
                .OrderBy(e => before != null && e.Pointer == before.Pointer)
                .ThenBy(e => Vector3.Distance(e.transform.position, speaker.transform.position))
                .FirstOrDefault();
        }

        /// <summary>
        /// Books a said line against its trigger: return greetings count down, a pair line
        /// schedules the next pair, enter and arrive mark the visit, and a matching event is
        /// removed.
        /// </summary>
        private static void Consume(Base place, Watcher watcher, string trigger, float now, float scale)
        {
            if (trigger == "return")
            {
                // Return events are never queued, so after decrementing the round this returns
                // before any event is removed.
                watcher.ReturnRound--;
                // The next greeting 5 s later, not a full player gap afterwards.
                if (watcher.ReturnRound > 0)
                    watcher.LastBubble = now - PlayerGap * scale + 5f;
                return;
            }
            // With normal scale the next pair line comes 300 to 600 s later; rare doubles that.
            if (trigger == "pair")
                place.NextPair = now + Random.Range(PairMin, PairMax) * scale;
            if (trigger == "enter" || trigger == "arrive")
                watcher.EnterUsed = true;
            place.Events.RemoveAll(e => e.Trigger == trigger);
        }

        /// <summary>
        /// Finds the base whose staff centre is nearest. It then keeps, leaves or enters a visit,
        /// and on entering decides whether this is an arrival, a return or a plain entry.
        /// </summary>
        private static void UpdateVisit(Watcher watcher, Player player, Vector3 position, float now)
        {
            Base? nearest = null;
            float distance = float.MaxValue;
            foreach (var place in _bases.Values)
            {
                if (place.Staff.Count == 0)
                    continue;
                // To the centre of the base's employees.
                float fromCenter = Vector3.Distance(position, place.Center);
                if (fromCenter < distance)
                {
                    distance = fromCenter;
                    nearest = place;
                }
            }

            // A visit ends when the player is beyond LeaveRadius or another base's centre is now
            // nearer; the same call can then enter that other base.
            if (watcher.At != null)
            {
                if (nearest != null && nearest.Code == watcher.At && distance <= LeaveRadius)
                    return;
                Mod.Log($"Chatter: {watcher.Id} left {watcher.At}.");
                watcher.LastBase = watcher.At;
                watcher.At = null;
                watcher.LeftAtMinute = ChatterFacts.GameMinutes();
                // Greetings still owed are dropped once the player leaves.
                watcher.ReturnRound = 0;
            }

            if (nearest == null || distance > EnterRadius)
                return;

            // Gaze timers from before are cleared, so every arrival starts with fresh 2 s looks.
            watcher.At = nearest.Code;
            watcher.ArrivedAt = now;
            watcher.LookingSince.Clear();
            double away = double.IsNaN(watcher.LeftAtMinute)
                ? double.NaN : ChatterFacts.GameMinutes() - watcher.LeftAtMinute;

            string how;
            // Arriving by vehicle from a different base counts as an arrival, whatever time has
            // passed.
            if (watcher.LastBase != null && watcher.LastBase != nearest.Code && ChatterFacts.InVehicle(player))
            {
                Raise(nearest.Code, "arrive", 120f);
                how = "arrive from " + watcher.LastBase;
            }
            else if (!double.IsNaN(away) && away > 10d)
            {
                watcher.ReturnRound = Math.Min(3, nearest.Staff.Count);
                how = "return after " + (int)away + " game minutes";
            }
            else
            {
                Raise(nearest.Code, "enter", 120f);
                how = "enter";
            }
            Mod.Log($"Chatter: {watcher.Id} is at {nearest.Code} ({how}).");
        }

        /// <summary>
        /// An employee may speak only while active in the scene, employed, conscious and not
        /// already in a dialogue.
        /// </summary>
        private static bool CanSpeak(Employee employee)
            => employee != null
               && employee.gameObject.activeInHierarchy
               && !employee.Fired
               && employee.IsConscious
               && employee.DialogueHandler != null
               && !employee.DialogueHandler.IsDialogueInProgress;

        /// <summary>
        /// Logs why no line was said. It is called every tick, so it logs only when the reason
        /// changes and at least 10 s after the last logged one; a different reason within those 10
        /// s is not logged.
        /// </summary>
        private static void Why(Watcher watcher, string reason, float now)
        {
            // Every 0.5 s while nothing happens, so say it once per watcher and reason.
            if (reason == watcher.Reason || now - watcher.ReasonAt < 10f)
                return;
            watcher.Reason = reason;
            watcher.ReasonAt = now;
            Mod.Log($"Chatter: no line for {watcher.Id}: {reason}.");
        }

        /// <summary>
        /// An employee without a Movement component counts as standing still.
        /// </summary>
        private static bool Walking(Employee employee)
            => employee.Movement != null && employee.Movement.IsMoving;

        // Two lines playing at once read as worse than no bubble at all.
        private static bool Free(Vector3 at, float now)
        {
            foreach (var speech in _speeches)
            {
                if (speech.Until >= now && Vector3.Distance(speech.At, at) <= AreaRadius)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A hash of the GUID string, so one employee always has the same mood. The int arithmetic
        /// wraps on overflow, and masking the sign bit keeps the index non-negative. For a GUID
        /// string "ab": 17·31 + 97 = 624, 624·31 + 98 = 19442, and 19442 % 4 = 2, so "chiller".
        /// </summary>
        internal static string MoodOf(Employee employee)
        {
            int hash = 17;
            foreach (char c in employee.GUID.ToString())
                hash = hash * 31 + c;
            return Moods[(hash & 0x7fffffff) % Moods.Length];
        }

        // among null: any line fits; else only the lines with the given keys.
        private static ChatterLine? Choose(Base place, ChatterContext context, bool reply,
            IEnumerable<string>? among = null)
        {
            string mood = MoodOf(context.Speaker);
            var fitting = new List<(ChatterLine Line, float Weight)>();
            float total = 0f;
            // Keys in among that are not in the registry become null and are skipped below.
            IEnumerable<ChatterLine?> pool = among != null
                ? among.Select(k => ChatterRegistry.Lines.TryGetValue(k, out var l) ? l : null)
                : ChatterRegistry.Lines.Values;
            foreach (var line in pool)
            {
                if (line == null || line.IsReply != reply)
                    continue;
                // An ordinary line must list the trigger; a reply is chosen only from the answered
                // line's keys, whatever its triggers.
                if (!reply && !line.On.Contains(context.Trigger))
                    continue;
                // A line stays barred at this base until 50 newer lines have pushed it out of
                // Recent.
                if (place.Recent.Contains(line.Key) || !ChatterRegistry.Fits(line, context))
                    continue;
                // A line with conditions weighs more than one that always fits, smalltalk
                // weighs less, and a line of the speaker's own mood more than one of another.
                float weight = line.When.Length > 0 ? 3f + line.When.Length : 1f;
                if (line.Key.Contains(".smalltalk.", StringComparison.Ordinal))
                    weight *= 0.30f;
                if (line.Mood != null)
                    weight *= line.Mood == mood ? 2f : 0.5f;
                fitting.Add((line, weight));
                total += weight;
            }

            if (fitting.Count == 0)
                return null;
            // Each line takes a share of [0, total] as wide as its weight, and the roll picks the
            // share it falls into.
            float roll = Random.Range(0f, total);
            foreach (var (line, weight) in fitting)
            {
                roll -= weight;
                if (roll <= 0f)
                    return line;
            }
            // Reached only when rounding leaves the roll just above zero after the last line.
            return fitting[fitting.Count - 1].Line;
        }

        /// <returns>false when the line could not be said: a placeholder without value.</returns>
        private static bool Say(Base place, Employee speaker, ChatterLine line, ChatterContext context, float now, int depth, Employee? before = null)
        {
            var values = ChatterRegistry.Values(line, context);
            if (values == null)
                return false;

            // The host renders English only; each client renders again in its own language from
            // the same values, with this text passed along.
            string english = ChatterRegistry.Render(line.Key, "en", line.Text["en"], values);
            // Time on screen grows with length: 40 characters give 2 + 0.06 · 40 = 4.4 s.
            float seconds = 2f + 0.06f * english.Length;
            bool walking = Walking(speaker);
            // A walking speaker would move away, so no reply is scheduled while walking.
            bool answered = line.Replies.Length > 0 && depth < 2 && !walking;

            var packet = new Packet { Key = line.Key, English = english, Values = values, Npc = speaker.GUID.ToString(), Duration = seconds };
            string payload = Wire + JsonConvert.SerializeObject(packet);

            // Only players with a non-null Connection receive the line; a failed send is logged
            // and the rest still go out.
            int sent = 0;
            var players = Player.PlayerList;
            for (int i = 0; players != null && i < players.Count; i++)
            {
                var connection = players[i]?.Connection;
                if (connection == null)
                    continue;
                try
                {
                    NativeBus.SendToPeer(connection.ClientId, payload);
                    sent++;
                }
                catch (Exception ex)
                {
                    Mod.Warn($"Chatter: line to peer {connection.ClientId} failed: {ex.Message}");
                }
            }

            // When a reply is coming, the area stays blocked 4 s longer, since the reply follows 2
            // to 4 s after.
            _speeches.Add(new Speech { At = speaker.transform.position, Until = now + seconds + (answered ? 4f : 0f) });
            _employeeSpoke[speaker.Pointer] = now;
            place.Recent.AddLast(line.Key);
            while (place.Recent.Count > RecentPerBase)
                place.Recent.RemoveFirst();

            _spoken++;
            if (!_reportedFirst)
            {
                _reportedFirst = true;
                Mod.Log($"Chatter: first line of the session at {place.Code}.");
            }
            Mod.Log($"Chatter: {speaker.FirstName} at {place.Code} says {line.Key} ({context.Trigger}, depth {depth}{(walking ? ", walking" : string.Empty)}, {sent} peers): {english}");

            try { LineSpoken?.Invoke(line.Key, english, speaker); }
            catch (Exception ex) { Mod.Warn($"Chatter: an OnLineSpoken handler failed: {ex.Message}"); }

            if (answered)
            {
                var responder = Responder(place, speaker, before);
                if (responder != null)
                {
                    // If the reply is due 3 s from now, the speaker keeps looking at the responder
                    // for 6 s.
                    float at = now + Random.Range(2f, 4f);
                    _pending.Add(new Pending { Line = line, Base = place, Previous = speaker, At = at, Depth = depth + 1, Watcher = context.Watcher, Responder = responder });
                    // The speaker looks at the responder until just after the reply.
                    StaffReactions.LookAt(speaker, responder, at - now + 3f);
                }
            }
            return true;
        }

        /// <summary>
        /// Walks the list backwards so entries can be removed during the pass.
        /// </summary>
        private static void RunPending(float now)
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                var pending = _pending[i];
                // The responder turns toward the speaker once, about a second before replying.
                if (!pending.Turned && pending.Responder != null && pending.Previous != null && now >= pending.At - 1f)
                {
                    pending.Turned = true;
                    try { StaffReactions.LookAt(pending.Responder, pending.Previous, 6f); }
                    catch (Exception ex) { Mod.Warn($"Chatter: turning {pending.Responder.FirstName} to the speaker failed: {ex.Message}"); }
                }
                if (pending.At > now)
                    continue;
                // Removed before replying, so a reply that throws is logged once and never
                // retried.
                _pending.RemoveAt(i);
                try { Reply(pending, now); }
                catch (Exception ex) { Mod.Warn($"Chatter: reply to {pending.Line.Key} failed: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Says a scheduled reply if the first speaker can still speak. It keeps the chosen
        /// responder if they are still free, still and near; otherwise it picks a new one.
        /// </summary>
        private static void Reply(Pending pending, float now)
        {
            if (pending.Previous == null || !CanSpeak(pending.Previous))
                return;

            // The same colleague if still around, else who is there now.
            var responder = pending.Responder;
            if (responder == null || !CanSpeak(responder) || Walking(responder)
                || Vector3.Distance(responder.transform.position, pending.Previous.transform.position) > ReplyRadius + 1f)
                responder = Responder(pending.Base, pending.Previous);
            if (responder == null)
                return;

            var context = new ChatterContext(responder, pending.Base.Code, pending.Watcher, "reply");
            // Gives the reply's placeholders the first speaker's name.
            context.Cache["colleague"] = pending.Previous.FirstName;

            var line = Choose(pending.Base, context, true, pending.Line.Replies);
            if (line != null)
                Say(pending.Base, responder, line, context, now, pending.Depth, pending.Previous);
        }

        /// <summary>
        /// Runs on every machine that receives a message, the host included, and shows the bubble
        /// over the matching employee.
        /// </summary>
        private static void OnClient(string payload)
        {
            if (!payload.StartsWith(Wire, StringComparison.Ordinal))
                return;

            Packet? packet;
            try
            {
                // The prefix is stripped before parsing.
                packet = JsonConvert.DeserializeObject<Packet>(payload.Substring(Wire.Length));
            }
            catch (Exception ex)
            {
                Mod.Warn($"Chatter: unreadable line from the host: {ex.Message}");
                return;
            }
            if (packet == null)
            {
                Mod.Warn("Chatter: empty line from the host.");
                return;
            }

            // The speaker is found by comparing GUID strings across all employees; a line for an
            // employee this machine does not know is dropped.
            var manager = NetworkSingleton<EmployeeManager>.Instance;
            Employee? employee = null;
            if (manager?.AllEmployees != null)
            {
                foreach (var candidate in manager.AllEmployees)
                {
                    if (candidate == null || candidate.GUID.ToString() != packet.Npc)
                        continue;
                    employee = candidate;
                    break;
                }
            }

            if (employee == null)
            {
                Mod.Warn($"Chatter: line {packet.Key} for unknown employee {packet.Npc} dropped.");
                return;
            }

            string language = L10n.Language;
            string local = ChatterRegistry.Render(packet.Key, language, packet.English, packet.Values);
            // The duration comes from the English text on the host, so every language shows the
            // bubble equally long.
            employee.DialogueHandler.ShowWorldspaceDialogue(local, packet.Duration);

            if (!InstanceFinder.IsServer)
                Mod.Log($"Chatter: {employee.FirstName} says {packet.Key} [{language}]: {local}");
            else if (language != "en")
                Mod.Log($"Chatter: shown here in {language}: {local}");
        }

        /// <summary>
        /// Counts the players currently watching the crew at the given base; TickWatch plays the
        /// duo beat only when this is at least 2.
        /// </summary>
        internal static int WatchersAt(string baseCode)
        {
            int n = 0;
            foreach (var watcher in _watchers.Values)
            {
                if (watcher.WatchSince >= 0f && watcher.At == baseCode && Time.time - watcher.WatchSeen <= WatchGrace)
                    n++;
            }
            return n;
        }

        /// <returns>true while a watch at this base owns the turn, so the other lines do not
        /// also fire.</returns>
        private static bool TickWatch(Base place, Watcher watcher, Player player, float now, float scale, Employee? best, bool busy)
        {
            // Waiting employees in view.
            bool present = _crewSeen.Count > 0;

            // Once the grace has run out the watch ends; if the crew is back in view, a new watch
            // starts straight below.
            if (watcher.WatchSince >= 0f && now - watcher.WatchSeen > WatchGrace)
            {
                // The crew out of view for longer than the grace: the watch ends.
                EndWatch(place, watcher, player, now);
                if (!present)
                    return false;
            }

            if (present)
            {
                if (watcher.WatchSince < 0f)
                {
                    // A new watch may speak at once, but the first ladder beat still waits for its
                    // own number of seconds.
                    watcher.WatchSince = now;
                    watcher.WatchStep = 0;
                    watcher.NextBeat = now;
                    watcher.WeaponDone = watcher.DuoDone = false;
                    Mod.Log($"Chatter: {watcher.Id} starts watching the crew at {place.Code}.");
                }
                watcher.WatchSeen = now;
            }
            else if (watcher.WatchSince >= 0f && now - watcher.WatchSeen > WatchGrace)
            {
                EndWatch(place, watcher, player, now);
                return false;
            }

            if (watcher.WatchSince < 0f)
                return false;

            // Looking at an employee outside the crew: the other lines take the turn.
            if (best != null && !InCrew(best))
                return false;
            // Within the grace, or while the player is busy, the watch keeps the turn but says
            // nothing.
            if (!present || busy)
                return true;

            float watched = now - watcher.WatchSince;
            // Past the busy step, the crew's idle life is held back.
            if (watcher.WatchStep > BusyStep)
                StaffIdleLife.Suppress(place.Code, now + 10f);

            string? trigger;
            string? beat = null;
            // Drawing a weapon is answered once per watch, at once and ahead of the beat timer.
            if (!watcher.WeaponDone && ChatterFacts.HoldsWeapon(player))
            {
                trigger = "watch.weapon";
                watcher.WeaponDone = true;
            }
            else
            {
                if (now < watcher.NextBeat)
                    return true;

                // Somewhere in the base something has happened: answer that, no matter where
                // in the ladder the watcher is.
                beat = DueEvent(place, now);
                if (beat != null)
                {
                    trigger = beat;
                }
                else if (watcher.WatchStep < Ladder.Length)
                {
                    // Scale only shortens the ladder: on chatty, watch.address comes after 8 · 0.6
                    // = 4.8 s of watching, but on rare it still comes after 8 s.
                    if (watched < Ladder[watcher.WatchStep].At * Math.Min(scale, 1f))
                        return true;
                    trigger = Ladder[watcher.WatchStep].Key;
                }
                else
                {
                    trigger = LateBeats[Random.Range(0, LateBeats.Length)];
                }

                // From step 2 on, with two or more players watching this base, one ladder or late
                // beat per watch becomes the duo beat; events are never replaced.
                if (beat == null && !watcher.DuoDone && watcher.WatchStep >= 2 && WatchersAt(place.Code) >= 2)
                {
                    trigger = "watch.duo";
                    watcher.DuoDone = true;
                }
            }

            var speaker = WatchSpeaker(trigger, best, now);
            // With nobody able to speak, the beat is retried in 2 s without moving the ladder.
            if (speaker == null)
            {
                Why(watcher, "watch: no waiting employee free to speak", now);
                if (trigger == "watch.weapon")
                    watcher.WeaponDone = false;
                watcher.NextBeat = now + 2f;
                return true;
            }
            if (!Free(speaker.transform.position, now))
            {
                Why(watcher, "watch: someone within " + AreaRadius + " m still speaks", now);
                watcher.NextBeat = now + 2f;
                return true;
            }

            var context = new ChatterContext(speaker, place.Code, player, trigger);
            var line = Choose(place, context, false);
            // A watch beat without a fitting line falls back to a plain "look" line; a weapon beat
            // never does.
            if (line == null && trigger.StartsWith("watch.", StringComparison.Ordinal) && trigger != "watch.weapon")
            {
                context = new ChatterContext(speaker, place.Code, player, "look");
                line = Choose(place, context, false);
            }
            bool said = line != null && Say(place, speaker, line, context, now, 0);
            if (!said)
                Why(watcher, "watch: no line fits " + trigger + " for " + speaker.FirstName, now);
            else
            {
                watcher.LastBubble = now;
                watcher.Reason = null;
                WatchAct(place, trigger, speaker, player, now);
            }

            // A due event is spent once said; the ladder moves on said or not, so a hole in
            // the pool cannot stall the watch on the same line forever.
            bool extra = trigger.StartsWith("watch.", StringComparison.Ordinal)
                && trigger != "watch.weapon" && trigger != "watch.duo";
            if (said && !extra && Priority.ContainsKey(trigger))
                Consume(place, watcher, trigger, now, scale);

            // The ladder moves on whether the line was said or not.
            if (extra && watcher.WatchStep < Ladder.Length)
                watcher.WatchStep++;
            bool late = watcher.WatchStep >= Ladder.Length;
            // With normal scale, early beats come 10 to 20 s apart and late beats 15 to 30 s
            // apart; rare doubles both.
            watcher.NextBeat = now + Random.Range(late ? LateBeatMin : BeatMin, late ? LateBeatMax : BeatMax) * scale;

            // A long watch is remembered for the base.
            if (trigger == "watch.long")
                ChatterSave.MarkStarer(place.Code);
            return true;
        }

        /// <summary>
        /// Picks who speaks a watch beat. For the show beat, a rested bragger in the crew comes
        /// first. Otherwise it is the employee being looked at, if they are in the crew and rested,
        /// and failing that the first rested crew member. It returns null when everyone spoke
        /// within 40 s.
        /// </summary>
        private static Employee? WatchSpeaker(string trigger, Employee? best, float now)
        {
            Employee? speaker = null;
            if (trigger == "watch.show")
            {
                foreach (var employee in _crewSeen)
                {
                    if (MoodOf(employee) == "bragger" && Rested(employee, now))
                    {
                        speaker = employee;
                        break;
                    }
                }
            }
            if (speaker == null && best != null && InCrew(best) && Rested(best, now))
                speaker = best;
            if (speaker == null)
            {
                foreach (var employee in _crewSeen)
                {
                    if (Rested(employee, now))
                    {
                        speaker = employee;
                        break;
                    }
                }
            }
            return speaker;
        }

        /// <summary>
        /// Returns the highest-priority unexpired event that has a priority. On a tie the one
        /// earlier in the list wins, and re-raising moves an event to the end.
        /// </summary>
        private static string? DueEvent(Base place, float now)
        {
            string? found = null;
            int best = -1;
            foreach (var waiting in place.Events)
            {
                if (waiting.Until < now || !Priority.TryGetValue(waiting.Trigger, out int priority))
                    continue;
                if (priority > best)
                {
                    found = waiting.Trigger;
                    best = priority;
                }
            }
            return found;
        }

        /// <summary>
        /// Compares by native Pointer, not by object reference.
        /// </summary>
        private static bool InCrew(Employee employee)
        {
            foreach (var member in _crewSeen)
            {
                if (member.Pointer == employee.Pointer)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// An employee who has never spoken counts as rested; the 40 s gap is not scaled.
        /// </summary>
        private static bool Rested(Employee employee, float now)
            => !_employeeSpoke.TryGetValue(employee.Pointer, out var last) || now - last >= WatchEmployeeGap;

        /// <summary>
        /// Gives a said watch beat its body language; other triggers, events among them, have none.
        /// </summary>
        private static void WatchAct(Base place, string trigger, Employee speaker, Player player, float now)
        {
            switch (trigger)
            {
                case "watch.notice":
                    StaffReactions.LookAt(speaker, player, 6f);
                    StaffReactions.Emote(speaker, "Surprised", 2f);
                    break;
                case "watch.address":
                case "watch.joke":
                case "watch.long":
                    StaffReactions.LookAt(speaker, player, 6f);
                    break;
                case "watch.group":
                case "watch.duo":
                    // Everyone in view turns together.
                    foreach (var employee in _crewSeen)
                        StaffReactions.LookAt(employee, player, 5f);
                    break;
                case "watch.busy":
                    // The busy beat holds the crew's idle life back for LateBeatMax seconds.
                    StaffIdleLife.Suppress(place.Code, now + LateBeatMax);
                    break;
                case "watch.show":
                    StaffReactions.Dance(speaker, 4f);
                    break;
                case "watch.weapon":
                    foreach (var employee in _crewSeen)
                        StaffReactions.HandsUp(employee, 4f);
                    break;
            }
        }

        /// <summary>
        /// Ends the watch, and if it reached step 2 lets one waiting crew member say a relief line.
        /// Only the first idle, speakable waiting employee is tried; if someone near them is still
        /// speaking, no relief line is said.
        /// </summary>
        private static void EndWatch(Base place, Watcher watcher, Player player, float now)
        {
            float watched = now - watcher.WatchSince;
            bool briefed = watcher.WatchStep >= 2;
            Mod.Log($"Chatter: {watcher.Id} stops watching the crew at {place.Code} after {(int)watched} s (step {watcher.WatchStep}).");
            watcher.WatchSince = -1f;
            watcher.WatchStep = 0;
            if (!briefed)
                return;

            foreach (var employee in place.Staff)
            {
                if (!CanSpeak(employee) || Walking(employee) || employee.WaitOutside == null || !employee.WaitOutside.Active)
                    continue;
                if (!Free(employee.transform.position, now))
                    return;
                var context = new ChatterContext(employee, place.Code, player, "watch.relief");
                var line = Choose(place, context, false);
                if (line != null && Say(place, employee, line, context, now, 0))
                    watcher.LastBubble = now;
                return;
            }
        }
    }
}
