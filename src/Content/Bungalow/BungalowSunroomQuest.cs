/*
 * Points ConstructionQuest at the bungalow base and the sunroom upgrade; BungalowSite's sunroom
 * follow-up uses it as QuestType.
 */
using Based.Core;
using Based.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Events;

namespace Based.Content.Bungalow
{
    public sealed class BungalowSunroomQuest : ConstructionQuest
    {
        protected override string BaseId => BungalowDefinition.BaseId;
        protected override string UpgradeId => BungalowDefinition.SunroomId;
    }
}
