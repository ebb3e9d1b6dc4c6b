using Based.Runtime;

namespace Based.Content.Ming;

/// <summary>
/// The Sweatshop's construction quest.
/// </summary>
public sealed class MingConstructionQuest : ConstructionQuest
{
    /// <summary>
    /// Ties the quest to the Sweatshop base so it finds this site's definition.
    /// </summary>
    protected override string BaseId => MingDefinition.BaseId;
}
