/*
 * On the host, every two seconds of unscaled time, Tick visits the employees of each listed site's
 * property, each property once, and asks Stuck for a reason. Stuck employees are tracked by native
 * pointer in _watch. When the same reason has held for Grace seconds, Rescue warps the employee to
 * a point from TryNearest and cycles its NavMesh agent. It tries the employee's own position first
 * when it stands off the mesh, then its idle point, then the property's NPC spawn point. Since is
 * reset after each attempt, so an unresolved case is tried again about six seconds later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppFishNet;
using UnityEngine;
using UnityEngine.AI;

namespace Based.Runtime;

/// <summary>
/// Keeps landlord staff at a Based property walking instead of standing still.
///
/// An employee walks with its own movement script over a plain Unity NavMesh agent. A warp
/// is free to land the agent anywhere: off the NavMesh, or on a floor that no one on the
/// mesh can reach.
///
/// So the host, which owns the truth, keeps a watch on every employee of a Based property and
/// puts one that has stood stuck for a while back on the NavMesh, at the nearest point
/// that is reachable. Checked on the host only: the result replicates through the game's own
/// position sync.
/// </summary>
internal static partial class StaffRescue
{
    /// <summary>
    /// Seconds of unscaled time between checks, so pausing or changing time scale does not change
    /// the cadence.
    /// </summary>
    private const float Interval = 2f;
    /// <summary>
    /// Seconds that the same stuck reason must persist before a rescue is attempted.
    /// </summary>
    private const float Grace = 6f;
    private const float MaxRise = 1f;
    private const float IdleReach = 2f;
    /// <summary>Sample radii tried in order. Closest point that is walkable; the first hit wins.</summary>
    private static readonly float[] Radii = { 0.5f, 1f, 2f, 3f, 5f, 7.5f, 10f };

    /// <summary>
    /// Since is the unscaled time when the current reason was first seen or when the last rescue
    /// was attempted.
    /// </summary>
    private sealed class Watch
    {
        internal float Since;
        internal string Reason = "";
    }

    /// <summary>
    /// Keyed by the employee's native Pointer, so the same in-game object always maps to the same
    /// entry.
    /// </summary>
    private static readonly Dictionary<nint, Watch> _watch = new();
    private static float _next;
    private static bool _reported;
    /// <summary>
    /// Null until AweLoaded first runs; the scan result is cached after that.
    /// </summary>
    private static bool? _awe;

    internal static void Reset()
    {
        // _awe is left cached, so the mod list is scanned at most once.
        _watch.Clear();
        _next = 0f;
        _reported = false;
    }

    private static bool AweLoaded()
    {
        if (_awe != null)
        {
            return _awe.Value;
        }

        _awe = false;
        // The loop does not stop at a match; any matching registered mod sets the flag.
        foreach (var melon in MelonLoader.MelonBase.RegisteredMelons)
        {
            if (melon?.Info?.Name == "Actually Working Employees")
            {
                _awe = true;
            }
        }

        Mod.Log($"Staff check: Actually Working Employees is {(_awe.Value ? "loaded; employees with a live work walk are left to it." : "not loaded.")}");
        return _awe.Value;
    }

    internal static void Tick(IReadOnlyList<Based.Content.SiteDefinition> sites)
    {
        if (Time.unscaledTime < _next)
        {
            return;
        }

        // The next check is scheduled before the server test, so clients also pass through here
        // only once per interval.
        _next = Time.unscaledTime + Interval;
        if (!InstanceFinder.IsServer)
        {
            return;
        }

        var propertyManager = Il2CppScheduleOne.DevUtilities.Singleton<
            Il2CppScheduleOne.Property.PropertyManager>.Instance;
        if (propertyManager == null)
        {
            return;
        }

        int watched = 0;
        var seen = new HashSet<nint>();
        var checkedProperties = new HashSet<string>();
        foreach (var site in sites)
        {
            var property = propertyManager.GetProperty(site.Base.PropertyId);
            if (property == null || property.Employees == null)
            {
                continue;
            }

            // Several sites can resolve to the same property, so each PropertyCode is checked only
            // once per round.
            if (!checkedProperties.Add(property.PropertyCode))
            {
                continue;
            }

            var employees = property.Employees;
            for (int i = 0; i < employees.Count; i++)
            {
                var employee = employees[i];
                if (employee == null)
                {
                    continue;
                }

                // Counts every non-null employee, including those whose check throws.
                watched++;
                try
                {
                    Check(employee, property, seen);
                }
                catch (Exception e)
                {
                    Mod.Warn($"Staff check of {employee.FirstName} at {property.PropertyCode} failed: {e.Message}");
                }
            }
        }

        // Keys of watch entries whose employee was not found stuck this round are collected first,
        // because removing while enumerating Keys would throw.
        var stuck = new List<nint>();
        foreach (nint key in _watch.Keys)
        {
            if (!seen.Contains(key))
            {
                stuck.Add(key);
            }
        }

        for (int i = 0; i < stuck.Count; i++)
        {
            _watch.Remove(stuck[i]);
        }

        // Logged once per session, on the first round that finds any employees.
        if (!_reported && watched > 0)
        {
            _reported = true;
            Mod.Log($"Staff check: watching {watched} employees of Based properties for standing off the NavMesh or out of reach; {_watch.Count} stuck now.");
        }
    }

    private static void Check(Il2CppScheduleOne.Employees.Employee employee, Il2CppScheduleOne.Property.Property property,
        HashSet<nint> seen)
    {
        nint key = employee.Pointer;
        string? stuck = Stuck(employee);
        // Null means not stuck: any watch on the employee ends, with a log line only if one
        // existed.
        if (stuck == null)
        {
            if (_watch.Remove(key))
            {
                Mod.Log($"Staff check: {Who(employee, property)} is free again at {At(employee.transform.position)}.");
            }

            return;
        }

        seen.Add(key);
        // A new or changed reason restarts the clock. For example, a reason first seen at t=100
        // waits through the ticks at 102 and 104, triggers a rescue at 106 and, if it persists,
        // another at 112.
        if (!_watch.TryGetValue(key, out Watch? w) || w!.Reason != stuck)
        {
            _watch[key] = new Watch { Reason = stuck, Since = Time.unscaledTime };
            Mod.Log($"Staff check: {Who(employee, property)} {stuck} at {At(employee.transform.position)}; moving it in {Grace.ToString("0", CultureInfo.InvariantCulture)} s if it stays so.");
            return;
        }

        if (Time.unscaledTime - w.Since < Grace)
        {
            return;
        }

        Rescue(employee, property, stuck);
        // Reset whether or not Rescue managed to move the employee.
        w.Since = Time.unscaledTime;
    }

    /// <summary>
    /// Why the employee is stuck, or null. One off the NavMesh is stuck; so is one waiting
    /// outside more than IdleReach from an idle point that no path reaches within MaxRise of it.
    /// With Actually Working Employees loaded, an employee on a live work walk is left to it.
    /// </summary>
    private static string? Stuck(Il2CppScheduleOne.Employees.Employee employee)
    {
        NavMeshAgent agent = employee.Movement?._agent;
        if (agent == null || !agent.enabled) return null;
        if (!agent.isOnNavMesh) return "stands off the NavMesh";
        if (AweLoaded() && agent.hasPath) return null;
        Transform? spot = employee.WaitOutside?.IdlePoint;
        if (spot == null || !employee.WaitOutside.Active) return null;
        Vector3 where = employee.transform.position;
        if (Vector3.Distance(where, spot.position) <= IdleReach) return null;
        var path = new NavMeshPath();
        var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = NavMesh.AllAreas };
        bool reached = NavMesh.CalculatePath(where, spot.position, filter, path) && path.status == NavMeshPathStatus.PathComplete
            && path.corners.Length > 0 && Mathf.Abs(path.corners[path.corners.Length - 1].y - spot.position.y) <= MaxRise;
        return reached ? null : "cannot reach its idle point";
    }

    private static void Rescue(Il2CppScheduleOne.Employees.Employee employee,
        Il2CppScheduleOne.Property.Property property, string stuck)
    {
        NavMeshAgent agent = employee.Movement._agent;
        Vector3 where = employee.transform.position;
        Transform? spot = employee.WaitOutside?.IdlePoint;

        string from;
        Vector3 target;
        // Default refusal for the fallbacks. Only the exact reason "stands off the NavMesh" tries
        // the employee's own position, so any other reason is reported with this text.
        string refusal = "it is on a NavMesh island";

        // An employee far off the mesh goes back to the nearest point on it, within reach.
        if (stuck == "stands off the NavMesh" && TryNearest(where, agent.agentTypeID, out target, out refusal))
        {
            from = $"the nearest walkable floor, {Vector3.Distance(where, target).ToString("0.0", CultureInfo.InvariantCulture)} m away";
        }
        // One out of reach goes to its idle point, or else to the property's employee spawn point.
        else if (spot != null && TryNearest(spot.position, agent.agentTypeID, out target, out _))
        {
            // The fallbacks discard their own refusal, so the message keeps the reason from the
            // first attempt.
            from = $"its idle point ({refusal})";
        }
        else if (property.NPCSpawnPoint != null && TryNearest(property.NPCSpawnPoint.position, agent.agentTypeID, out target, out _))
        {
            from = $"the property's employee spawn point ({refusal}, and its idle point has no NavMesh)";
        }
        else
        {
            Mod.Warn($"Staff check: {Who(employee, property)} {stuck} at {At(where)} and was not moved: {refusal}, and neither its idle point nor the property's employee spawn point has NavMesh.");
            return;
        }

        employee.Movement.Warp(target);

        // Cycling the agent is what restarts path calculation once it is back on the mesh,
        // the same as disabling and re-enabling its component.
        agent.enabled = false;
        agent.enabled = true;

        // isOnNavMesh is read after the agent has been cycled, so the log shows whether the warp
        // actually landed on the mesh.
        Mod.Warn($"Staff check: moved {Who(employee, property)} from {At(where)} to {At(employee.transform.position)}: it {stuck} for {Grace.ToString("0", CultureInfo.InvariantCulture)} s; warped to {from}; on the NavMesh now: {agent.isOnNavMesh}.");
    }

    /// <summary>
    /// The nearest walkable point within one metre of height, trying wider radii in turn.
    /// A floor further above or below is refused: those floors are not connected.
    /// </summary>
    private static bool TryNearest(Vector3 from, int agentType, out Vector3 target, out string refusal)
    {
        // On failure, target is left at the starting point.
        target = from;
        string? saw = null;
        for (int i = 0; i < Radii.Length; i++)
        {
            var filter = new NavMeshQueryFilter { agentTypeID = agentType, areaMask = NavMesh.AllAreas };
            // SamplePosition returns the nearest mesh point within the radius. For example, a hit
            // 3 m below is refused and recorded as lying 3.0 m below, while the first hit within 1
            // m vertically wins.
            if (NavMesh.SamplePosition(from, out NavMeshHit hit, Radii[i], filter))
            {
                float dy = hit.position.y - from.y;
                if (Mathf.Abs(dy) <= 1f)
                {
                    target = hit.position;
                    refusal = "";
                    return true;
                }

                // Only the first refused hit is kept for the message.
                if (saw == null)
                {
                    saw = $"the nearest walkable floor lies {Mathf.Abs(dy).ToString("0.0", CultureInfo.InvariantCulture)} m {(dy > 0 ? "above" : "below")} it";
                }
            }
        }

        // The fallback text matches the largest radius, 10 m.
        refusal = saw ?? "no NavMesh within 10 m of it";
        return false;
    }

    private static string Who(Il2CppScheduleOne.Employees.Employee e, Il2CppScheduleOne.Property.Property property)
    {
        // The TryCast checks run in order, and the first role that matches names the employee.
        string role = e.TryCast<Il2CppScheduleOne.Employees.Botanist>() != null ? "Botanist"
                    : e.TryCast<Il2CppScheduleOne.Employees.Packager>() != null ? "Packager"
                    : e.TryCast<Il2CppScheduleOne.Employees.Chemist>() != null ? "Chemist"
                    : e.TryCast<Il2CppScheduleOne.Employees.Cleaner>() != null ? "Cleaner"
                    : "Employee";
        return $"{e.FirstName} ({role}) at {property.PropertyCode}";
    }

    /// <summary>
    /// Formats with two decimals in the invariant culture, so logs read the same on any system
    /// locale.
    /// </summary>
    private static string At(Vector3 p) =>
        $"({p.x.ToString("0.00", CultureInfo.InvariantCulture)}, {p.y.ToString("0.00", CultureInfo.InvariantCulture)}, {p.z.ToString("0.00", CultureInfo.InvariantCulture)})";
}
