/*
 * Paces world-state lookups for a set of map expansions. Due checks every half second whether the
 * joined world-state key of those expansions has changed, and a change starts a fresh round. Each
 * round allows a fixed number of lookups, spaced a set time apart. Once they are used up, Due logs
 * once and returns false until the key changes or Retry or Reset is called. Retry only restores
 * the lookup budget; Reset also forgets the last key and forces an immediate poll.
 */
using System.Text.Json;

namespace Based.Runtime;

internal sealed class WorldStateGate
{
    /// <summary>
    /// Measured in unscaled time, so pausing or changing the time scale does not stall the polling.
    /// </summary>
    private const float PollInterval = .5f;

    private readonly string _name;
    private readonly string[] _expansions;
    private readonly int _tries;
    private readonly float _spacing;
    /// <summary>
    /// Starts as null, so the first poll always counts as a new state.
    /// </summary>
    private string _seen;
    private int _used;
    private float _nextTry;
    private float _nextPoll;
    private bool _exhaustedLogged;

    /// <param name="expansions">
    /// The map expansions whose world state forms the gate's key; a change in any of them starts
    /// a new round of lookups.
    /// </param>
    internal WorldStateGate(string name, int tries, float spacing, params string[] expansions)
    {
        _name = name;
        _expansions = expansions;
        _tries = tries;
        _spacing = spacing;
    }

    /// <summary>True when it is time for a state lookup; the caller does the lookup.</summary>
    internal bool Due()
    {
        float now = UnityEngine.Time.unscaledTime;
        if (now >= _nextPoll)
        {
            _nextPoll = now + PollInterval;
            string key = Key();
            // For example, if the key goes from "A=-" to "A=none", the budget, the spacing and the
            // log flag are all reset, so lookups are allowed again at once.
            if (key != _seen)
            {
                _seen = key;
                _used = 0;
                _nextTry = 0f;
                _exhaustedLogged = false;
            }
        }

        // With tries 3 and spacing 2, Due returns true at t, t+2 and t+4, then false with a single
        // log line.
        if (_used >= _tries)
        {
            if (!_exhaustedLogged)
            {
                _exhaustedLogged = true;
                Mod.Log($"{_name}: nothing to do in world state {_seen} after {_tries} lookup(s); next lookup after the state changes.");
            }
            return false;
        }

        // Between granted lookups, calls return false without using up the budget.
        if (now < _nextTry)
            return false;

        _used++;
        _nextTry = now + _spacing;
        return true;
    }

    /// <summary>
    /// The world state was applied but could not finish (a required scene not loaded yet, a scene
    /// change): the gate retries without waiting for the next state change.
    /// </summary>
    internal void Retry()
    {
        _used = 0;
        _nextTry = 0f;
        _exhaustedLogged = false;
    }

    /// <summary>
    /// The save has no base, or no expansion state was applied: the next applied state is new and
    /// gets its own lookup.
    /// </summary>
    internal void Reset()
    {
        _seen = null;
        Retry();
        // Clearing the poll time makes the next Due recompute the key at once, and because the key
        // is null, whatever state it finds counts as new.
        _nextPoll = 0f;
    }

    /// <summary>
    /// Joins each expansion's applied world state ("-" when not applied, "none" when empty) into
    /// one key.
    /// </summary>
    private string Key()
    {
        // For expansions A and B, where A is applied with state "x" and B is not applied, the key
        // is "A=x|B=-".
        var parts = "";
        foreach (var expansion in _expansions)
        {
            parts += parts.Length > 0 ? "|" : "";
            parts += $"{expansion}=" +
                (MapExpansions.MapExpansionsApi.IsWorldStateApplied(expansion)
                    ? MapExpansions.MapExpansionsApi.GetWorldState(expansion) ?? "none"
                    : "-");
        }
        return parts;
    }
}
