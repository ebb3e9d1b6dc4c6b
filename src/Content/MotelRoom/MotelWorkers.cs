/*
 * Fixed string ids for the motel crew: one foreman, one carpenter, and two lumberjacks told apart
 * by the _a and _b suffixes, all with the based_motel_ prefix.
 */
using System;
using Based.Content.StorageUnit;
using Based.Core;
using WelteNia;
using MapExpansions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Based.Content.MotelRoom;

public static class MotelWorkers
{
	public const string ForemanId = "based_motel_foreman";
	public const string CarpenterId = "based_motel_carpenter";
	public const string LumberjackAId = "based_motel_lumberjack_a";
	public const string LumberjackBId = "based_motel_lumberjack_b";
}
