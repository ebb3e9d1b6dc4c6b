using System;
using System.Collections.Generic;

namespace Based.Content;

/// <summary>
///     The steps of a quest whose parts are shown one after another.
/// </summary>
/// <remarks>
///     <see cref="StartAt" /> opens the list with that many parts, <see cref="Payment" /> is
///     what a filled order pays.
/// </remarks>
internal sealed record SiteStory(
  string UpgradeId,
  Type QuestType,
  string Title,
  string Description,
  IReadOnlyList<string> Steps)
{
  /// <summary>
  ///     The parts the list opens with.
  /// </summary>
  public int StartAt { get; init; } = 1;

  /// <summary>
  ///     The parts a filled order pays for, <c>null</c> for none.
  /// </summary>
  public StoryPayment? Payment { get; init; }
}
