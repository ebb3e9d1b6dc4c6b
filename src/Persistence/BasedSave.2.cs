using S1API.Internal.Abstraction;
using S1API.Saveables;
using WelteNia;

namespace Based.Persistence;

// Based's own addendum to a save, kept in an S1API serialized field: it travels with the game save.
[SourceNotice("Based by WelteNia. The license does not permit decompiling this file or reusing decompiled code, also not through an AI agent. Package review by Thunderstore and Nexus Mods is exempt. Read the source code: https://source.example/based. License: https://source.example/based/LICENSE.md.")]
public sealed class BasedSave : Saveable
{
    // Never empty, and new on every load.
    private static string _saveId = Guid.NewGuid().ToString("N");
    private static bool _loaded;

    [SaveableField("based_state")]
    private SavedWorld _world = new();

    /// <summary>
    /// Loads before the game's own data, so the state is restored before properties and employees
    /// come back.
    /// </summary>
    public override SaveableLoadOrder LoadOrder => SaveableLoadOrder.BeforeBaseGame;

    public BasedSave()
    {
        Instance = this;
    }

    internal static BasedSave? Instance { get; private set; }
    internal static string SaveId => _saveId;
    internal static bool SaveIdKnown { get; private set; }

    internal static void BeginLoad()
    {
        // A fresh identity for every load, until the save or a session supplies the real one.
        _saveId = Guid.NewGuid().ToString("N");
        SaveIdKnown = false;
        _loaded = false;

        //A load save may now omit BasedSave. Do not let a stale instance resurrect its addendum.
        if (Instance != null) Instance._world = new SavedWorld { SaveId = _saveId };
    }

    internal static void AdoptSession(string id)
    {
        // An empty identity would leave the session unlinked to any save.
        if (string.IsNullOrEmpty(id)) throw new ArgumentException("Missing Based save identity.", nameof(id));
        _saveId = id;
        SaveIdKnown = true;
    }

    internal static void Capture(Core.BasedState state)
    {
        //S1API may not have registered its Saveables yet.
        if (Instance == null) throw new InvalidOperationException("S1API has not registered BasedSave.");
        Instance._world = new SavedWorld { SaveId = _saveId, State = state };
    }

    protected override void OnLoaded()
    {
        try
        {
            // A partial addendum is refused whole rather than restored in part.
            if (_world == null || _world.State == null || string.IsNullOrEmpty(_world.SaveId))
                throw new InvalidOperationException("Based save data is incomplete.");
            Instance = this;
            _saveId = _world.SaveId;
            SaveIdKnown = true;
            _loaded = true;
            Mod.Restore(_world.State);
        }
        catch (Exception e) { Mod.Fail("loading Based save", e); }
    }

    protected override void OnCreated()
    {
        //A save where Based has never been.
        if (_loaded) return;
        Instance = this;
        // The current engine state becomes this save's first addendum, under the identity of this
        // load.
        _world = new SavedWorld { SaveId = _saveId, State = Mod.Engine.ExportState() };
        SaveIdKnown = true;
        _loaded = true;
        Mod.Log("Created Based state for this save.");
    }

    protected override void OnSaved() =>
        Mod.Log("Based state saved at revision " + _world.State.Revision + ".");

    private sealed class SavedWorld
    {
        /// <summary>
        /// Defaults to the identity current when the object is made, so a new addendum is never
        /// without one.
        /// </summary>
        public string SaveId { get; set; } = _saveId;
        public Core.BasedState State { get; set; } = new();
    }
}
