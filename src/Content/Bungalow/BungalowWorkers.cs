/*
 * Fixed string ids for the three bungalow workers (lumberjack, carpenter and foreman), each with
 * the based_bungalow_ prefix that keeps them apart from the motel ids.
 */
using System;
using Based.Content.StorageUnit;
using Based.Core;
using WelteNia;
using MapExpansions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Based.Content.Bungalow;

public static class BungalowWorkers
{
	public const string LumberjackId = "based_bungalow_lumberjack";
	public const string CarpenterId = "based_bungalow_carpenter";
	public const string ForemanId = "based_bungalow_foreman";
}
