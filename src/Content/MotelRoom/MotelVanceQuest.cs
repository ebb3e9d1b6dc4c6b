/*
 * Declares the Room One story quest, bound to the motel base and the cellar upgrade id.
 */
using Based.Runtime;

namespace Based.Content.MotelRoom;

/// <summary>Finding the cellar, and what the crawlspace really is.</summary>
public sealed class MotelVanceQuest : StoryQuest
{
    protected override string BaseId => MotelDefinition.BaseId;
    protected override string UpgradeId => MotelDefinition.CellarId;
}
