/*
 * Points ConstructionQuest at the bungalow base and the deck upgrade; BungalowSite's slope deck
 * follow-up uses it as QuestType.
 */
using Based.Core;
using Based.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Events;

namespace Based.Content.Bungalow
{
    public sealed class BungalowDeckQuest : ConstructionQuest
    {
        protected override string BaseId => BungalowDefinition.BaseId;
        protected override string UpgradeId => BungalowDefinition.DeckId;
    }
}
