/*
 * Ties the shared construction quest to the sweatshop build by returning the sweatshop base id.
 */
using Based.Runtime;

namespace Based.Content.Ming;

public sealed class MingConstructionQuest : ConstructionQuest
{
    protected override string BaseId => MingDefinition.BaseId;
}
