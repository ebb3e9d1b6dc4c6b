/*
 * Staffs the Storage Unit's loft build with a three-person crew and tells the ConstructionCrew
 * base where each worker stands, what he faces, whether he holds a hammer and what he says in each
 * construction phase. The worker index is the position in Ids and Names, and each phase's station
 * table holds one row per index in that same order. StationOf resolves every position query from
 * the phase, index and secondary flag. An unknown or null phase falls back to the loft-stair
 * stations and logs a warning once per phase name. The fitter's contact point is redirected to the
 * spark spot that StorageWorld gives for the phase's mask.
 */
using Based.Content.SiteCrews;
using Based.UI;
using MelonLoader;
using Personnel;
using Personnel.Model;
using UnityEngine;

namespace Based.Content.StorageUnit;

/// <summary>The crew that builds the storage loft at the Storage Unit.</summary>
internal sealed class StorageCrew : ConstructionCrew
{
    /// <summary>
    /// Ids lists these in foreman, carpenter, fitter order, which fixes indices 0, 1 and 2; Line,
    /// WantsHammer and ContactPoint switch on those numbers.
    /// </summary>
    internal const string ForemanId = "based_storage_foreman";
    internal const string CarpenterId = "based_storage_carpenter";
    internal const string FitterId = "based_storage_fitter";
    /// <summary>
    /// Ground, Loft and Landing are the Y of standing points; Loft and Landing match the upper
    /// floor and stair landing used by the later phases.
    /// </summary>
    private const float Ground = 0f;
    private const float Loft = 3.25f;
    private const float Landing = 3.3f;
    /// <summary>
    /// Bench is the facing height for ground-level work in the loft-stair phase.
    /// </summary>
    private const float Bench = 0.7f;

    /// <summary>The one shared instance of the crew.</summary>
    internal static readonly StorageCrew Instance = new();

    // Each phase has one station per worker.
    private static readonly Dictionary<string, (int Mask, Station[][] Stations)> Phases = new(StringComparer.Ordinal)
    {
        ["loft-stair"] = (1, [
            /* Walt          */ [St(-10.4f, Ground, 97.3f, -10f, Bench, 98.9f), St(-10.4f, Ground, 97.3f, -10.2f, Bench, 99.6f)],
            /* Dale          */ [St(-11.1f, Ground, 98.6f, -12f, Bench, 98.6f), St(-10.4f, Ground, 98.7f, -10.4f, Bench, 99.4f)],
            /* Marco         */ [St(-9.9f, Landing, 105.475f, -9.4f, 4.4f, 105.475f)],
        ]),
        ["loft-door"] = (2, [
            /* Walt          */ [St(-5.5f, Loft, 107.9f, -5.5f, 3.95f, 108.8f), St(-4.7f, Loft, 107.9f, -5.2f, 3.95f, 108.8f)],
            /* Dale          */ [St(-3.3f, Loft, 111.3f, -3.3f, 3.95f, 111.9f), St(-7.2f, Loft, 108.8f, -6.6f, 3.95f, 108.8f)],
            /* Marco         */ [St(-6.5f, Loft, 104.75f, -6.5f, 5.55f, 104f)],
        ]),
        ["east-open"] = (4, [
            /* Walt          */ [St(-0.85f, Loft, 107.15f, -0.35f, 3.95f, 108.8f), St(-1.4f, Loft, 107.3f, -0.6f, 3.95f, 108.3f)],
            /* Dale          */ [St(-1f, Loft, 111.6f, -1f, 3.95f, 112.2f), St(-1.15f, Loft, 108.8f, -0.35f, 3.95f, 108.8f)],
            /* Marco         */ [St(-0.35f, Loft, 110.6f, 0.15f, 4.75f, 110.6f)],
        ]),
        ["south-open"] = (6, [
            /* Walt          */ [St(1.6f, Loft, 99.5f, 2.5f, 3.95f, 98.9f), St(1.2f, Loft, 100.4f, 1.9f, 3.95f, 100.4f)],
            /* Dale          */ [St(2f, Loft, 96.5f, 2f, 3.95f, 95.9f), St(1.6f, Loft, 98.8f, 2.3f, 3.95f, 98.8f)],
            /* Marco         */ [St(-0.3f, Loft, 102.6f, 0.56f, 4.65f, 102.6f)],
        ]),
    };

    /// <summary>
    /// Remembers the phase names already warned about, so the fallback warning in
    /// StorageCrew.StationOf logs once per name; a null phase is stored as "none".
    /// </summary>
    private static readonly HashSet<string> WarnedPhases = new(StringComparer.Ordinal);

    /// <summary>
    /// The first three values are where the worker stands and the last three the point he turns
    /// toward.
    /// </summary>
    private static Station St(float x, float y, float z, float faceX, float faceY, float faceZ) => new(new(x, y, z), new(faceX, faceY, faceZ));

    /// <summary>The crew is on shift.</summary>
    internal static bool Working => Instance.WorkingHours;

    /// <summary>The fitter is on shift and visible at his spot.</summary>
    internal static bool WelderAtSpot => Instance.WorkingHours && Instance.IsVisible(FitterId);

    /// <inheritdoc />
    protected override string[] Ids { get; } = [ForemanId, CarpenterId, FitterId];
    /// <inheritdoc />
    protected override string[] Names { get; } = ["Walt Kessler", "Dale Prescott", "Marco Vance"];
    /// <inheritdoc />
    protected override string Tag => "storage workers";
    /// <inheritdoc />
    protected override string BaseId => StorageDefinition.BaseId;
    /// <inheritdoc />
    protected override Vector3 SpawnPosition => new(-6.6f, 0.1f, 112f);

    /// <inheritdoc />
    protected override bool Owns(PersonnelNpc npc) => npc is StorageWorkerNpc;

    /// <inheritdoc />
    protected override NpcAppearance CreateAppearance(int index)
    {
        // Index 0 and 1 get their own skin tone, and every other index shares the last one; the
        // same colour also tints both eyelids.
        Color skin = index switch { 0 => new(0.86f, 0.68f, 0.55f, 1f), 1 => new(0.45f, 0.30f, 0.21f, 1f), _ => new(0.68f, 0.48f, 0.36f, 1f) };
        // Index 1 is the only one with the balding hair and the only one on an overalls-free green
        // shirt, while index 2 is the only one in overalls; indices past 2 take the default branch
        // of each switch.
        var appearance = new NpcAppearance { Gender = 0f, Height = index switch { 1 => 1.06f, 0 => 0.96f, _ => 1f }, Weight = index switch { 1 => 0.68f, 0 => 0.42f, _ => 0.55f }, SkinColor = skin, LeftEyeLidColor = skin, RightEyeLidColor = skin, HairPath = index == 1 ? "Avatar/Hair/Balding/Balding" : "Avatar/Hair/BuzzCut/BuzzCut", HairColor = index switch { 1 => new(0.10f, 0.08f, 0.07f, 1f), 0 => new(0.58f, 0.57f, 0.55f, 1f), _ => new(0.36f, 0.24f, 0.12f, 1f) }, EyebrowScale = 1f, EyebrowThickness = 0.9f, LeftEyeTop = 0.5f, RightEyeTop = 0.5f, LeftEyeBottom = 0.1f, RightEyeBottom = 0.1f, PupilDilation = 0.55f, FaceLayers = [new() { Path = "Avatar/Layers/Face/Face_Neutral", Tint = Color.black }, new() { Path = "Avatar/Layers/Face/FacialHair_Stubble", Tint = Color.black }], BodyLayers = [new() { Path = index == 2 ? "Avatar/Layers/Top/Overalls" : "Avatar/Layers/Top/T-Shirt", Tint = index switch { 1 => new(0.17f, 0.36f, 0.27f, 1f), 0 => new(0.78f, 0.74f, 0.62f, 1f), _ => new(0.58f, 0.18f, 0.16f, 1f) } }, new() { Path = "Avatar/Layers/Bottom/Jeans", Tint = index == 0 ? new(0.33f, 0.30f, 0.26f, 1f) : new(0.18f, 0.22f, 0.30f, 1f) } ] };
        // Every worker gets the same boots, set after the initializer.
        appearance.Accessories = [new NpcLayer { Path = "Avatar/Accessories/Feet/CombatBoots/CombatBoots", Tint = new(0.14f, 0.12f, 0.1f, 1f) }];
        return appearance;
    }

    /// <inheritdoc />
    protected override string Line(int index, string phase) => index == 0
        ? Text.T(phase switch
        {
            "loft-stair" => "We're cutting the door today.",
            "loft-door" => "We're opening the loft to the hall today.",
            "east-open" => "We're opening the east room today.",
            "south-open" => "We're finishing the south room today.",
            _ => "Talk to Ray about the expansion.",
        })
        : Text.T("Keep the site clear, please.");

    /// <inheritdoc />
    protected override bool WantsHammer(int index, bool secondary, string? phase) => index == 1;

    /// <inheritdoc />
    protected override Vector3 WorkPoint(int index, bool secondary, string? phase) => StationOf(index, secondary, phase).At;

    /// <inheritdoc />
    protected override Vector3 ContactPoint(int index, bool secondary, string? phase)
    {
        // The station is resolved first so that every non-fitter case, and the fitter when no
        // spark spot exists, falls back to its face point.
        var station = StationOf(index, secondary, phase);
        // The fitter's torch meets the named work spot, not the station he stands on.
        return index == 2 && phase != null && Phases.TryGetValue(phase, out var work) && StorageWorld.SparkSpot(work.Mask) is { } spot
            ? spot.Item1
            : station.Face;
    }

    /// <summary>
    /// Index must be 0 to 2, since each row of the table has three entries and the index is not
    /// range-checked.
    /// </summary>
    private static Station StationOf(int index, bool secondary, string? phase)
    {
        // A null phase and a phase missing from the table take the same fallback path.
        if (phase == null || !Phases.TryGetValue(phase, out var stations))
        {
            // HashSet.Add returns false for a name already present, which keeps this from logging
            // every frame the station is asked for.
            if (WarnedPhases.Add(phase ?? "none")) MelonLogger.Warning("storage workers: no stations for phase " + (phase ?? "none") + "; using the loft-stair stations");
            stations = Phases["loft-stair"];
        }
        var local = stations.Stations[index];
        // Secondary picks the second station only when one exists; the fitter has one station per
        // phase, so for index 2 secondary still gives entry 0.
        return local[secondary && local.Length > 1 ? 1 : 0];
    }

    /// <summary>
    /// At is the standing point returned by WorkPoint; Face is the point the worker looks at.
    /// </summary>
    private sealed record Station(Vector3 At, Vector3 Face);
}

/// <summary>Common base for the loft construction team.</summary>
public abstract class StorageWorkerNpc : PersonnelNpc;

/// <summary>The crew's foreman; he tells the player the day's work.</summary>
public sealed class StorageForeman : StorageWorkerNpc
{
    /// <inheritdoc />
    protected override string DefId => StorageCrew.ForemanId;
}

/// <summary>The crew's carpenter.</summary>
public sealed class StorageCarpenter : StorageWorkerNpc
{
    /// <inheritdoc />
    protected override string DefId => StorageCrew.CarpenterId;
}

/// <summary>The crew's fitter, who welds at the work spot.</summary>
public sealed class StorageFitter : StorageWorkerNpc
{
    /// <inheritdoc />
    protected override string DefId => StorageCrew.FitterId;
}
