/*
 * Raises a property's employee capacity while its site's staff upgrade is complete, and gives the
 * property at least that many idle points. Apply bases the capacity on the first value it read,
 * which VanillaLimits caches per property code until Reset, so repeated calls neither compound nor
 * lose the game's value. AddPlaces only grows the game's idle point array, appending new
 * transforms at the site's StaffPlaces. A Harmony prefix on Employee.AssignProperty calls
 * EnsurePlaces before each assignment, and that adds places for any property with a site, whatever
 * its upgrade stage.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Based.Content;
using Based.Core;
using WelteNia;

namespace Based.Runtime;

using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Property;

// The staffing capacity: the game's own limit rises when the upgrade is complete, and the property
// gets an idle place for every extra employee.
[SourceNotice("Based by WelteNia. The license does not permit decompiling this file or reusing decompiled code, also not through an AI agent. Package review by Thunderstore and Nexus Mods is exempt. Read the source code: https://source.example/based. License: https://source.example/based/LICENSE.md.")]
internal static class StaffRoom
{
    private const string HolderName = "Based_StaffPlaces";

    // The game's limit at the first look, by property: re-reading it after a raise would compound
    // the rise.
    private static readonly Dictionary<string, int> VanillaLimits = new(StringComparer.Ordinal);

    internal static void Reset() => VanillaLimits.Clear();

    // Below the complete stage the limit returns to the game's value.
    internal static void Apply(SiteDefinition site, UpgradeStage stage)
    {
        var property = PropertyManager.Instance?.GetProperty(site.Base.PropertyId);
        // A missing property throws only at Complete. At other stages it is logged and skipped.
        if (property == null)
        {
            if (stage == UpgradeStage.Complete)
                throw new InvalidOperationException("Property " + site.Base.PropertyId + " is not loaded.");
            Mod.Log("Employee limit of " + site.Base.PropertyId + " not set: the property is not loaded yet.");
            return;
        }

        var vanilla = VanillaLimit(property);
        // With a game limit of 5, Complete asks for StaffLimit.Expanded(5). Any other stage asks
        // for 5 again, which undoes an earlier raise.
        var wanted = stage == UpgradeStage.Complete ? StaffLimit.Expanded(vanilla) : vanilla;
        // Places come before the capacity, so if AddPlaces throws, the capacity is left unraised.
        if (stage == UpgradeStage.Complete) AddPlaces(site, property, wanted);
        if (property.EmployeeCapacity == wanted) return;

        property.EmployeeCapacity = wanted;
        Mod.Log("Employee limit of " + site.Base.PropertyId + " is now " + wanted + " (game value " + vanilla + ").");
    }

    internal static void EnsurePlaces(Property property)
    {
        // Sites are matched by exact property code, and the first match wins. A property without a
        // site gets no places.
        var site = Mod.Sites.FirstOrDefault(s => s.Base.PropertyId == property.PropertyCode);
        if (site != null) AddPlaces(site, property, StaffLimit.Expanded(VanillaLimit(property)));
    }

    private static int VanillaLimit(Property property)
    {
        if (!VanillaLimits.TryGetValue(property.PropertyCode, out var vanilla))
            VanillaLimits[property.PropertyCode] = vanilla = property.EmployeeCapacity;
        return vanilla;
    }

    private static void AddPlaces(SiteDefinition site, Property property, int wanted)
    {
        var current = property.EmployeeIdlePoints;
        var existing = current == null ? 0 : current.Length;
        // The array only grows: one that already holds wanted entries is left untouched.
        if (existing >= wanted) return;
        if (site.StaffPlaces.Count == 0)
            throw new InvalidOperationException(site.Base.Id + " defines no places for employees.");

        // With 2 places and 5 missing employees, the modulo below uses the places in the order 0,
        // 1, 0, 1, 0.
        if (wanted - existing > site.StaffPlaces.Count)
            Mod.Warn(site.Base.Id + " has " + site.StaffPlaces.Count + " places for " + (wanted - existing)
                + " employees; some share one.");

        // Every added place faces the middle of the site's places; a place on the middle itself
        // keeps its default rotation.
        var center = Vector3.zero;
        // Each point is divided before it is added, which averages them: (0,0,0) and (4,0,2) give
        // (2,0,1).
        foreach (var place in site.StaffPlaces) center += place / site.StaffPlaces.Count;

        // Each call that adds places creates its own holder. Positions are set in world space
        // below, so the holder's placement does not shift them.
        var holder = new GameObject(HolderName).transform;
        holder.SetParent(property.transform, worldPositionStays: false);

        var wantedArray = new Il2CppReferenceArray<Transform>(wanted);
        // Existing idle points keep their indices, and the new ones follow them.
        for (var i = 0; i < existing; i++) wantedArray[i] = current![i];
        for (var i = existing; i < wanted; i++)
        {
            var at = site.StaffPlaces[(i - existing) % site.StaffPlaces.Count];
            var place = new GameObject("Place " + i).transform;
            place.SetParent(holder, worldPositionStays: false);
            place.position = at;

            var toCenter = new Vector3(center.x - at.x, 0, center.z - at.z);
            // Only the horizontal direction counts, so places never tilt. Within 0.1 units of the
            // middle (0.01 squared), the default rotation stays.
            if (toCenter.sqrMagnitude > 0.01f) place.rotation = Quaternion.LookRotation(toCenter);

            wantedArray[i] = place;
        }
        property.EmployeeIdlePoints = wantedArray;
        Mod.Log(site.Base.PropertyId + " has " + wanted + " places for employees, " + (wanted - existing) + " of them added.");
    }
}

// The places are added before an employee is assigned to the property.
[SourceNotice("Based by WelteNia. The license does not permit decompiling this file or reusing decompiled code, also not through an AI agent. Package review by Thunderstore and Nexus Mods is exempt. Read the source code: https://source.example/based. License: https://source.example/based/LICENSE.md.")]
[HarmonyPatch(typeof(Il2CppScheduleOne.Employees.Employee), nameof(Il2CppScheduleOne.Employees.Employee.AssignProperty))]
internal static class EmployeePlaceOnEveryPeer
{
    private static void Prefix(Property prop)
    {
        // A null property only warns, and the game's assignment still runs.
        if (prop == null) { Mod.Warn("An employee was assigned without a property."); return; }
        // The prefix returns nothing, so AssignProperty always runs, even if adding places fails.
        try { StaffRoom.EnsurePlaces(prop); }
        catch (Exception e) { Mod.Warn("Places for employees of " + prop.PropertyCode + " not added: " + e); }
    }
}
