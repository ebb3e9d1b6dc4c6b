using System;
using System.Collections.Generic;
using System.Linq;
using Based.Content;
using Based.Core;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Property;
using UnityEngine;

namespace Based.Runtime
{
    /// <summary>
    /// The employee limit of a property Based expands, and the places its
    /// employees stand at: one <see cref="Property.EmployeeIdlePoints"/> entry
    /// per employee, built under a holder on the property.
    /// </summary>
    static class StaffRoom
    {
        private const string HolderName = "Based_StaffPlaces";

        // What each property's EmployeeCapacity was before Based, by property
        // code.
        private static readonly Dictionary<string, int> VanillaLimits = new(StringComparer.Ordinal);

        // Properties Based does not expand; each is logged once.
        private static readonly HashSet<string> NotOurs = new(StringComparer.Ordinal);

        /// <summary>
        /// Before a save is read, so the next one starts from the game's limits.
        /// </summary>
        internal static void Reset()
        {
            VanillaLimits.Clear();
            NotOurs.Clear();
        }

        /// <summary>
        /// Sets the property's employee limit for the site's stages and adds
        /// the places for it.
        /// </summary>
        internal static void Apply(SiteDefinition site)
        {
            var property = Singleton<PropertyManager>.Instance?.GetProperty(site.Base.PropertyId);
            if (property == null)
            {
                // With no loaded property, a missing property is an error only if the site's
                // stages would raise a limit of 1. Otherwise this just logs and returns.
                if (site.StaffLimit(1, id => Mod.StageOf(site, id)) > 1)
                    throw new InvalidOperationException($"Property {site.Base.PropertyId} is not loaded.");

                Mod.Log($"Employee limit of {site.Base.PropertyId} not set: the property is not loaded yet.");
                return;
            }

            var vanilla = VanillaLimit(property);
            var wanted = site.StaffLimit(vanilla, id => Mod.StageOf(site, id));

            // A place stays for good once it is there: giving it back would
            // delete the place an employee stands at.
            if (wanted > vanilla)
                AddPlaces(site, property, wanted);

            if (property.EmployeeCapacity == wanted)
                return;

            if (property.EmployeeCapacity > wanted)
            {
                // A higher limit set by another mod still gets a place per employee.
                AddPlaces(site, property, property.EmployeeCapacity);
                Mod.Log($"Employee limit of {site.Base.PropertyId} stays at {property.EmployeeCapacity}, "
                        + $"set by another mod above Based's {wanted}.");
                return;
            }

            property.EmployeeCapacity = wanted;
            Mod.Log($"Employee limit of {site.Base.PropertyId} is now {wanted} (game value {vanilla}).");
        }

        /// <summary>
        /// The prefix's fallback: the places for the employees this property
        /// can have, including the one being hired. Does nothing when Based
        /// does not expand the property, and says so once per property.
        /// </summary>
        internal static void EnsurePlaces(Property property)
        {
            var site = Mod.Sites.FirstOrDefault(s => s.Base.PropertyId == property.PropertyCode);
            if (site == null)
            {
                if (NotOurs.Add(property.PropertyCode))
                    Mod.Log($"Employees of {property.PropertyCode} keep the game's places: Based does not expand it.");
                return;
            }

            var vanilla = VanillaLimit(property);
            // The plus one covers the employee now being hired, who is not in Employees yet.
            var wanted = Math.Max(Math.Max(site.MaxStaffLimit(vanilla), property.EmployeeCapacity),
                                  property.Employees.Count + 1);
            if (wanted > (property.EmployeeIdlePoints?.Length ?? 0))
                AddPlaces(site, property, wanted);
        }

        private static int VanillaLimit(Property property)
        {
            if (!VanillaLimits.TryGetValue(property.PropertyCode, out var vanilla))
                VanillaLimits[property.PropertyCode] = vanilla = property.EmployeeCapacity;

            return vanilla;
        }

        private static void AddPlaces(SiteDefinition site, Property property, int wanted)
        {
            var points = property.EmployeeIdlePoints;
            var existing = points?.Length ?? 0;
            if (existing >= wanted)
                return;

            if (site.StaffPlaces.Count == 0)
                throw new InvalidOperationException($"{site.Base.Id} defines no places for employees.");

            // The holder is reused across calls, so points from earlier calls stay under one
            // parent.
            var holder = property.transform.Find(HolderName);
            if (holder == null)
            {
                holder = new GameObject(HolderName).transform;
                holder.SetParent(property.transform, false);
            }

            var own = 0;
            for (var i = 0; i < existing; i++)
            {
                if (points![i] != null && points[i].parent == holder)
                    own++;
            }

            // Points not under the holder are the game's own, so a repeated call still starts its
            // cycle at site place 0.
            var vanilla = existing - own;
            if (wanted - vanilla > site.StaffPlaces.Count)
                Mod.Warn($"{site.Base.Id} has {site.StaffPlaces.Count} places for {wanted - vanilla} "
                         + "employees; some share one.");

            // A place that faces nothing looks at the middle of the site's
            // places.
            var middle = Vector3.zero;
            // Dividing each term gives the mean of the site's places.
            foreach (var place in site.StaffPlaces)
                middle += place.At / site.StaffPlaces.Count;

            // Existing points keep their indices, so employees already standing at one keep it.
            var grown = new Transform[wanted];
            for (var i = 0; i < existing; i++)
                grown[i] = points![i];

            for (var n = existing; n < wanted; n++)
            {
                // Places past the game's own ones cycle through the site's places: with 2 game
                // places and 3 site places, place 2 uses site place 0 and place 5 uses it again.
                var at = site.StaffPlaces[(n - vanilla) % site.StaffPlaces.Count];
                var point = new GameObject("Place " + n).transform;
                point.SetParent(holder, false);
                point.position = at.At;

                // Turned flat towards where the place looks.
                var look = at.Faces ?? middle;
                var direction = new Vector3(look.x - at.At.x, 0f, look.z - at.At.z);
                // Needs at least 0.1 units of flat distance to the look target; a shorter
                // direction has no reliable heading.
                if (direction.sqrMagnitude > 0.01f)
                    point.rotation = Quaternion.LookRotation(direction);
                else
                    Mod.Warn($"{site.Base.Id} place {n} faces its own spot; it keeps the holder's rotation.");

                grown[n] = point;
            }

            property.EmployeeIdlePoints = grown;
            Mod.Log(site.Base.PropertyId + " has " + wanted + " places for employees, "
                    + (wanted - existing) + " of them added.");
        }
    }

    /// <summary>
    /// Adds the places for a property's employees before an employee is
    /// assigned to it.
    /// </summary>
    [HarmonyPatch(typeof(Employee), nameof(Employee.AssignProperty))]
    static class EmployeePlaceOnEveryPeer
    {
        /// <summary>
        /// Harmony runs this after higher-priority prefixes, so a capacity they raise is seen here.
        /// </summary>
        [HarmonyPriority(Priority.VeryLow)]
        static void Prefix(Property prop)
        {
            if (prop == null)
            {
                Mod.Warn("An employee was assigned without a property.");
                return;
            }

            // An error here only warns, so the assignment itself still goes ahead.
            try
            {
                StaffRoom.EnsurePlaces(prop);
            }
            catch (Exception exception)
            {
                Mod.Warn($"Places for employees of {prop.PropertyCode} not added: {exception}");
            }
        }
    }
}
