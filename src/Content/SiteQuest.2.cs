using System;

namespace Based.Content;

/// <summary>One build quest's identity: which upgrade it completes, what to call it, and its entry in the
/// task order.</summary>
internal sealed record SiteQuest(
    string UpgradeId, // the upgrade this quest completes
    Type QuestType,   // the concrete quest class
    string Title,     // the quest's name
    string OrderEntry); // the task-order entry
