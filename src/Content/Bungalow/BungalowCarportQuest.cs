/*
 * Supplies ConstructionQuest with the bungalow base id and the carport upgrade id; the double
 * carport follow-up in BungalowSite names this type.
 */
using Based.Core;
using Based.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Events;

namespace Based.Content.Bungalow
{
    // Drives one ray.bungalow-carport order.
    public sealed class BungalowCarportQuest : ConstructionQuest
    {
        protected override string BaseId => BungalowDefinition.BaseId;
        protected override string UpgradeId => BungalowDefinition.CarportId;
    }
}
