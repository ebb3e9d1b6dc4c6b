/*
 * Immutable definitions of upgrades, covering prices, build length in sleep cycles, prerequisites,
 * phases and effects. ConstructionWorldState takes the first phase whose id matches, so for an
 * unknown phase id such as "p9" it returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Based.Core;

/// <summary>
/// Records compare by value, but their lists compare by reference, so two definitions with equal
/// contents in separate lists are unequal.
/// </summary>
public sealed record UpgradeDefinition(
    string Id,
    int RightsPrice,
    int ConstructionPrice,
    int ConstructionCycles,
    IReadOnlyList<string> Prerequisites,
    IReadOnlyList<ConstructionPhase> Phases,
    IReadOnlyList<UpgradeEffect> Effects,
    bool OpenToRainOnOrderDay = false,
    string OrderDayWorldState = null,
    bool Hidden = false,
    int RevealAfterSleeps = 0)
{
    /// <summary>Zero construction cycles: a rights permit.</summary>
    public bool IsPermit => ConstructionCycles == 0;

    /// <summary>
    /// The world state marking this work's ready day. A phaseId selects that construction
    /// phase's state; null returns the order-day state. Empty when the definition names no
    /// such state.
    /// </summary>
    public string ConstructionWorldState(string phaseId) => phaseId == null
        ? OrderDayWorldState ?? ""
        : Phases.FirstOrDefault(p => p.Id == phaseId)?.WorldStateId ?? "";
}
/// <summary>A visual state that one upgrade declares for a world target.</summary>
public sealed record UpgradeEffect(string Kind, string TargetId, string StateId);

/// <summary>An effect applied for one upgrade of one base.</summary>
public sealed record AppliedEffect(string BaseId, string UpgradeId, UpgradeEffect Effect);

/// <summary>Raised when a base or upgrade declaration is invalid.</summary>
public sealed class DefinitionException : ArgumentException
{
    /// <summary>Initializes an exception with the problem message.</summary>
    public DefinitionException(string message) : base(message)
    {
    }
}
