using System;
using System.Collections.Generic;
using UnityEngine;

namespace Based.Content;

/// <summary>What to say when one upgrade's goal re-appears at a site.</summary>
internal sealed record SiteFollowUp(
    string UpgradeId,  // the upgrade whose goal re-appears
    string Title,      // what it is, in the player's own words
    string Done,       // shown when the goal has been met
    IReadOnlyList<string> Notes) // what still wants doing
{
    /// <summary>The quest's own name when it has one, else the title.</summary>
    public string ListName => Name.Length > 0 ? Name : Title;

    /// <summary>
    /// Defaults to empty, not null, so ListName can read Length; leaving it empty makes ListName
    /// show Title instead.
    /// </summary>
    public string Name { get; init; } = "";

    public Type QuestType { get; init; }

    public string OrderEntry { get; init; } = "";

    /// <summary>
    /// Empty by default, so it can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<Bounds> KeepClear { get; init; } = Array.Empty<Bounds>();

    /// <summary>How many people work the room.</summary>
    public int Staff { get; init; }

    /// <summary>The rooms of the floor plan (see <see cref="PlanRoom"/>).</summary>
    public IReadOnlyList<PlanRoom> Plan { get; init; } = Array.Empty<PlanRoom>();

    /// <summary>The floor the plan stands on. NaN while not known.</summary>
    public float Floor { get; init; } = float.NaN;
}
