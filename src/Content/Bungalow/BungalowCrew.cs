/*
 * Configures a three-worker construction crew for the bungalow upgrades by overriding the crew
 * base class's hooks. Workers are identified by index (0, 1, 2), which indexes both the id and
 * name arrays and picks each worker's branch in every override. Station turns the current Upgrade,
 * the phase and a secondary flag into a (work, contact) pair. WorkPoint and ContactPoint each take
 * one half of that pair, and the hammer, tool and line overrides read the same Upgrade/phase
 * state. The three NPC subclasses at the end link spawned characters back to those ids.
 */
using Based.Content.SiteCrews;
using Based.Core;
using Based.UI;
using Personnel;
using Personnel.Model;
using UnityEngine;

namespace Based.Content.Bungalow;

/// <summary>What the three bungalow workers do, set site by site: the deck, the carport, the two-storey and the sunroom.</summary>
internal sealed class BungalowCrew : ConstructionCrew
{
    /// <summary>
    /// Shared singleton; WelderAtSpot reads its state statically.
    /// </summary>
    internal static readonly BungalowCrew Instance = new();

    /// <summary>
    /// Order must match the index constants below, so index 0 is the lumberjack id that
    /// BungalowLumberjack also returns as its DefId.
    /// </summary>
    private static readonly string[] IdList = { "based_bungalow_lumberjack", "based_bungalow_carpenter", "based_bungalow_foreman" };
    private static readonly string[] NameList = { "Walt Becker", "Ron Mercer", "Earl Whitaker" };
    /// <summary>
    /// These indexes are shared by IdList, NameList and every per-worker branch.
    /// </summary>
    private const int Lumberjack = 0, Carpenter = 1, Foreman = 2;

    // === Deck — the stances the deck props were positioned for. ===
    private static readonly Vector3 DeckSouthStand = new(-187.45f, -4.03f, 111.30f), DeckSouthBeam = new(-188.20f, -3.85f, 111.30f);
    /// <summary>
    /// Each stance is paired with a contact point 0.75 lower in X and slightly higher, e.g. -187.45
    /// to -188.20.
    /// </summary>
    private static readonly Vector3 DeckNorthStand = new(-187.45f, -4.00f, 114.60f), DeckNorthBeam = new(-188.20f, -3.85f, 114.60f);

    // === Pines by the bungalow. ===
    private static readonly Vector3 WestStand = new(-165.9f, -3.74f, 104.95f), WestBark = new(-165.9f, -2.84f, 104.35f);
    /// <summary>
    /// Bark points sit 0.9 above and 0.6 lower in Z than their stance (-3.74 to -2.84, 104.95 to
    /// 104.35). WestStand also serves as the crew's spawn position.
    /// </summary>
    private static readonly Vector3 EastStand = new(-161.5f, -3.91f, 105.05f), EastBark = new(-161.5f, -3.01f, 104.45f);

    // === Sunroom pines. ===
    private static readonly Vector3 SunroomEastStand = new(-178.56f, -4.00f, 118.36f), SunroomEastBark = new(-178.56f, -3.10f, 117.76f);
    /// <summary>
    /// Same 0.9 up, 0.6 back offset as the bungalow pines.
    /// </summary>
    private static readonly Vector3 SunroomWestStand = new(-182.53f, -4.00f, 118.85f), SunroomWestBark = new(-182.53f, -3.10f, 118.25f);
    // The frame line: posts, inside posts and slab edges all sit at X=-183.05.
    private static readonly Vector3 FrameSouthStand = new(-183.75f, -4.00f, 112.5f), FrameSouthPost = new(-183.05f, -3.00f, 112.5f);
    /// <summary>
    /// Outside stances stand 0.7 lower in X than the frame line, with the post contact 1 m above
    /// the feet.
    /// </summary>
    private static readonly Vector3 FrameNorthStand = new(-183.75f, -4.00f, 117.8f), FrameNorthPost = new(-183.05f, -3.00f, 117.8f);
    /// <summary>
    /// Inside stances are on the other side of the line, 0.6 higher in X.
    /// </summary>
    private static readonly Vector3 InsideSouthStand = new(-182.45f, -3.70f, 114.60f), InsideSouthPost = new(-183.05f, -2.75f, 114.60f);
    private static readonly Vector3 InsideNorthStand = new(-182.45f, -3.70f, 117.80f), InsideNorthPost = new(-183.05f, -2.75f, 117.80f);
    /// <summary>
    /// Contact points for the sunroom-base phase, at the same Z as the outside frame stances.
    /// </summary>
    private static readonly Vector3 SlabSouthEdge = new(-183.05f, -3.40f, 112.5f), SlabNorthEdge = new(-183.05f, -3.40f, 117.8f);

    /// <summary>
    /// Checks only working hours, lumberjack visibility and the storey upgrade, not the phase or
    /// whether the current level has welding.
    /// </summary>
    internal static bool WelderAtSpot => Instance.WorkingHours && Instance.IsVisible("based_bungalow_lumberjack") && Instance.Upgrade == "ray.bungalow-storey";

    // === Storeys (the two-storey bungalow raise). ===
    private static (Vector3 Work, Vector3 Contact) StoreyStation(int index, bool secondary, string? phase)
    {
        // The level picks weld, helper, foreman and carpenter spots alike.
        int level = BungalowSiteProps.LevelOf(phase);

        // Lumberjack priority: stair tree before any phase, then welding, then helping above
        // ground. A ground-level phase with nothing to weld falls through to the carpenter's
        // station.
        if (index == Lumberjack)
        {
            // Before the first stage he cuts the tree by the stair.
            if (phase == null) return BungalowSiteProps.StairTreeCut;

            // He welds where the level has steel to weld.
            var weld = BungalowSiteProps.Weld(level);
            // Weld gives a nullable pair whose first item is the stance and whose second is the
            // contact.
            if (weld != null) return (weld.Value.Item1, weld.Value.Item2);

            // Above the ground floor with nothing to weld, he helps.
            if (level > 0) return BungalowSiteProps.Helper(secondary);
        }

        // Anyone but the foreman, including a lumberjack who fell through, gets the carpenter's
        // spot for the level.
        return index == Foreman ? BungalowSiteProps.Foreman(level, secondary) : BungalowSiteProps.Carpenter(level, secondary);
    }

    /// <summary>
    /// The carport check comes first, so inside is ignored there; inside is true only for the
    /// sunroom glass phase.
    /// </summary>
    private (Vector3, Vector3) ForemanStation(bool secondary, bool inside)
    {
        if (Upgrade == "ray.bungalow-carport") return secondary ? BungalowSiteProps.CarportWatchSide : BungalowSiteProps.CarportWatch;
        if (!inside) return secondary ? BungalowSiteProps.WestTableSide : BungalowSiteProps.WestTableFront;
        return secondary ? BungalowSiteProps.InsideTableSide : BungalowSiteProps.InsideTableFront;
    }

    protected override string Tag => "bungalow workers";
    protected override string BaseId => "ray.bungalow";
    protected override int ForemanIndex => Foreman;
    protected override string[] Ids => IdList;
    protected override string[] Names => NameList;
    protected override string Region => "Westville";
    /// <summary>
    /// The crew appears at the west pine stance.
    /// </summary>
    protected override Vector3 SpawnPosition => WestStand;

    /// <summary>
    /// All three worker classes derive from BungalowWorkerNpc, so this accepts each of them.
    /// </summary>
    protected override bool Owns(PersonnelNpc npc) => npc is BungalowWorkerNpc;

    /// <summary>
    /// Work happens only while Constructing. Carport and sunroom allow any phase, the deck only
    /// "deck-stilts", and the storey only no phase or the five listed ones; a deck with no phase
    /// yields false.
    /// </summary>
    protected override bool WorksOn(UpgradeStage stage, string? phase) =>
        stage == UpgradeStage.Constructing && (Upgrade == "ray.bungalow-carport"
            || Upgrade == "ray.bungalow-deck" && phase == "deck-stilts"
            || Upgrade == "ray.bungalow-sunroom"
            || Upgrade == "ray.bungalow-storey" && phase is null or "storey-floor" or "storey-frame" or "storey-rafters" or "storey-roof" or "storey-walls");

    /// <summary>
    /// Every worker counts as on the job in every phase.
    /// </summary>
    protected override bool OnJob(int index, string? phase) =>
        true;

    /// <summary>
    /// Deck and storey always count; sunroom and carport count only once a phase is set. Before
    /// that, the non-carpenter clears trees.
    /// </summary>
    private bool IsCarpentry(string? phase) => Upgrade == "ray.bungalow-deck"
                                               || Upgrade == "ray.bungalow-storey"
                                               || (Upgrade is "ray.bungalow-sunroom" or "ray.bungalow-carport") && phase != null;

    protected override NpcAppearance CreateAppearance(int index)
    {
        // The foreman is the older, balding one.
        bool foreman = index == Foreman;
        Color work = foreman ? new Color(0.88f, 0.70f, 0.58f, 1f) : new Color(0.76f, 0.57f, 0.44f, 1f);
        return new NpcAppearance
        {
            Gender = 0f, Height = foreman ? 0.98f : 1.05f, Weight = foreman ? 0.50f : 0.70f,
            SkinColor = work, LeftEyeLidColor = work, RightEyeLidColor = work,
            HairPath = foreman ? "Avatar/Hair/Balding/Balding" : "Avatar/Hair/BuzzCut/BuzzCut",
            HairColor = foreman ? new Color(0.62f, 0.61f, 0.58f, 1f) : new Color(0.33f, 0.22f, 0.13f, 1f),
            EyebrowScale = 1.1f, EyebrowThickness = 1.2f, LeftEyeTop = 0.5f, RightEyeTop = 0.5f, LeftEyeBottom = 0.1f, RightEyeBottom = 0.1f, PupilDilation = 0.6f,
            FaceLayers = new() { new() { Path = "Avatar/Layers/Face/Face_Neutral", Tint = Color.black }, new() { Path = "Avatar/Layers/Face/FacialHair_Stubble", Tint = Color.black } },
            BodyLayers = new()
            {
                new() { Path = "Avatar/Layers/Top/T-Shirt", Tint = foreman ? new Color(0.80f, 0.76f, 0.64f, 1f) : index == Carpenter ? new Color(0.20f, 0.36f, 0.24f, 1f) : new Color(0.55f, 0.12f, 0.10f, 1f) },
                new() { Path = "Avatar/Layers/Bottom/Jeans", Tint = new Color(0.22f, 0.27f, 0.33f, 1f) },
            },
            Accessories = new() { new() { Path = "Avatar/Accessories/Feet/CombatBoots/CombatBoots", Tint = new Color(0.22f, 0.16f, 0.11f, 1f) } },
        };
    }

    /// <summary>
    /// Both points come from one Station call, so for the same arguments they always form a
    /// matching pair.
    /// </summary>
    protected override Vector3 WorkPoint(int index, bool secondary, string? phase) => Station(index, secondary, phase).Item1;
    protected override Vector3 ContactPoint(int index, bool secondary, string? phase) => Station(index, secondary, phase).Item2;

    private (Vector3, Vector3) Station(int index, bool secondary, string? phase)
    {
        bool sunroom = Upgrade == "ray.bungalow-sunroom";
        bool inside = sunroom && phase == "sunroom-glass";
        // The storey check runs before the foreman check, so the storey foreman's spot comes from
        // StoreyStation.
        if (Upgrade == "ray.bungalow-storey") return StoreyStation(index, secondary, phase);
        if (index == ForemanIndex) return ForemanStation(secondary, inside);

        // Carpenter: carport measuring before any phase and the table afterwards; sunroom slab
        // edges, then inside posts for glass, then frame posts; otherwise the deck beams.
        if (index == Carpenter)
        {
            if (Upgrade == "ray.bungalow-carport")
                return phase == null
                    ? (secondary ? BungalowSiteProps.CarportMeasureSide : BungalowSiteProps.CarportMeasure)
                    : (secondary ? BungalowSiteProps.CarportTableSide : BungalowSiteProps.CarportTableFront);
            if (sunroom && phase == "sunroom-base") return secondary ? (FrameNorthStand, SlabNorthEdge) : (FrameSouthStand, SlabSouthEdge);
            if (inside) return secondary ? (InsideNorthStand, InsideNorthPost) : (InsideSouthStand, InsideSouthPost);
            return sunroom ? (secondary ? (FrameNorthStand, FrameNorthPost) : (FrameSouthStand, FrameSouthPost)) : (secondary ? (DeckNorthStand, DeckNorthBeam) : (DeckSouthStand, DeckSouthBeam));
        }

        // Only the lumberjack gets here; during carpentry he works a stock pile.
        if (IsCarpentry(phase))
        {
            if (Upgrade == "ray.bungalow-carport")
                return secondary ? BungalowSiteProps.CarportStockSide : BungalowSiteProps.CarportStockFront;
            // The stock pile is inside only in the sunroom glass phase.
            return inside ? (secondary ? BungalowSiteProps.InsideStockSide : BungalowSiteProps.InsideStockFront)
                          : (secondary ? BungalowSiteProps.WestStockSide : BungalowSiteProps.WestStockFront);
        }

        // Tree clearing covers non-carpentry cases, such as a carport or sunroom with no phase;
        // the sunroom has its own pines.
        if (!sunroom) return secondary ? (EastStand, EastBark) : (WestStand, WestBark);
        return secondary ? (SunroomWestStand, SunroomWestBark) : (SunroomEastStand, SunroomEastBark);
    }

    protected override bool WantsHammer(int index, bool secondary, string? phase)
    {
        // The foreman never takes the hammer.
        if (index == ForemanIndex) return false;
        // On the storey the lumberjack wants it for the stair tree (no phase) and on levels with
        // nothing to weld, but not while welding.
        if (Upgrade == "ray.bungalow-storey") return index == Carpenter || phase == null || BungalowSiteProps.Weld(BungalowSiteProps.LevelOf(phase)) == null;
        // Elsewhere the lumberjack wants it only while tree clearing.
        return index == Carpenter || !IsCarpentry(phase);
    }

    /// <summary>
    /// This reads the crew's Phase rather than a parameter. The lumberjack keeps the machete except
    /// during a storey phase.
    /// </summary>
    protected override string Tool(int index) => index == Carpenter || index == ForemanIndex || (Upgrade == "ray.bungalow-storey" && Phase != null) ? base.Tool(index) : "weapons/machete/Machete_AvatarEquippable";

    /// <summary>
    /// Only the carpenter grabs between swings.
    /// </summary>
    protected override bool GrabsBetweenSwings(int index) => index == Carpenter;

    /// <summary>
    /// On the storey everyone but the foreman says the same line. The foreman's default arm covers
    /// "storey-roof" and any unlisted phase.
    /// </summary>
    protected override string Line(int index, string? phase) => Upgrade == "ray.bungalow-storey"
        ? Text.T(index != ForemanIndex ? "Keep the site clear, please."
           : phase switch
           {
               null => "The roof comes off tonight. Floor and stair go in.",
               "storey-floor" => "Floor and stair are in. The frame goes up tonight.",
               "storey-frame" => "The frame stands. The walls close tonight.",
               "storey-walls" => "Walls stand. The rafters go up tonight.",
               "storey-rafters" => "The rafters are up. The roof goes on tonight.",
               _ => "The roof is on. Doors and lights go in tonight.",
           })
        : (index == ForemanIndex
        ? (Upgrade == "ray.bungalow-sunroom" ? "Slab first, then the frames, then the glass."
           : Upgrade == "ray.bungalow-deck" ? "Stilts today, boards tomorrow."
           : phase == null ? "The pines go today. The posts stand tomorrow." : "The posts stand. The roof goes on tonight.")
        : Upgrade == "ray.bungalow-carport"
            ? (phase != null ? "The posts stand. The roof goes on tonight." : index == Carpenter ? "Two bays, measured twice." : "These pines have to go before the posts go in.")
        : Upgrade == "ray.bungalow-sunroom"
            ? (index == Carpenter ? (phase == "sunroom-base" ? "The slab is set. The frames go up tonight." : "Frames are up. The glass goes in tonight.")
               : (phase == null ? "Three pines in the way of the sunroom. Not for long." : "Keep the site clear, please."))
        : (index == Carpenter ? "Stilts are in. The boards go on tonight." : "These pines have to go before the roof goes up."));
}

/// <summary>The three men working the bungalow builds.</summary>
public abstract class BungalowWorkerNpc : PersonnelNpc { }

/// <summary>
/// Each DefId matches the IdList entry at that worker's index.
/// </summary>
public sealed class BungalowLumberjack : BungalowWorkerNpc
{
    protected override string DefId => "based_bungalow_lumberjack";
}

public sealed class BungalowCarpenter : BungalowWorkerNpc
{
    protected override string DefId => "based_bungalow_carpenter";
}

public sealed class BungalowForeman : BungalowWorkerNpc
{
    protected override string DefId => "based_bungalow_foreman";
}
