/*
 * Stores one record that pairs Based's state with a save identity, under the field "based_state".
 * BeginLoad runs before a load and sets a fresh random identity that is marked unknown. OnLoaded
 * then checks the stored record, adopts its identity and passes its state to Mod.Restore. When no
 * save was loaded, OnCreated exports the engine's state instead. Capture replaces the record with
 * new state under the current identity. The identity and flags are static, so every instance
 * shares them.
 */
using System;
using Based.Core;
using S1API.Internal.Abstraction;
using S1API.Saveables;

namespace Based.Persistence;

/// <summary>
/// Saves Based's state with the game, together with the save identity it belongs to. Incomplete
/// save data is reported as a failure rather than replaced.
/// </summary>
public sealed class BasedSave : Saveable
{
    internal static BasedSave Instance { get; private set; }
    internal static string SaveId => _saveId;
    internal static bool SaveIdKnown { get; private set; }

    /// <summary>
    /// A 32-digit hex id with no hyphens, replaced on each BeginLoad.
    /// </summary>
    private static string _saveId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Stops OnCreated from overwriting a world that OnLoaded has already adopted.
    /// </summary>
    private static bool _loaded;

    public override SaveableLoadOrder LoadOrder => default;

    [SaveableField("based_state")]
    private SavedWorld _world = new();

    public BasedSave() => Instance = this;

    internal static void BeginLoad()
    {
        _saveId = Guid.NewGuid().ToString("N");
        SaveIdKnown = false;
        _loaded = false;
        if (Instance != null)
            Instance._world = new SavedWorld { SaveId = _saveId };
    }
    internal static void AdoptSession(string id)
    {
        // Rejects a null or empty id, so SaveIdKnown is only set together with a real id.
        if (string.IsNullOrEmpty(id)) throw new ArgumentException("Missing Based save identity.", nameof(id));
        _saveId = id; SaveIdKnown = true;
    }
    internal static void Capture(BasedState state)
    {
        if (Instance == null) throw new InvalidOperationException("S1API has not registered BasedSave.");
        Instance._world = new SavedWorld { SaveId = _saveId, State = state };
    }

    protected override void OnLoaded()
    {
        try
        {
            // If any of these is missing, the catch passes the error to Mod.Fail, nothing is
            // restored, and the identity stays as BeginLoad left it.
            if (_world == null || _world.State == null || string.IsNullOrEmpty(_world.SaveId))
                throw new InvalidOperationException("Based save data is incomplete.");
            Instance = this; _saveId = _world.SaveId; SaveIdKnown = true; _loaded = true;
            Mod.Restore(_world.State);
        }
        catch (Exception ex) { Mod.Fail("loading Based save", ex); }
    }

    protected override void OnCreated()
    {
        if (_loaded) return;
        // No saved world: create the initial state now from the engine, so it is saved with this game.
        Instance = this;
        _world = new SavedWorld { SaveId = _saveId, State = Mod.Engine.ExportState() };
        SaveIdKnown = true;
        _loaded = true;
        Mod.Log("Created Based state for this save.");
    }

    protected override void OnSaved() => Mod.Log($"Based state saved at revision {_world.State.Revision}.");

    private sealed class SavedWorld
    {
        /// <summary>
        /// Defaults to whatever static identity is current when the object is built.
        /// </summary>
        public string SaveId { get; set; } = _saveId;
        public BasedState State { get; set; } = new BasedState();
    }
}
