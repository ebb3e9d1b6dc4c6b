using System;

namespace Based.Content;

/// <summary>
///     The game quest an upgrade adds.
/// </summary>
internal sealed record SiteQuest(
  string UpgradeId,
  Type QuestType,
  string Title,
  string OrderEntry);
