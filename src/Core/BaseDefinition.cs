/*
 * Describes one base: its id, its property id and the upgrades it offers.
 */
using System.Collections.Generic;

namespace Based.Core;

public sealed record BaseDefinition(
    string Id,
    string PropertyId,
    IReadOnlyList<UpgradeDefinition> Upgrades);
