using System;
using System.Collections.Generic;
using UnityEngine;

namespace Based.Content;

/// <summary>
///     A follow-up of an available upgrade.
/// </summary>
internal sealed record SiteFollowUp(
  string UpgradeId,
  string Title,
  string Done,
  IReadOnlyList<string> Notes)
{
  /// <summary>
  ///     The name the game's quest is started by, empty for a quest to find the game's.
  /// </summary>
  public string Name { get; init; } = "";

  /// <summary>
  ///     The game's quest type, <see langword="null" /> for none.
  /// </summary>
  public Type? QuestType { get; init; }

  /// <summary>
  ///     The title the game's quest entry holds, to find it by.
  /// </summary>
  public string OrderEntry { get; init; } = "";

  /// <summary>
  ///     The areas to keep clear, empty for none.
  /// </summary>
  public IReadOnlyList<Bounds> KeepClear { get; init; } = Array.Empty<Bounds>();

  /// <summary>
  ///     The staff. 0 for a follow-up a later site can change.
  /// </summary>
  public int Staff { get; init; }

  /// <summary>
  ///     The staff again once its off-site task is done. 0 when it does not change.
  /// </summary>
  public int StaffAfterStory { get; init; }

  /// <summary>
  ///     The rooms of this follow-up's own plan, empty for none.
  /// </summary>
  public IReadOnlyList<PlanRoom>? Plan { get; init; } = Array.Empty<PlanRoom>();

  /// <summary>
  ///     The floor each room's mark gets a label at, <c>NaN</c> for the base plan's.
  /// </summary>
  public float Floor { get; init; } = float.NaN;

  /// <summary>
  ///     The line told when the player passes an upgrade that is bought, empty for the default.
  /// </summary>
  public string? PurchaseLine { get; init; } = "";

  /// <summary>
  ///     The line told when the upgrade was never delivered and the player goes back, empty for the default.
  /// </summary>
  public string? MissedLine { get; init; } = "";

  /// <summary>
  ///     The line told for an upgrade like this that has not been bought yet, empty for the default.
  /// </summary>
  public string? DiscoveredLine { get; init; } = "";

  /// <summary>
  ///     The areas vehicles must stay clear of, each a world volume around one park.
  /// </summary>
  public IReadOnlyList<Bounds> VehicleClear { get; init; } = Array.Empty<Bounds>();

  /// <summary>
  ///     What to tell the player about parking over <see cref="VehicleClear" />.
  /// </summary>
  public string? VehicleBlocked { get; init; } = "";

  /// <summary>
  ///     The name the phone's list holds it by, the title when it has no name.
  /// </summary>
  public string ListName => Name.Length > 0 ? Name : Title;
}
