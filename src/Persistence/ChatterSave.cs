/*
 * Remembers base codes in a list stored under "based_chatter", separate from Based's main record.
 * MarkStarer adds a code once, but only after a save object exists. StarerBases gives a read-only
 * view of that list, or an empty array when there is no object or no data. OnLoaded keeps the
 * loaded data, while OnCreated starts with an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using S1API.Internal.Abstraction;
using S1API.Saveables;

namespace Based.Persistence;

/// <summary>
/// Saves the chatter bank's long-term memory: which bases have had it out with their neighbour,
/// so the boss arriving there later gets a reminder.
///
/// Kept in its own save object, apart from Based's main save object, which is replaced wholesale.
/// </summary>
public sealed class ChatterSave : Saveable
{
    internal static ChatterSave Instance { get; private set; }

    public override SaveableLoadOrder LoadOrder => default;

    [SaveableField("based_chatter")]
    private ChatterMemoryData _data = new();

    /// <summary>Created by S1API's save discovery; registers as the current instance.</summary>
    public ChatterSave() => Instance = this;

    internal static IReadOnlyCollection<string> StarerBases =>
        ((IReadOnlyCollection<string>)Instance?._data?.StarerBases) ?? System.Array.Empty<string>();

    internal static void MarkStarer(string baseCode)
    {
        if (Instance == null)
        {
            Mod.Warn($"Chatter memory: no save object yet; '{baseCode}' is not remembered.");
            return;
        }
        Instance._data ??= new ChatterMemoryData();
        // The string comparison is case-sensitive, so "A1" and "a1" would be stored as separate
        // entries.
        if (Instance._data.StarerBases.Contains(baseCode))
            return; // already remembered
        Instance._data.StarerBases.Add(baseCode);
        Mod.Log($"Chatter memory: the crew at {baseCode} now knows the boss likes to stare.");
    }

    protected override void OnLoaded()
    {
        Instance = this;
        _data ??= new ChatterMemoryData();
        Mod.Log($"Chatter memory loaded: {_data.StarerBases.Count} base(s) know the boss likes to stare.");
    }

    protected override void OnCreated()
    {
        Instance = this;
        // This discards any existing data, unlike OnLoaded, which keeps whatever was loaded.
        _data = new ChatterMemoryData();
    }

    protected override void OnSaved()
    {
        Mod.Log($"Chatter memory saved: {_data?.StarerBases.Count ?? 0} base(s).");
    }
}

/// <summary>The chatter's on-disk shape; rides inside the ChatterSave save object.</summary>
public sealed class ChatterMemoryData
{
    public int Schema { get; set; } = 1;
    public List<string> StarerBases { get; set; } = new();
}
