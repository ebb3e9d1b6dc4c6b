/*
 * Keeps a construction-site fire and welding sparks in step with the bungalow stage, the time of
 * day and whether the welder is at the weld. Tick runs a full check at most once per second of
 * unscaled time. Each check has Wanted build the desired set, removes live effects that are
 * unwanted, destroyed or moved, and places missing ones through StorageVfx. Live is shared by
 * Tick, Describe, Reset and Remove.
 */
using System.Collections.Generic;
using System.Linq;
using Based.Content.StorageUnit;
using WelteNia;
using MapExpansions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Based.Content.Bungalow;

// The building-site effects. Two of the originals: pipe fire on the site after
// nightfall, and welder sparks while somebody is actually standing at the weld.
internal static class BungalowVfx
{
	private const float CheckInterval = 1f;
	private const string StageStateId = "based_bungalow_storey";
	private const string FireId = "site-fire";
	private const string SparksId = "weld-sparks";
	private static readonly Dictionary<string, GameObject> Live = new();
	private static float _next;
	private static string _shown = "";
	private static bool _constructing;

	// What should be burning this frame: the pipe fire needs a live site and
	// either night or the test toggle; the sparks need construction and the
	// welder at the weld, or the test toggle.
	private static Dictionary<string, (string child, Vector3 spot)> Wanted(
		bool constructing, int level, bool night, bool welder)
	{
		var force = StorageVfx.Current == StorageVfx.Mode.Force;
		var off = StorageVfx.Current == StorageVfx.Mode.Off;
		// Only stages 1 to 5 count as a live site. Off mode suppresses both effects, and Force
		// skips the night, construction and welder conditions but not the site or weld checks.
		var site = level >= 1 && level <= 5;
		var wanted = new Dictionary<string, (string, Vector3)>();

		if (!off && site && (night || force))
			wanted[FireId] = ("Map/Hyland Point/Recyclers/Recycler (10)/Recycler/recycler/Exhaust.001/FX_Fire_01",
				BungalowSiteProps.FireSpot);

		var weld = BungalowSiteProps.Weld(level);
		// This reads as (constructing && welder) || force. With Force on, level 3 and no welder,
		// the sparks still show if Weld(3) has a value.
		if (!off && weld.HasValue && (constructing && welder || force))
			wanted[SparksId] = ("Map/Hyland Point/ATMs/ATM (3)/FX_Sparks_01", weld.Value.Item2);

		return wanted;
	}

	internal static void Tick(bool constructing)
	{
		_constructing = constructing;
		// With CheckInterval 1, a check at 10.4s sets the next one to 11.4s, and calls before then
		// return early.
		if (Time.unscaledTime < _next)
			return;
		_next = Time.unscaledTime + CheckInterval;

		var stage = MapExpansionsApi.IsWorldStateApplied(StageStateId)
			? MapExpansionsApi.GetWorldState(StageStateId)
			: null;
		var level = BungalowSiteProps.LevelOf(stage);
		var night = StorageVfx.IsNight();
		var welder = BungalowCrew.WelderAtSpot;
		var wanted = Wanted(constructing, level, night, welder);

		// Anything that is no longer wanted, or no longer where it belongs.
		foreach (var id in Live.Keys.ToList())
		{
			// The keys are copied so Remove can change Live inside the loop. An effect more than
			// 0.1 units from its spot (squared distance above 0.01) is removed here and placed
			// again by the next loop.
			if (wanted.TryGetValue(id, out var want) &&
			    Live[id] != null &&
			    (Live[id].transform.position - want.spot).sqrMagnitude <= 0.01f)
				continue;
			Remove(id);
		}

		foreach (var (id, want) in wanted)
		{
			if (Live.ContainsKey(id))
				continue;
			var fx = StorageVfx.Place("Based_BungalowVfx_" + id, want.child, want.spot, 0f,
				id == FireId);
			if (fx != null)
				Live[id] = fx;
			else
				Mod.Warn("Bungalow site effect " + id + " could not be placed; its source is missing.");
		}

		// Restart the sparks once they have no particles left.
		if (Live.TryGetValue(SparksId, out var sparks) && sparks != null &&
		    StorageVfx.Particles(sparks) == 0)
			foreach (var p in sparks.GetComponentsInChildren<ParticleSystem>(true))
				p.Play(true);

		// The summary looks like site-fire,weld-sparks@3+welder, and logging only when it changes
		// keeps the once-a-second check from repeating itself.
		var shown = string.Join(",", Live.Keys.OrderBy(k => k)) + "@" + level + (welder ? "+welder" : "");
		if (shown != _shown)
		{
			_shown = shown;
			Mod.Log("Bungalow site effects: " + (Live.Count == 0 ? "none" : string.Join(", ", Live.Keys))
			        + " at stage " + (stage ?? "none")
			        + (constructing ? ", constructing" : "")
			        + (night ? ", night" : ", day")
			        + (welder ? ", welder at the weld" : ", no welder")
			        + ", mode " + StorageVfx.Current + ".");
		}
	}

	internal static string Describe()
	{
		return "live " + (Live.Count == 0 ? "none" : string.Join(", ", Live.Select(p =>
			p.Key + " at " + (p.Value == null ? "destroyed" : p.Value.transform.position + " with " +
				StorageVfx.Particles(p.Value) + " particle(s)"))));
	}

	/// <summary>
	/// Zeroing the timer makes the next Tick run its check at once.
	/// </summary>
	internal static void Refresh() => _next = 0f;

	internal static void Reset()
	{
		// Destroys every live effect and clears the summary, so the next check logs its state
		// again.
		foreach (var id in Live.Keys.ToList())
			Remove(id);
		_next = 0f;
		_shown = "";
	}

	private static void Remove(string id)
	{
		// A destroyed Unity object compares equal to null, so only live objects are destroyed, but
		// the entry is dropped either way.
		if (Live.TryGetValue(id, out var fx) && fx != null)
			Object.Destroy(fx);
		Live.Remove(id);
		Mod.Log("Bungalow site effect " + id + " removed.");
	}
}
