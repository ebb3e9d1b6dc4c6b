/*
 * Raises a property's employee limit to what its built rooms allow, makes sure there is an idle
 * point for every employee that limit admits, and sets the limit back when something lowers it.
 * Apply works out the limit from the site's upgrade stages and story steps, grows the idle point
 * array through AddPlaces, and records the raised value in Applied. Guard runs from a Harmony
 * prefix ahead of hire checks and employee creation, restores any recorded value that was lowered,
 * and reports through Report. A second prefix on employee assignment calls EnsurePlaces on every
 * peer. Reset clears the shared dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Based.Content;

using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Property;

namespace Based.Runtime
{
    internal static class StaffRoom
    {
        /// <summary>
        /// Name of the child object under the property that parents every idle point Based creates;
        /// AddPlaces also uses it to tell its own points from the game's.
        /// </summary>
        private const string HolderName = "Based_StaffPlaces";

        // Seconds between two notices that a loaded mod is still
        // lowering a limit we raised. No setting: there is nothing
        // the player can act on.
        private const float ReportEvery = 60f;

        /// <summary>
        /// The property's employee limit before Based changed it, read
        /// once per property.
        /// </summary>
        private static readonly Dictionary<string, int> VanillaLimits =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Properties Based does not expand; each is logged once.
        /// </summary>
        private static readonly HashSet<string> NotOurs = new(StringComparer.Ordinal);

        /// <summary>
        /// The limit Based set on a property whose rooms hold more than
        /// the game allows. Put back by Guard when something lowers
        /// Property.EmployeeCapacity.
        /// </summary>
        private static readonly Dictionary<string, int> Applied =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Known mods that change employee limits; the notice names
        /// those that are loaded.
        /// </summary>
        private static readonly string[] CapacityMods =
        {
            "Operations Manager",
            "Actually Working Employees",
            "More Workers",
            "WorkerLimits",
        };

        /// <summary>
        /// Per property: the window that collapses repeated lowerings
        /// into counted reports.
        /// </summary>
        private static readonly Dictionary<string, Lowering> Lowered =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Forgets every cached game value, recorded limit and report window, so the next read
        /// takes the property's capacity afresh.
        /// </summary>
        internal static void Reset()
        {
            VanillaLimits.Clear();
            NotOurs.Clear();
            Applied.Clear();
            Lowered.Clear();
        }

        /// <summary>
        /// Sets the employee limit from the rooms built so far and adds idle points for it.
        /// Example: game value 5, rooms give 8, capacity 5: points grow to 8, and 8 is recorded and
        /// set. If another mod has already set the capacity to 10, points grow to 10 and 10 stays.
        /// </summary>
        internal static void Apply(SiteDefinition site)
        {
            PropertyManager manager = Singleton<PropertyManager>.Instance;
            Property? property = manager?.GetProperty(site.Base.PropertyId);

            if (property == null)
            {
                // Without the property the limit cannot be set. With a base of 1, a result above 1
                // is thrown as an error; otherwise the miss is only logged.
                if (site.StaffLimit(1, id => Mod.StageOf(site, id),
                    id => Mod.Engine.GetUpgrade(site.Base.Id, id).StoryStep) > 1)
                {
                    throw new InvalidOperationException(
                        "Property " + site.Base.PropertyId + " is not loaded.");
                }
                Mod.Log("Employee limit of " + site.Base.PropertyId
                    + " not set: the property is not loaded yet.");
                return;
            }

            // Read before any change, so the base is the capacity as first seen.
            int vanilla = VanillaLimit(property);
            int limit = site.StaffLimit(vanilla,
                id => Mod.StageOf(site, id),
                id => Mod.Engine.GetUpgrade(site.Base.Id, id).StoryStep);

            if (limit > vanilla)
            {
                AddPlaces(site, property, limit);

                // Later maintenance flows and other mods can overwrite
                // this field; Guard puts the value back.
                Applied[property.PropertyCode] = limit;
            }
            else
            {
                // There is no raise over the game's value, so Guard must not restore anything for
                // this property.
                Applied.Remove(property.PropertyCode);
            }

            if (property.EmployeeCapacity == limit)
            {
                return;
            }

            if (property.EmployeeCapacity > limit)
            {
                // Another installed mod's limit is higher. Fill Based's
                // rooms anyway, or hires reach a place that does not
                // exist.
                AddPlaces(site, property, property.EmployeeCapacity);
                Mod.Log("Employee limit of " + site.Base.PropertyId
                    + " stays at " + property.EmployeeCapacity
                    + ", set by another mod above Based's " + limit + ".");
                return;
            }

            // Only reached when the capacity is below the computed limit; when that limit exceeds
            // the game value, its points were already added above.
            property.EmployeeCapacity = limit;
            Mod.Log("Employee limit of " + site.Base.PropertyId
                + " is now " + limit + " (game value " + vanilla + ").");
        }

        /// <summary>
        /// Makes sure a property Based expands has a place for every
        /// employee it may hold, whatever mod set its limit.
        /// </summary>
        internal static void EnsurePlaces(Property property)
        {
            // Runs from the assignment prefix, so it also sees properties that no site configures.
            SiteDefinition? site = Mod.Sites.FirstOrDefault(s =>
                s.Base.PropertyId == property.PropertyCode);

            if (site == null)
            {
                // Add returns false on repeats, so each foreign property is logged once until
                // Reset.
                if (NotOurs.Add(property.PropertyCode))
                {
                    Mod.Log("Employees of " + property.PropertyCode
                        + " keep the game's places: Based does not expand it.");
                }
                return;
            }

            int vanilla = VanillaLimit(property);
            // Largest of the fully upgraded limit, the current capacity and one more than the
            // employees already listed, so the employee whose assignment triggers this also gets a
            // point. Example: max 8, capacity 10, 3 employees gives 10; with 6 points, 4 are
            // added.
            int wanted = Math.Max(Math.Max(site.MaxStaffLimit(vanilla),
                property.EmployeeCapacity), property.Employees.Count + 1);
            // A null array counts as zero points.
            int provided = property.EmployeeIdlePoints?.Length ?? 0;

            if (wanted > provided)
            {
                AddPlaces(site, property, wanted);
            }
        }

        /// <summary>
        /// Puts back a limit that was lowered after Based set it. Run
        /// before each hire request is checked.
        /// </summary>
        internal static void Guard()
        {
            // Quick exit for the common case, since this runs before every hire check.
            if (Applied.Count == 0)
            {
                return;
            }

            PropertyManager? manager = Singleton<PropertyManager>.Instance;

            if (manager == null)
            {
                return;
            }

            foreach (KeyValuePair<string, int> entry in Applied)
            {
                Property? property = manager.GetProperty(entry.Key);

                if (property == null)
                {
                    Mod.Warn("Employee limit of " + entry.Key
                        + " not checked: the property is gone.");
                    continue;
                }

                int current = property.EmployeeCapacity;

                // Only a lowering is undone; a higher value set elsewhere is left alone.
                if (current < entry.Value)
                {
                    SiteDefinition? site = Mod.Sites.FirstOrDefault(s =>
                        s.Base.PropertyId == entry.Key);

                    if (site != null)
                    {
                        // Points are added before the capacity goes back up, so when the site is
                        // found the array already holds that many.
                        AddPlaces(site, property, entry.Value);
                    }

                    property.EmployeeCapacity = entry.Value;
                    Report(entry.Key, current, entry.Value);
                }
            }
        }

        /// <summary>
        /// Report window for one property: hits counted since the last log, the unscaled time the
        /// next counted log is due, and whether the first warning was given.
        /// </summary>
        private sealed class Lowering
        {
            internal int Count;
            internal float NextReport;
            internal bool Warned;
        }

        /// <summary>
        /// Warns at the first lowering of a property, naming the loaded
        /// limit mods; later lowerings are counted and logged at most
        /// once per ReportEvery.
        /// </summary>
        private static void Report(string code, int lowered, int wanted)
        {
            // The plugin list is scanned only at the first hit: a mod
            // that lowers the limit every frame must not turn each
            // correction into a scan.
            if (!Lowered.TryGetValue(code, out Lowering state))
            {
                Lowered[code] = state = new Lowering();
            }

            state.Count++;

            if (!state.Warned)
            {
                state.Warned = true;

                // The warning covers this hit; the counted report
                // starts after it.
                state.Count = 0;
                // Example: a first hit at t=100 warns and sets the next report to 160; hits at 110
                // and 120 are only counted; a hit at 165 logs 3 and moves the window to 225.
                state.NextReport = Time.unscaledTime + ReportEvery;

                // Names of registered melons are matched exactly against CapacityMods; entries
                // without a name are dropped.
                List<string> loaded = MelonLoader.MelonBase.RegisteredMelons
                    .Select(m => m?.Info?.Name)
                    .Where(n => n != null && CapacityMods.Contains(n))
                    .ToList();

                Mod.Warn("Employee limit of " + code + " was lowered to "
                    + lowered + " by another mod; Based sets it back to "
                    + wanted + ", the places its finished rooms hold. "
                    + (loaded.Count > 0
                        ? ("Loaded mods that change employee limits: "
                            + string.Join(", ", loaded)
                            + "; raise the limit there to " + wanted
                            + " or more.")
                        : "No known limit mod is loaded."));
                return;
            }

            // Nothing is logged when a window ends without a new hit; the count waits for the next
            // lowering.
            if (Time.unscaledTime < state.NextReport)
            {
                return;
            }

            Mod.Log("Employee limit of " + code + " was lowered again "
                + state.Count + " time(s) in the last " + (int)ReportEvery
                + " s; set back to " + wanted + " each time.");
            state.Count = 0;
            state.NextReport = Time.unscaledTime + ReportEvery;
        }

        /// <summary>
        /// The property's employee limit from the rooms built so far.
        /// </summary>
        internal static int BuiltLimit(SiteDefinition site, Property property)
        {
            // Same computation as Apply, without touching the property.
            int vanilla = VanillaLimit(property);

            return site.StaffLimit(vanilla,
                id => Mod.StageOf(site, id),
                id => Mod.Engine.GetUpgrade(site.Base.Id, id).StoryStep);
        }

        /// <summary>
        /// The property's employee limit with every upgrade applied.
        /// </summary>
        internal static int MaxLimit(SiteDefinition site, Property property)
        {
            // Uses the cached game value as the base.
            return site.MaxStaffLimit(VanillaLimit(property));
        }

        /// <summary>
        /// The value before Based's first expansion; read once, because
        /// EmployeeCapacity moves afterwards.
        /// </summary>
        private static int VanillaLimit(Property property)
        {
            // The first call for a property caches the capacity as it is at that moment; later
            // calls return the cache until Reset.
            if (!VanillaLimits.TryGetValue(property.PropertyCode, out int value))
            {
                VanillaLimits[property.PropertyCode] = value
                    = property.EmployeeCapacity;
            }

            return value;
        }

        /// <summary>
        /// Grows the property's idle point list to the wanted size. The
        /// existing entries keep their order, so an employee keeps the
        /// place they had; new points go under a holder object.
        /// </summary>
        private static void AddPlaces(SiteDefinition site, Property property, int wanted)
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>? points =
                property.EmployeeIdlePoints;
            int have = points == null ? 0 : points.Length;

            // Never shrinks: an array already at or above the wanted size is left as it is.
            if (have >= wanted)
            {
                return;
            }

            if (site.StaffPlaces.Count == 0)
            {
                // Growing needs at least one place to cycle through; the modulo below divides by
                // this count.
                throw new InvalidOperationException(site.Base.Id
                    + " defines no places for employees.");
            }

            // Reuses the holder from an earlier call, so repeated growth keeps a single parent.
            Transform holder = property.transform.Find(HolderName);

            if (holder == null)
            {
                holder = new GameObject(HolderName).transform;
                // worldPositionStays false keeps the holder at the property's local origin.
                holder.SetParent(property.transform, false);
            }

            // Positions cycle through the listed places, counted after
            // the game's own entries.
            int own = 0;
            // Points parented to the holder are Based's; all others count as the game's, wherever
            // they sit in the array.
            for (int i = 0; i < have; i++)
            {
                if (points![i] != null && points[i].parent == holder)
                {
                    own++;
                }
            }

            int gameIndices = have - own;

            // Example: 4 game points, 3 places and 9 wanted give 5 new points over 3 places, so
            // the warning fires.
            if (wanted - gameIndices > site.StaffPlaces.Count)
            {
                Mod.Warn(site.Base.Id + " has " + site.StaffPlaces.Count
                    + " places for " + (wanted - gameIndices) + " employees; "
                    + "some share one.");
            }

            Vector3 centre = Vector3.zero;
            foreach (StaffPlace place in site.StaffPlaces)
            {
                // Mean of all place positions, the facing target for places that name none.
                centre += place.At / site.StaffPlaces.Count;
            }

            Transform[] array = new Transform[wanted];
            // Existing entries are copied to the same indices, so employees keep their points.
            for (int i = 0; i < have; i++)
            {
                array[i] = points![i];
            }

            for (int i = have; i < wanted; i++)
            {
                // The index is counted past the game's points, so a later growth continues the
                // cycle. Example: 4 game points and 3 places: indices 4 to 8 take places 0, 1, 2,
                // 0, 1.
                StaffPlace place = site.StaffPlaces[(i - gameIndices) % site.StaffPlaces.Count];

                // A point of its own under the holder, turned on the
                // flat towards what the place faces, or the centre of
                // all places.
                Transform point = new GameObject("Place " + i).transform;
                point.SetParent(holder, false);
                // Sets the world position, so place.At is taken as a world coordinate.
                point.position = place.At;

                Vector3 face = place.Faces ?? centre;
                // Height is dropped, so the point only turns about the vertical axis.
                Vector3 flat = new(face.x - place.At.x, 0f, face.z - place.At.z);

                // Below 0.1 units of horizontal distance the direction is too short to turn
                // towards, so the rotation is left as it is.
                if (flat.sqrMagnitude > 0.01f)
                {
                    point.rotation = Quaternion.LookRotation(flat);
                }
                else
                {
                    Mod.Warn(site.Base.Id + " place " + i
                        + " faces its own spot; it keeps the holder's"
                        + " rotation.");
                }

                array[i] = point;
            }

            // The array is assigned in one step after it is filled.
            property.EmployeeIdlePoints = array;

            Mod.Log(site.Base.PropertyId + " has " + wanted
                + " places for employees, " + (wanted - have) + " of them added.");
        }
    }

    /// <summary>
    /// Raises the property's limit before the game checks it, so a
    /// hire the building fits is accepted even when another mod lowered
    /// the limit after Based.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class StaffLimitBeforeCheck
    {
        /// <summary>
        /// Harmony gives every method yielded here the same prefix: both dialogue choice checks,
        /// the employee choice list and server-side employee creation.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return HarmonyLib.AccessTools.DeclaredMethod(
                typeof(Il2CppScheduleOne.Dialogue.DialogueController_Fixer), nameof(Il2CppScheduleOne.Dialogue.DialogueController_Fixer.CheckChoice));
            yield return HarmonyLib.AccessTools.DeclaredMethod(
                typeof(Il2CppScheduleOne.Dialogue.DialogueController_Employee), nameof(Il2CppScheduleOne.Dialogue.DialogueController_Employee.CheckChoice));
            yield return HarmonyLib.AccessTools.DeclaredMethod(
                typeof(Il2CppScheduleOne.Dialogue.DialogueController_Employee), nameof(Il2CppScheduleOne.Dialogue.DialogueController_Employee.ModifyChoiceList));
            yield return HarmonyLib.AccessTools.DeclaredMethod(
                typeof(Il2CppScheduleOne.Employees.EmployeeManager), nameof(Il2CppScheduleOne.Employees.EmployeeManager.CreateEmployee_Server));
        }

        /// <summary>
        /// Last priority makes this prefix run after other prefixes on these methods, so a limit
        /// they lower is restored before the original checks it.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void Prefix()
        {
            // A failure is only warned, so the game's own check still runs.
            try
            {
                StaffRoom.Guard();
            }
            catch (Exception caught)
            {
                Mod.Warn("Employee limit check before a hire failed: " + caught);
            }
        }
    }

    /// <summary>
    /// Adds the places an assigned employee needs on every peer that
    /// runs the assignment.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Employees.Employee),
        nameof(Il2CppScheduleOne.Employees.Employee.AssignProperty))]
    internal static class EmployeePlaceOnEveryPeer
    {
        /// <summary>
        /// Harmony binds the parameter by name, so prop must match the patched method's parameter.
        /// As a prefix, it adds the points before the assignment uses them.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.VeryLow)]
        private static void Prefix(Property prop)
        {
            // The original still runs; only the point check is skipped.
            if (prop == null)
            {
                Mod.Warn("An employee was assigned without a property.");
                return;
            }

            try
            {
                StaffRoom.EnsurePlaces(prop);
            }
            catch (Exception caught)
            {
                Mod.Warn("Places for employees of " + prop.PropertyCode
                    + " not added: " + caught);
            }
        }
    }
}
