/*
 * Defines the motel room's four-man construction crew by filling in the hooks of a
 * ConstructionCrew base class. Each override takes a worker index that lines up with the four
 * index constants and the id and name arrays. Answers are picked first by the active upgrade
 * (dock, cellar, back room, or otherwise the annex), then by index and phase. Work and contact
 * points both come from one Station lookup that returns a pair. The worker's appearance is built
 * from the index alone.
 */
using Personnel;
using Personnel.Model;
using Based.Core;
using Based.Content.SiteCrews;

namespace Based.Content.MotelRoom;

/// <summary>
/// The Motel Room's work crew: a foreman, a carpenter and two lumberjacks who
/// work each upgrade while it is under construction. The foreman stands by,
/// the carpenter swings the hammer and the lumberjacks swing machetes.
/// </summary>
internal sealed class MotelCrew : ConstructionCrew
{
    internal static readonly MotelCrew Instance = new();

    /// <summary>
    /// Entries are in index order (foreman 0, carpenter 1, lumberjack A 2, lumberjack B 3), and
    /// each equals the DefId of one MotelWorkerNpc subclass. Reordering it without the constants
    /// below and NameList would hand a worker another's spot, tool and line.
    /// </summary>
    private static readonly string[] IdList =
        ["based_motel_foreman", "based_motel_carpenter",
         "based_motel_lumberjack_a", "based_motel_lumberjack_b"];

    /// <summary>
    /// Parallel to IdList: entry i is the display name of worker i.
    /// </summary>
    private static readonly string[] NameList =
        ["Hank Doyle", "Gus Pruitt", "Lyle Tanner", "Dale Mott"];

    /// <summary>
    /// CreateAppearance also switches on the raw values 0, 1 and 2, so these constants must keep
    /// their numbers.
    /// </summary>
    private const int Foreman = 0;
    private const int Carpenter = 1;
    private const int LumberjackA = 2;
    private const int LumberjackB = 3;

    protected override string Tag
    {
        get { return "motel workers"; }
    }

    /// <summary>
    /// Same property id whose cellar upgrade MotelCellarTrash checks for completion.
    /// </summary>
    protected override string BaseId
    {
        get { return "donna.motelroom"; }
    }

    protected override string[] Ids
    {
        get { return IdList; }
    }

    protected override string[] Names
    {
        get { return NameList; }
    }

    protected override UnityEngine.Vector3 SpawnPosition
    {
        get { return new UnityEngine.Vector3(-67.4f, 0f, 73.4f); }
    }

    /// <summary>
    /// Picks this crew's NPCs by type, so any MotelWorkerNpc subclass counts whatever its DefId.
    /// </summary>
    protected override bool Owns(PersonnelNpc npc)
    {
        return npc is MotelWorkerNpc;
    }

    /// <summary>
    /// The crew takes part only while an upgrade is in the Constructing stage; phase plays no part
    /// here.
    /// </summary>
    protected override bool WorksOn(UpgradeStage stage, string phase)
    {
        return stage == UpgradeStage.Constructing;
    }

    // The foreman is always there; the carpenter alone digs the cellar,
    // nobody works the dock, and elsewhere the lumberjacks clear the
    // ground before the carpenter builds on it.
    protected override bool OnJob(int index, string phase)
    {
        if (index == Foreman)
        {
            return true;
        }

        if (Cellar)
        {
            return index == Carpenter;
        }

        if (Dock)
        {
            return false;
        }

        // For the back room and annex with phase null, the lumberjacks work and the carpenter
        // waits; once any phase is set, the carpenter works alone beside the foreman. Example:
        // annex at "annex-clearing" gives true for index 1 and false for 2 and 3.
        return phase != null
            ? index == Carpenter
            : index != Carpenter;
    }

    /// <summary>
    /// Upgrade comes from the base class; these three flags compare it with fixed ids, and any
    /// other id is treated as the annex.
    /// </summary>
    private bool BackRoom
    {
        get { return Upgrade == "donna.motel-backroom"; }
    }

    private bool Dock
    {
        get { return Upgrade == "donna.motel-dock"; }
    }

    private bool Cellar
    {
        get { return Upgrade == "donna.motel-cellar"; }
    }

    /// <summary>
    /// Returns (work point, contact point); secondary picks the second of two spots. Checks run
    /// dock, cellar, back room, then annex, so an id that matches none of the first three gets
    /// annex positions.
    /// </summary>
    private (UnityEngine.Vector3, UnityEngine.Vector3) Station(
        int index, bool secondary, string phase)
    {
        if (Dock)
        {
            return DockStation(secondary);
        }

        if (Cellar)
        {
            return CellarStation(index, secondary);
        }

        return BackRoom
            ? BackRoomStation(index, secondary, phase)
            : AnnexStation(index, secondary, phase);
    }

    /// <summary>
    /// The carpenter and both lumberjacks share one pair of spots, differing only in z (81.4
    /// primary, 80.9 secondary); only the foreman has his own.
    /// </summary>
    private static (UnityEngine.Vector3, UnityEngine.Vector3) CellarStation(
        int index, bool secondary)
    {
        if (index != Foreman)
        {
            return secondary
                ? (new UnityEngine.Vector3(-69.3f, 0.72f, 80.9f),
                    new UnityEngine.Vector3(-69.893f, 1.6f, 80.9f))
                : (new UnityEngine.Vector3(-69.3f, 0.72f, 81.4f),
                    new UnityEngine.Vector3(-69.893f, 1.6f, 81.4f));
        }

        return secondary
            ? (new UnityEngine.Vector3(-71.2f, 0.72f, 79.4f),
                new UnityEngine.Vector3(-69.9f, 1.6f, 81f))
            : (new UnityEngine.Vector3(-70.6f, 0.72f, 79.2f),
                new UnityEngine.Vector3(-69.9f, 1.6f, 81f));
    }

    /// <summary>
    /// Ignores the index: every worker gets the same pair here, though OnJob puts only the foreman
    /// on the dock.
    /// </summary>
    private static (UnityEngine.Vector3, UnityEngine.Vector3) DockStation(
        bool secondary)
    {
        return secondary
            ? (new UnityEngine.Vector3(-59.8f, 0.1f, 80.9f),
                new UnityEngine.Vector3(-59.8f, 0.7f, 81.9f))
            : (new UnityEngine.Vector3(-61.2f, 0.1f, 80.9f),
                new UnityEngine.Vector3(-61.2f, 0.7f, 81.9f));
    }

    /// <summary>
    /// The foreman and lumberjacks have fixed spots whatever the phase. The carpenter alone falls
    /// out of the switch and moves with the phase: clearing, posts, then any other value, null
    /// included.
    /// </summary>
    private static (UnityEngine.Vector3, UnityEngine.Vector3) BackRoomStation(
        int index, bool secondary, string phase)
    {
        switch (index)
        {
            case Foreman:
                return secondary
                    ? (new UnityEngine.Vector3(-69.35f, 0.06f, 70f),
                        new UnityEngine.Vector3(-68.65f, 0.6f, 70f))
                    : (new UnityEngine.Vector3(-68.35f, 0.1f, 68.55f),
                        new UnityEngine.Vector3(-68.35f, 0.6f, 69.3f));
            case LumberjackA:
                return secondary
                    ? (new UnityEngine.Vector3(-79.27f, -2.84f, 82.8f),
                        new UnityEngine.Vector3(-79.27f, -1.94f, 83.4f))
                    : (new UnityEngine.Vector3(-78.67f, -2.63f, 83.4f),
                        new UnityEngine.Vector3(-79.27f, -1.73f, 83.4f));
            case LumberjackB:
                return secondary
                    ? (new UnityEngine.Vector3(-77.46f, -2.31f, 87.22f),
                        new UnityEngine.Vector3(-77.46f, -1.41f, 87.82f))
                    : (new UnityEngine.Vector3(-77.2f, -2.2f, 88.56f),
                        new UnityEngine.Vector3(-77.46f, -1.3f, 87.82f));
        }

        if (phase == "backroom-clearing")
        {
            return secondary
                ? (new UnityEngine.Vector3(-80.4f, -3.48f, 86.4f),
                    new UnityEngine.Vector3(-80.95f, -3.2f, 86.87f))
                : (new UnityEngine.Vector3(-78.4f, -2.33f, 80.95f),
                    new UnityEngine.Vector3(-78.4f, -2f, 81.45f));
        }

        if (phase == "backroom-posts")
        {
            return secondary
                ? (new UnityEngine.Vector3(-78f, -2.54f, 86.3f),
                    new UnityEngine.Vector3(-78.4f, -1f, 86.87f))
                : (new UnityEngine.Vector3(-78f, -2.2f, 82f),
                    new UnityEngine.Vector3(-78.4f, -1f, 81.45f));
        }

        return secondary
            ? (new UnityEngine.Vector3(-75f, 0.72f, 82.6f),
                new UnityEngine.Vector3(-74.23f, 1.6f, 82.7f))
            : (new UnityEngine.Vector3(-75f, 0.72f, 83.2f),
                new UnityEngine.Vector3(-74.23f, 1.6f, 83.2f));
    }

    /// <summary>
    /// Same layout as the back room: fixed spots for the foreman and lumberjacks, and
    /// phase-dependent spots for the carpenter with annex-clearing, annex-foundation and a
    /// fallback.
    /// </summary>
    private static (UnityEngine.Vector3, UnityEngine.Vector3) AnnexStation(
        int index, bool secondary, string phase)
    {
        switch (index)
        {
            case Foreman:
                return secondary
                    ? (new UnityEngine.Vector3(-68f, 0f, 71.4f),
                        new UnityEngine.Vector3(-67.3f, 0.7f, 71.4f))
                    : (new UnityEngine.Vector3(-67f, 0f, 73.1f),
                        new UnityEngine.Vector3(-67f, 0.7f, 72.4f));
            case LumberjackA:
                return secondary
                    ? (new UnityEngine.Vector3(-75.9f, -0.95f, 79.18f),
                        new UnityEngine.Vector3(-76.5f, -0.05f, 79.18f))
                    : (new UnityEngine.Vector3(-74.69f, -0.45f, 76.11f),
                        new UnityEngine.Vector3(-75.29f, 0.45f, 76.11f));
            case LumberjackB:
                return secondary
                    ? (new UnityEngine.Vector3(-73.64f, -0.1f, 74.03f),
                        new UnityEngine.Vector3(-73.64f, 0.8f, 73.43f))
                    : (new UnityEngine.Vector3(-69.06f, 0f, 74.51f),
                        new UnityEngine.Vector3(-68.46f, 0.9f, 74.51f));
        }

        if (phase == "annex-clearing")
        {
            return secondary
                ? (new UnityEngine.Vector3(-71f, 0f, 75.6f),
                    new UnityEngine.Vector3(-71f, 0.4f, 74.97f))
                : (new UnityEngine.Vector3(-74.8f, -0.45f, 75.5f),
                    new UnityEngine.Vector3(-74.23f, 0.1f, 74.97f));
        }

        if (phase == "annex-foundation")
        {
            return secondary
                ? (new UnityEngine.Vector3(-73.4f, 0.72f, 79.1f),
                    new UnityEngine.Vector3(-74.06f, 1.6f, 79.1f))
                : (new UnityEngine.Vector3(-73.4f, 0.72f, 76.9f),
                    new UnityEngine.Vector3(-74.06f, 1.6f, 76.9f));
        }

        return secondary
            ? (new UnityEngine.Vector3(-68.4f, 0.72f, 79.9f),
                new UnityEngine.Vector3(-68.95f, 1.6f, 80.69f))
            : (new UnityEngine.Vector3(-69.4f, 0.72f, 79.9f),
                new UnityEngine.Vector3(-69.4f, 1.6f, 80.69f));
    }

    /// <summary>
    /// Takes the first half of Station's pair, and ContactPoint takes the second, so with equal
    /// arguments both points come from the same spot.
    /// </summary>
    protected override UnityEngine.Vector3 WorkPoint(
        int index, bool secondary, string phase)
    {
        return Station(index, secondary, phase).Item1;
    }

    protected override UnityEngine.Vector3 ContactPoint(
        int index, bool secondary, string phase)
    {
        return Station(index, secondary, phase).Item2;
    }

    // Everyone but the foreman swings.
    protected override bool WantsHammer(int index, bool secondary, string phase)
    {
        // Not limited by upgrade or phase, so on the dock it still answers true for the workers
        // that OnJob keeps off site.
        return index != Foreman;
    }

    // The lumberjacks swing the machete; the rest keep the crew's tool.
    protected override string Tool(int index)
    {
        return index == LumberjackA || index == LumberjackB
            ? "weapons/machete/Machete_AvatarEquippable"
            : base.Tool(index);
    }

    protected override bool GrabsBetweenSwings(int index)
    {
        return index == Carpenter;
    }

    /// <summary>
    /// Uses the same upgrade order as Station. On the dock every index gets the one line.
    /// </summary>
    protected override string Line(int index, string phase)
    {
        if (Dock)
        {
            return "Keep the turning circle clear. The loading bay and the bollards go in tonight.";
        }

        if (Cellar)
        {
            return CellarLine(index, phase);
        }

        return BackRoom
            ? BackRoomLine(index, phase)
            : AnnexLine(index, phase);
    }

    /// <summary>
    /// Only the foreman's line follows the phase: one line for null, one for "cellar-dig", and the
    /// last one for any other phase string.
    /// </summary>
    private static string CellarLine(int index, string phase)
    {
        if (index != Foreman)
        {
            return "Keep the site clear, please.";
        }

        return phase == null
            ? "We open that wall tonight. Don't ask what's behind it."
            : phase == "cellar-dig"
                ? "The hole is dug. Walls and stairs go in tonight."
                : "Walls and stairs stand. We finish tonight.";
    }

    /// <summary>
    /// The foreman's line steps through null, "backroom-clearing", "backroom-posts" and then any
    /// other phase. The carpenter has one fixed line, and both lumberjacks share another.
    /// </summary>
    private static string BackRoomLine(int index, string phase)
    {
        return index == Foreman
            ? phase == null
                ? "The pines on the slope come down today. The stumps go tonight."
                : phase == "backroom-clearing"
                    ? "The slope is staked. The posts and the floor go in tonight."
                    : phase == "backroom-posts"
                        ? "The floor stands. Walls and roof go up tonight."
                        : "Walls and roof stand. The door frame and the lights go in tonight."
            : index == Carpenter
                ? "Keep the site clear, please."
                : "These pines have to go before the back room goes up.";
    }

    /// <summary>
    /// Mirrors BackRoomLine with the annex phase names; an unknown phase gives the foreman his last
    /// line.
    /// </summary>
    private static string AnnexLine(int index, string phase)
    {
        return index == Foreman
            ? phase == null
                ? "The pines come down today. The stumps go tonight."
                : phase == "annex-clearing"
                    ? "The lawn is clear. The foundation goes in tonight."
                    : phase == "annex-foundation"
                        ? "The foundation is set. Walls and roof go up tonight."
                        : "Walls and roof stand. The door and the lights go in tonight."
            : index == Carpenter
                ? "Keep the site clear, please."
                : "These pines have to go before the annex goes up.";
    }

    /// <summary>
    /// The skin switch and the shirt-tint switch list 0, 1 and 2 and send every other index,
    /// lumberjack B included, to the default arm.
    /// </summary>
    protected override NpcAppearance CreateAppearance(
        int index)
    {
        var skin = index switch {
            0 => new UnityEngine.Color(0.86f, 0.68f, 0.56f, 1f),
            1 => new UnityEngine.Color(0.55f, 0.38f, 0.27f, 1f),
            2 => new UnityEngine.Color(0.78f, 0.6f, 0.47f, 1f),
            _ => new UnityEngine.Color(0.70f, 0.52f, 0.40f, 1f),
        };
        // The foreman alone gets the balding hair, the lowest height (0.97) and the lighter weight
        // (0.6); lumberjack A is tallest at 1.08, and the other two are 1.02.
        bool head = index == Foreman;
        // Both eyelid colours reuse the skin colour picked above, so each worker's lids match his
        // skin.
        return new NpcAppearance {
            Gender = 0f,
            Height = head ? 0.97f : index == LumberjackA ? 1.08f : 1.02f,
            Weight = head ? 0.6f : 0.7f,
            SkinColor = skin,
            LeftEyeLidColor = skin,
            RightEyeLidColor = skin,
            HairPath = head
                ? "Avatar/Hair/Balding/Balding"
                : "Avatar/Hair/BuzzCut/BuzzCut",
            HairColor = head
                ? new UnityEngine.Color(0.58f, 0.56f, 0.52f, 1f)
                : index == LumberjackB
                    ? new UnityEngine.Color(0.45f, 0.30f, 0.16f, 1f)
                    : new UnityEngine.Color(0.15f, 0.11f, 0.08f, 1f),
            EyebrowScale = 1.1f,
            EyebrowThickness = 1.2f,
            LeftEyeTop = 0.5f, RightEyeTop = 0.5f,
            LeftEyeBottom = 0.1f, RightEyeBottom = 0.1f,
            PupilDilation = 0.6f,
            FaceLayers =
            [
                new NpcLayer { Path = "Avatar/Layers/Face/Face_Neutral",
                    Tint = UnityEngine.Color.black },
                new NpcLayer { Path = "Avatar/Layers/Face/FacialHair_Stubble",
                    Tint = UnityEngine.Color.black },
            ],
            BodyLayers =
            [
                new NpcLayer {
                    // Shirt tint is the only clothing colour that changes per worker; the jeans
                    // and boots are the same for all four.
                    Path = "Avatar/Layers/Top/T-Shirt",
                    Tint = index switch {
                        0 => new UnityEngine.Color(0.32f, 0.42f, 0.58f, 1f),
                        1 => new UnityEngine.Color(0.62f, 0.48f, 0.22f, 1f),
                        2 => new UnityEngine.Color(0.48f, 0.14f, 0.12f, 1f),
                        _ => new UnityEngine.Color(0.24f, 0.32f, 0.18f, 1f),
                    },
                },
                new NpcLayer {
                    Path = "Avatar/Layers/Bottom/Jeans",
                    Tint = new UnityEngine.Color(0.22f, 0.27f, 0.33f, 1f),
                },
            ],
            Accessories =
            [
                new NpcLayer {
                    Path = "Avatar/Accessories/Feet/CombatBoots/CombatBoots",
                    Tint = new UnityEngine.Color(0.22f, 0.16f, 0.11f, 1f),
                },
            ],
        };
    }
}
