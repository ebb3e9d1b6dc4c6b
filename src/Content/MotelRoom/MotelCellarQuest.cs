/*
 * Declares the cellar construction quest, binding it to the motel base and the cellar upgrade id.
 */
using Based.Runtime;
using MelonLoader;
using UnityEngine;

namespace Based.Content.MotelRoom;

/// <summary>
/// The cellar under the annex: dug out, then walls and stairs.
/// </summary>
public sealed class MotelCellarQuest : ConstructionQuest
{
    protected override string BaseId => MotelDefinition.BaseId;
    protected override string UpgradeId => MotelDefinition.CellarId;
}
