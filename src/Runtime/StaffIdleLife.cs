/*
 * Runs idle behaviour for employees, on the host only. Tick runs four times a second and keeps one
 * Waiter record per employee, keyed by his native pointer, and hands each record to Step. Step
 * takes a free employee through a settle delay, then Pick and Begin; Begin applies the prop,
 * animation bool and head IK, and the timed emotions follow while the activity runs. End removes
 * these piece by piece when time runs out, the employee is blocked, Suppress quiets his base or
 * the setting goes off. Every delay comes from a generator seeded per employee, and Reset wipes
 * all of this state for a new save.
 */
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Emotions;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Core.Equipping.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Other;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using MelonLoader;

namespace Based.Runtime;

/// <summary>
/// Employees with nothing to do smoke, drink, look at their phone or just stand around.
/// Only the host drives this. An employee who is free waits a while, then picks a
/// weighted activity, holds it for its duration and waits a gap before the next one.
/// As soon as he is blocked again, whatever he is doing ends.
/// </summary>
internal static partial class StaffIdleLife
{
    /// Seconds an employee waits once he is free before he first picks up something.
    private const float SettleMin = 5f, SettleMax = 90f;
    /// At most this share of a base's waiting employees hold the same activity
    /// (never less than one).
    private const float SameShare = 1f / 3f;
    /// Seconds between two activities.
    private const float GapMin = 20f, GapMax = 60f;
    /// Seconds between two ticks.
    private const float Interval = 0.25f;
    /// Label of the emotion override set while an activity runs.
    private const string EmotionLabel = "based_idle";

    /// <summary>The setting (MelonPreferences category "Based"), read live.</summary>
    internal static bool Enabled => _enabled?.Value ?? true;
    /// <summary>
    /// Null until Initialize runs, so Enabled reads true before then.
    /// </summary>
    private static MelonPreferences_Entry<bool> _enabled;

    /// <summary>
    /// Time.time at which Tick next does work; Reset sets it to 0 so the first tick after a load
    /// runs at once.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Base code mapped to the Time.time until which that base stays quiet. Expired entries stay
    /// until Reset and simply compare as past.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, float> _suppressed
        = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Pointers met this tick. Every listed employee gets a record, so a count lower than _waiters
    /// means some records belong to employees no longer listed.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<nint> _seen = new();
    /// <summary>
    /// Collected first because _waiters cannot be changed while its keys are enumerated.
    /// </summary>
    private static readonly System.Collections.Generic.List<nint> _gone = new();
    /// <summary>
    /// Reused by Pick on every draw so a draw allocates no list.
    /// </summary>
    private static readonly System.Collections.Generic.List<IdleActivity> _options = new();
    /// <summary>
    /// Keyed by the employee's native pointer, so one game object keeps one record across ticks
    /// even when its managed wrappers differ.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<nint, Waiter> _waiters = new();

    /// <summary>One employee's idle state: the running activity, what it put in his
    /// hand, and his timers.</summary>
    private sealed class Waiter
    {
        internal string Name = "";
        /// <summary>
        /// -1 means not settled. Step sets it to now plus a settle roll on the first free tick and
        /// back to -1 whenever he is blocked, so every spell of work restarts the settle delay.
        /// </summary>
        internal float NextStart = -1f;
        /// <summary>
        /// Property code, refreshed every tick. An unassigned employee gets "" and shares crowd
        /// counts and quiet periods with the other unassigned ones.
        /// </summary>
        internal string Base = "";
        /// <summary>
        /// Replaced in Tick by a generator seeded from the employee's GUID.
        /// </summary>
        internal System.Random Rng = new();
        internal IdleActivity Current;
        internal float Ends;
        internal float NextEmotion;
        /// <summary>
        /// Handler is set by the EquippableData route and Prop by the asset-path route, so an
        /// activity fills at most one of them.
        /// </summary>
        internal IEquippedItemHandler Handler;
        internal AvatarEquippable Prop;
        /// <summary>
        /// Set only after the animation bool call succeeds, so End resets only a bool that was
        /// actually set.
        /// </summary>
        internal bool BoolSet;
        /// <summary>
        /// True when Blocked found nothing this tick; Crowd counts only these employees.
        /// </summary>
        internal bool Waiting;

        /// <summary>A uniform value between min and max.</summary>
        internal float Roll(float min, float max) => min + (float)Rng.NextDouble() * (max - min);
    }

    /// <summary>The cigarette equippable, looked up once per session; when it is missing
    /// the activity is left out.</summary>
    private static EquippableData _cigarette;
    /// <summary>
    /// Set on the first lookup, so a failed lookup is not repeated on every start.
    /// </summary>
    private static bool _cigaretteLooked;
    /// <summary>
    /// One-time log flags. Reset re-arms the first; the off flag is re-armed whenever a tick runs
    /// enabled.
    /// </summary>
    private static bool _reportedFirst, _reportedOff;

    /// <summary>Raised when an activity starts, with its id and the employee.</summary>
    internal static event System.Action<string, Employee> ActivityStarted;

    /// <summary>Registers the setting and the built-in activities; run once at
    /// start-up.</summary>
    internal static void Initialize()
    {
        // Enabled reads the entry's Value on each call, so toggling takes effect on the next tick.
        _enabled = MelonPreferences.CreateCategory("Based", "Based")
            .CreateEntry("IdleAnimations", true, "Idle animations",
                "Employees without work smoke, drink or check their phone while they wait.");

        // Weights are relative. The five sum to 3.8, so when all five are options the cigarette
        // comes up 1/3.8, about 26%. It passes a delegate, so the lookup waits until the first
        // start.
        IdleActivities.Register(new IdleActivity("based.cigarette")
        {
            Weight = 1f, Equippable = Cigarette,
        });
        IdleActivities.Register(new IdleActivity("based.coffee")
        {
            Weight = 0.6f, EquippableAssetPath = "Avatar/Equippables/Coffee",
            AnimationBool = "Drinking",
        });
        IdleActivities.Register(new IdleActivity("based.cuke")
        {
            Weight = 0.4f, EquippableAssetPath = "Avatar/Equippables/Cuke",
            AnimationBool = "Drinking",
        });
        // The phone cycles through these emotions. A null IkWeight leaves head IK alone, and End
        // then skips the IK reset.
        IdleActivities.Register(new IdleActivity("based.phone")
        {
            Weight = 1f, EquippableAssetPath = "Avatar/Equippables/Phone_Lowered",
            Emotions = new[] { "Surprised", "Annoyed", "Neutral" }, IkWeight = null,
        });
        // No prop or bool; it lasts as long as a gap between activities, 20 to 60 s.
        IdleActivities.Register(new IdleActivity("based.stand")
        {
            Weight = 0.8f, MinSeconds = GapMin, MaxSeconds = GapMax, IkWeight = null,
        });
        Mod.Log($"Idle animations are {(Enabled ? "on" : "off")} " +
            "(MelonPreferences Based.IdleAnimations).");
    }

    /// <summary>New save, new state.</summary>
    internal static void Reset()
    {
        // Records are dropped without calling End.
        _waiters.Clear();
        _suppressed.Clear();
        _next = 0f;
        _reportedFirst = _reportedOff = false;
        IdleActivities.ResetSession();
    }

    /// <summary>Drives every employee, every 250 ms, and drops the records of employees
    /// that are gone.</summary>
    internal static void Tick()
    {
        // The throttle is advanced before the host check, so clients also return early at most
        // four times a second.
        float now = UnityEngine.Time.time;
        if (now < _next) return;
        _next = now + Interval;
        // Only the host drives animations.
        if (!Il2CppFishNet.InstanceFinder.IsServer) return;
        if (!Enabled)
        {
            // Switched off: everything running is put away and reported once.
            if (_waiters.Count > 0)
            {
                // StopAll empties _waiters, so later ticks skip this branch. Turning the setting
                // back on starts fresh records with new settle delays.
                StopAll("idle animations were turned off");
                if (!_reportedOff)
                {
                    _reportedOff = true;
                    Mod.Log("Idle animations turned off; every running activity ended.");
                }
            }
            return;
        }
        _reportedOff = false;
        EmployeeManager em = NetworkSingleton<EmployeeManager>.Instance;
        if (em?.AllEmployees == null) return;
        _seen.Clear();
        foreach (Employee employee in em.AllEmployees)
        {
            if (employee == null) continue;
            nint key = employee.Pointer;
            _seen.Add(key);
            if (!_waiters.TryGetValue(key, out Waiter waiter))
            {
                // A new record starts with NextStart -1, so his first free tick rolls a settle
                // delay.
                waiter = new Waiter { Name = employee.FirstName, Rng = new System.Random(Seed(employee)) };
                _waiters[key] = waiter;
            }
            // Refreshed every tick, so a reassigned employee moves at once into his new base's
            // crowd and quiet period.
            waiter.Base = employee.AssignedProperty?.PropertyCode ?? "";
            // A failure ends this employee's activity and makes him wait a full gap;
            // the others go on.
            try { Step(employee, waiter, now); }
            catch (System.Exception ex)
            {
                Mod.Warn($"Idle animation of {waiter.Name} failed: {ex.Message}");
                SafeEnd(employee, waiter, "an error");
                // If he is blocked on a later tick, Step overwrites this with -1.
                waiter.NextStart = now + GapMax * Scale;
            }
        }
        if (_seen.Count != _waiters.Count)
        {
            _gone.Clear();
            foreach (nint key in _waiters.Keys) if (!_seen.Contains(key)) _gone.Add(key);
            foreach (nint key in _gone)
            {
                // The log line appears only when an activity was running.
                if (_waiters[key].Current != null)
                    Mod.Log($"Idle animation of {_waiters[key].Name} dropped: the employee is gone.");
                _waiters.Remove(key);
            }
        }
    }

    /// <summary>Factor applied to every duration.</summary>
    private static float Scale => 1f;

    /// <summary>Why the employee cannot idle now, or null when he is free: idle life is for
    /// conscious employees who still work here and wait outside with nothing to do.</summary>
    private static string Blocked(Employee employee)
    {
        if (employee.Fired) return "he was fired";
        if (!employee.IsConscious) return "he is not conscious";
        if (employee.WaitOutside == null || !employee.WaitOutside.Active) return "he has work";
        return null;
    }

    /// <summary>One employee's tick: a blocked employee ends his activity; a free one
    /// settles first, then runs out his activity or picks the next one.</summary>
    private static void Step(Employee employee, Waiter waiter, float now)
    {
        // Blocked gives a reason string, or null when he is free.
        string why = Blocked(employee);
        // Updated before anything else, so Crowd sees this tick's state for this employee.
        waiter.Waiting = why == null;
        if (why != null)
        {
            // Blocked mid-activity means ending it right away.
            if (waiter.Current != null) End(employee, waiter, why);
            // His next free tick rolls a fresh settle delay of 5 to 90 s.
            waiter.NextStart = -1f;
            return;
        }
        if (waiter.NextStart < 0f)
        {
            // For example, a NextDouble of 0.5 gives 5 + 0.5 × 85 = 47.5 s.
            waiter.NextStart = now + waiter.Roll(SettleMin, SettleMax) * Scale;
            return;
        }
        if (waiter.Current != null)
        {
            if (now >= waiter.Ends)
            {
                End(employee, waiter, "its time ran out");
                waiter.NextStart = now + waiter.Roll(GapMin, GapMax) * Scale;
                return;
            }
            string[] emotions = waiter.Current.Emotions;
            // NextEmotion is advanced before the manager check, so a missing manager just waits
            // for the next emotion gap.
            if (emotions != null && emotions.Length > 0 && now >= waiter.NextEmotion)
            {
                waiter.NextEmotion = now + waiter.Roll(
                    waiter.Current.EmotionGapMin, waiter.Current.EmotionGapMax) * Scale;
                Avatar looks = employee.Avatar;
                AvatarEmotionManager manager = looks?.EmotionManager;
                if (manager == null) return;
                // A random emotion from the activity's list, under our own label.
                manager.AddEmotionOverride(
                    emotions[waiter.Rng.Next(emotions.Length)], EmotionLabel, 2f, 1);
            }
            return;
        }
        // Still settling or in a gap.
        if (now < waiter.NextStart) return;
        // While the boss is watching this base nothing starts; try again after.
        if (_suppressed.TryGetValue(waiter.Base, out float quietUntil) && now < quietUntil)
        {
            waiter.NextStart = quietUntil + waiter.Roll(GapMin, GapMax) * Scale;
            return;
        }
        IdleActivity pick = Pick(employee, waiter);
        // With no pick he waits a full random gap; after a failed start, which Begin has already
        // broken, he retries after a fixed 20 s.
        if (pick == null) waiter.NextStart = now + waiter.Roll(GapMin, GapMax) * Scale;
        else if (!Begin(employee, waiter, pick, now)) waiter.NextStart = now + GapMin * Scale;
    }

    /// <summary>The boss is watching a base until the given time: every employee there
    /// who is mid-activity stops now, and none starts one before then. A later call only
    /// extends the time.</summary>
    internal static void Suppress(string baseCode, float until)
    {
        // Fresh when the base has no entry or its entry has already expired.
        bool fresh = !_suppressed.TryGetValue(baseCode, out float had)
            || had < UnityEngine.Time.time;
        // An active quiet period only grows. With had = 300, until = 280 returns here; until = 320
        // extends it with no sweep, because that base's activities were already ended and none can
        // start.
        if (!fresh && had >= until) return;
        _suppressed[baseCode] = until;
        // Only a new quiet period sweeps the base.
        if (!fresh) return;
        EmployeeManager em = NetworkSingleton<EmployeeManager>.Instance;
        int stopped = 0;
        if (em?.AllEmployees != null)
        {
            foreach (Employee employee in em.AllEmployees)
            {
                if (employee == null || !_waiters.TryGetValue(employee.Pointer, out Waiter waiter)
                    || waiter.Base != baseCode || waiter.Current == null) continue;
                SafeEnd(employee, waiter, "the boss watches");
                // He resumes after the quiet period plus a gap.
                waiter.NextStart = until + waiter.Roll(GapMin, GapMax) * Scale;
                stopped++;
            }
        }
        Mod.Log($"Idle: the crew at {baseCode} looks busy until {(int)until} s " +
            $"({stopped} activities ended).");
    }

    /// <summary>A stable seed per employee, taken from his GUID, so employees do not
    /// roll in step.</summary>
    private static int Seed(Employee employee)
    {
        // A hand-rolled hash, since string.GetHashCode is randomized per process in .NET and would
        // change the seeds between runs. In C#'s default unchecked context the multiply wraps on
        // overflow.
        int hash = 17;
        string guid = employee.GUID.ToString();
        for (int i = 0; i < guid.Length; i++) hash = hash * 31 + guid[i];
        return hash;
    }

    /// <summary>How many of this base's waiting employees hold this activity, out of how
    /// many wait - the cap's arithmetic (Pick).</summary>
    private static (int, int) Crowd(string baseCode, IdleActivity activity)
    {
        // The employee who is picking is free with no activity, so he counts as waiting but not as
        // holding.
        int holding = 0, waiting = 0;
        foreach (Waiter other in _waiters.Values)
        {
            if (other.Base != baseCode || !other.Waiting) continue;
            waiting++;
            // Reference comparison: holders of the same registered instance.
            if (other.Current == activity) holding++;
        }
        return (holding, waiting);
    }

    /// <summary>Draws the next activity: a weighted roll over the usable ones whose
    /// condition holds, leaving out those that already have their share of the base's
    /// waiting employees (rounded up, at least one). Null when none is left.</summary>
    private static IdleActivity Pick(Employee employee, Waiter waiter)
    {
        System.Collections.Generic.List<IdleActivity> options = _options;
        options.Clear();
        float total = 0f;
        foreach (IdleActivity activity in IdleActivities.All)
        {
            if (!IdleActivities.Usable(activity)) continue;
            try { if (activity.Condition != null && !activity.Condition(employee)) continue; }
            // One throwing condition is one bad activity, not a dead pool.
            catch (System.Exception ex) { IdleActivities.Break(activity, $"its condition threw {ex.Message}"); continue; }
            (int holding, int waiting) = Crowd(waiter.Base, activity);
            // The cap is ceil(waiting / 3), at least 1. With 7 waiting the cap is 3, so an
            // activity held by 3 is left out; with 2 waiting the cap is ceil(0.67) = 1.
            if (holding >= System.Math.Max(1, (int)System.Math.Ceiling(waiting * SameShare))) continue;
            options.Add(activity);
            total += activity.Weight;
        }
        if (options.Count == 0) return null;
        // The roll lies between 0 and the weight total. With cigarette 1, coffee 0.6 and phone 1,
        // total 2.6, a roll of 1.3 leaves 0.3 after the cigarette and -0.3 after coffee, so coffee
        // is picked.
        float roll = waiter.Roll(0f, total);
        foreach (IdleActivity activity in options)
        {
            roll -= activity.Weight;
            if (roll <= 0f) return activity;
        }
        // Reached only when float rounding leaves the roll just above zero after the last weight.
        return options[options.Count - 1];
    }

    /// <summary>Starts an activity on this employee: callback, prop, animation and head
    /// IK, then the broadcast. A failed start breaks the activity for this session and
    /// undoes what was already applied.</summary>
    private static bool Begin(Employee employee, Waiter waiter, IdleActivity activity, float now)
    {
        // Current is set before anything is applied, so SafeEnd in the catch below finds it and
        // undoes the parts that took. End also calls OnEnd, even when OnBegin itself threw.
        waiter.Current = activity;
        waiter.Ends = now + waiter.Roll(activity.MinSeconds, activity.MaxSeconds) * Scale;
        waiter.NextEmotion = now + waiter.Roll(
            activity.EmotionGapMin, activity.EmotionGapMax) * Scale;
        try
        {
            activity.OnBegin?.Invoke(employee);
            if (activity.Equippable != null)
            {
                EquippableData data = activity.Equippable();
                if (data == null) throw new System.InvalidOperationException("its equippable is missing");
                // The returned handler is kept because End passes it to Unequip.
                waiter.Handler = employee.Equip_Networked(data);
                if (waiter.Handler == null) throw new System.InvalidOperationException("the game returned no equipped item");
            }
            else if (!string.IsNullOrEmpty(activity.EquippableAssetPath))
            {
                // The returned equippable is kept so End can check that it is still the one in the
                // hand.
                waiter.Prop = employee.SetEquippable_Networked_Return(null, activity.EquippableAssetPath);
                if (waiter.Prop == null)
                    throw new System.InvalidOperationException($"no equippable at {activity.EquippableAssetPath}");
            }
            if (!string.IsNullOrEmpty(activity.AnimationBool))
            {
                employee.SetAnimationBool_Networked(null, activity.AnimationBool, true);
                waiter.BoolSet = true;
            }
            // A missing avatar or look controller skips this silently.
            if (activity.IkWeight.HasValue) employee.Avatar?.LookController?.OverrideIKWeight(activity.IkWeight.Value);
        }
        catch (System.Exception ex)
        {
            IdleActivities.Break(activity, ex.Message);
            SafeEnd(employee, waiter, "its start failed");
            return false;
        }
        // The start already stands here, so a throwing handler is only logged.
        try { ActivityStarted?.Invoke(activity.Id, employee); }
        catch (System.Exception ex) { Mod.Warn($"An OnIdleActivityStarted handler failed: {ex.Message}"); }
        // Logged once between Resets.
        if (!_reportedFirst)
        {
            _reportedFirst = true;
            Mod.Log($"Idle animations running: {waiter.Name} started {activity.Id}.");
        }
        return true;
    }

    /// <summary>
    /// Runs End and, if it throws anyway, clears the fields End would clear, so the next tick
    /// treats him as free.
    /// </summary>
    private static void SafeEnd(Employee employee, Waiter waiter, string why)
    {
        try { End(employee, waiter, why); }
        catch (System.Exception ex)
        {
            Mod.Warn($"Idle animation of {waiter.Name} not cleaned up: {ex.Message}");
            waiter.Current = null;
            waiter.Handler = null;
            waiter.Prop = null;
            waiter.BoolSet = false;
        }
    }

    /// <summary>Puts one activity down, every piece on its own so a failed unequip still
    /// lets go of the emotion and the head. The prop is only removed while it is still
    /// the one in the hand; otherwise the hand is left as it is.</summary>
    private static void End(Employee employee, Waiter waiter, string why)
    {
        IdleActivity activity = waiter.Current;
        if (activity == null) return;
        // Cleared first, so a repeated End returns at the check above.
        waiter.Current = null;
        if (waiter.BoolSet)
            Step("animation reset",
                () => employee.SetAnimationBool_Networked(null, activity.AnimationBool, false));
        waiter.BoolSet = false;
        if (waiter.Handler != null)
            Step("unequip", () => employee.Unequip(waiter.Handler));
        waiter.Handler = null;
        if (waiter.Prop != null)
        {
            AvatarEquippable prop = waiter.Prop;
            Step("prop removal", () =>
            {
                AvatarEquippable current = employee.Avatar?.CurrentEquippable;
                // Native pointers are compared because two managed wrappers can stand for the same
                // game object.
                if (current != null && current.Pointer == prop.Pointer)
                    employee.SetEquippable_Networked_Return(null, string.Empty);
                else
                    Mod.Log($"Idle: {waiter.Name} no longer holds the {activity.Id} prop; the hand is left as it is.");
            });
        }
        waiter.Prop = null;
        if (activity.Emotions is { Length: > 0 })
            Step("emotion reset", () => employee.Avatar?.EmotionManager?.RemoveEmotionOverride(EmotionLabel));
        if (activity.IkWeight.HasValue)
            Step("head IK reset", () => employee.Avatar?.LookController?.ResetIKWeight());
        if (activity.OnEnd != null)
            Step("end callback", () => activity.OnEnd(employee));

        // Each piece runs in its own try, so one failure is logged and the pieces after it still
        // run.
        void Step(string what, System.Action step)
        {
            try { step(); }
            catch (System.Exception ex)
            {
                Mod.Warn($"Idle animation of {waiter.Name}: {what} failed: {ex.Message}");
            }
        }
    }

    /// <summary>Ends every running activity and forgets all employees.</summary>
    private static void StopAll(string why)
    {
        EmployeeManager em = NetworkSingleton<EmployeeManager>.Instance;
        // Only employees still listed are ended; the records of any others are simply cleared
        // below.
        if (em?.AllEmployees != null)
            foreach (Employee employee in em.AllEmployees)
                if (employee != null && _waiters.TryGetValue(employee.Pointer, out Waiter waiter))
                    SafeEnd(employee, waiter, why);
        _waiters.Clear();
    }

    // ------------------------------------------------------------------
    // The lit cigarette, from the game's own prefab.
    // ------------------------------------------------------------------

    private static EquippableData Cigarette()
    {
        // After the first lookup the cached result is returned, even when it is null.
        if (_cigarette != null || _cigaretteLooked) return _cigarette;
        _cigaretteLooked = true;
        // The prefab is first looked up in the game's Resources.
        _cigarette = UnityEngine.Resources.Load<EquippableData>("equippables/cigarette/Cigarette");
        if (_cigarette == null)
            // Fallback: any SmokeCigarette behaviour in the scene holds the reference.
            foreach (SmokeCigarette smoke in UnityEngine.Object.FindObjectsOfType<SmokeCigarette>())
                if (smoke != null && smoke._cigarette != null) { _cigarette = smoke._cigarette; break; }
        // Logged once per lookup.
        Mod.Log("Idle: the cigarette " + (_cigarette != null
            ? "was found." : "is missing; employees do not smoke."));
        return _cigarette;
    }
}
