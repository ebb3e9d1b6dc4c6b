/*
 * Supplies ConstructionQuest with the bungalow base id and the storey upgrade id; the storey
 * follow-up in BungalowSite names this type.
 */
using Based.Core;
using Based.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Events;

namespace Based.Content.Bungalow
{
    // Drives one ray.bungalow-storey order.
    public sealed class BungalowStoreyQuest : ConstructionQuest
    {
        protected override string BaseId => BungalowDefinition.BaseId;
        protected override string UpgradeId => BungalowDefinition.StoreyId;
    }
}
