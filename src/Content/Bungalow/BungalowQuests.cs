/*
 * Binds four ConstructionQuest subclasses to the Bungalow base, one per expansion, by overriding
 * only the base and upgrade ids. BungalowSite names each of these types as the QuestType of the
 * matching follow-up.
 */
using Based.Core;
using Based.Runtime;

namespace Based.Content.Bungalow
{
    /// <summary>
    /// Each subclass must pair BungalowDefinition.BaseId with an upgrade id created in
    /// BungalowDefinition.Create. The permit has no quest here.
    /// </summary>
    public sealed class BungalowStoreyQuest : ConstructionQuest
    {
        protected override string BaseId { get { return BungalowDefinition.BaseId; } }
        protected override string UpgradeId { get { return BungalowDefinition.StoreyId; } }
    }

    public sealed class BungalowSunroomQuest : ConstructionQuest
    {
        protected override string BaseId { get { return BungalowDefinition.BaseId; } }
        protected override string UpgradeId { get { return BungalowDefinition.SunroomId; } }
    }

    public sealed class BungalowDeckQuest : ConstructionQuest
    {
        protected override string BaseId { get { return BungalowDefinition.BaseId; } }
        protected override string UpgradeId { get { return BungalowDefinition.DeckId; } }
    }

    public sealed class BungalowCarportQuest : ConstructionQuest
    {
        protected override string BaseId { get { return BungalowDefinition.BaseId; } }
        protected override string UpgradeId { get { return BungalowDefinition.CarportId; } }
    }
}
