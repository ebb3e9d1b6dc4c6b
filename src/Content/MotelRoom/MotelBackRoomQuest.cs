/*
 * Declares the back-room construction quest, binding it to the motel base and the back-room
 * upgrade id.
 */
using Based.Runtime;
using MelonLoader;
using UnityEngine;

namespace Based.Content.MotelRoom;

/// <summary>
/// The back room: cleared, posts set, then walls and roof.
/// </summary>
public sealed class MotelBackRoomQuest : ConstructionQuest
{
    protected override string BaseId => MotelDefinition.BaseId;
    protected override string UpgradeId => MotelDefinition.BackRoomId;
}
