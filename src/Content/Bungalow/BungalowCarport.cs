/*
 * Defines a MapExpansions expansion that gives the Bungalow property a second parking bay in two
 * world states: "posts", with only the posts and a site kit, and "complete", which adds the
 * cleared ground, a second loading dock, the roof halves, timber trims and a ridge cap. Create
 * builds both states through BuildState, which layers Ground and Posts and then either Bay plus
 * RoofOn or the kit. Register hands the definition to MapExpansionsApi once and subscribes
 * NumberSecondBay to WorldStateApplied, which gives the new dock's number decals a material taken
 * from another dock. Copy, Tilted, Face and BoundsOf turn the coordinate constants into copies and
 * boxes framed on the Bungalow.
 */
using GameProperty = Il2CppScheduleOne.Property.Property;
using MapExpansions;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Based.Content.Bungalow;

// Adds a second parking bay beside the Bungalow: posts, a roof with timber
// trims and a ridge cap, and a second loading dock that is renumbered to
// read "2" once the finished state is applied.
public static class BungalowCarport
{
    /// <summary>
    /// Identifiers used inside the expansion; the expansion's own id is the literal in Create,
    /// which NumberSecondBay compares against separately.
    /// </summary>
    public const string ExtensionId = "bungalow-carport";
    public const string DockId = "carport-dock";
    public const string PostsState = "posts";

    /// <summary>
    /// Property code of the Bungalow; it is both the property being extended and the source of the
    /// template dock.
    /// </summary>
    private const string TemplateProperty = "bungalow";
    private const int TemplateDock = 0;

    private static readonly Vector3 DockPosition = new Vector3(-166.06f, -4.00f, 106.05f);
    private const float DockYaw = 90f;

    /// <summary>
    /// Reference point that copy placements are measured from: Copy and Tilted subtract it from a
    /// template's source point before turning that offset.
    /// </summary>
    private static readonly Vector3 PropertyPivot = new Vector3(-170.00f, -4.00f, 115.50f);
    private const string Property = "@Properties/Bungalow";
    private const string Roof = "@Properties/Bungalow/bungalow/SmallRoof";
    private const string Post = "@Properties/Bungalow/bungalow/PorchBeam";
    private const float PropertyYaw = 90f;

    /// <summary>
    /// The roof template is copied at 1.25 scale, so the roofed span along x is 1.25 * 7 = 8.75,
    /// centred on RoofCentreX: from -169.725 to -160.975.
    /// </summary>
    private const float RoofDepth = 2.73f;
    private const float RoofScale = 1.25f;
    private const float RidgeOverlap = 0.02f;
    private const float RidgeZ = 107.65f;
    private const float RoofCentreY = -1.185f;
    private const float RoofCentreX = -165.35f;

    private const float EaveTopBelowCentre = 0.259f;

    /// <summary>
    /// RoofRise is the pitch as a slope; Trim turns it into an angle with Atan, about 10.2 degrees.
    /// </summary>
    private const float RoofRise = 0.18f;
    private const float SheetThickness = 0.166f;
    private const float RoofHalfWidth = 3.375f;
    private const float RoofRun = 3.4125f;

    private const string Timber = "wood brown";
    private const string Metal = "metal_darkgrey_mat";
    private const float PostFromEnd = 1.2f;
    private const float PostBottom = -4.1f;
    private const float PostTop = -1.1f;

    /// <summary>
    /// The roof's south and north eaves along z; each row of posts stands PostFromEnd inside them,
    /// at 105.65 and 109.65.
    /// </summary>
    private const float SouthEave = 104.45f;
    private const float NorthEave = 110.85f;

    /// <summary>
    /// Set only after a successful registration, so a second Register call does nothing and the
    /// event handler is never attached twice.
    /// </summary>
    private static bool _registered;

    public static void Register()
    {
        // If MapExpansionsApi rejects the definition, the flag stays false and the exception
        // reaches the caller, so a later call retries.
        if (_registered) return;
        if (!MapExpansionsApi.Register(Create()))
            throw new System.InvalidOperationException(
                "Based could not register the Bungalow carport; inspect the MapExpansions validation errors.");
        _registered = true;
        MapExpansionsApi.WorldStateApplied += NumberSecondBay;
    }

    // The first dock's number is a projected decal rather than text, so this
    // bay's dock reads "1" unless that decal is changed here.
    private static void NumberSecondBay(string expansion, string state)
    {
        // Both literals must match the Id in Create and the finished state's id in BuildState; any
        // other expansion or state is ignored.
        if (expansion != "based_bungalow_carport" || state != "complete") return;

        GameProperty? bungalow = null;
        // Takes the first non-null property whose code is "bungalow".
        foreach (var p in GameProperty.Properties)
            if (p != null && p.PropertyCode == TemplateProperty) { bungalow = p; break; }
        if (bungalow == null)
        {
            Mod.Warn("Bungalow carport: the property is not in the scene; the second bay keeps its \"1\" marking.");
            return;
        }
        // The carport dock is added at Index 1, so renumbering needs at least two docks and a
        // non-null second entry.
        if (bungalow.LoadingDocks == null || bungalow.LoadingDocks.Length < 2 || bungalow.LoadingDocks[1] == null)
        {
            Mod.Warn($"Bungalow carport: the property has {bungalow.LoadingDocks?.Length ?? 0} loading docks; the second bay's marking is not renumbered.");
            return;
        }

        // The "2" material is borrowed from whichever dock in the scene already uses it; without
        // one there is nothing to copy, so the bay is left as it is.
        var second = FindMarking(SecondBayMarking);
        if (second == null)
        {
            Mod.Warn("Bungalow carport: no vanilla dock uses 'Loading dock decal mat 2'; the second bay keeps its \"1\" marking.");
            return;
        }

        int set = 0, kept = 0;
        // Passing true also visits inactive child projectors.
        foreach (var decal in bungalow.LoadingDocks[1].GetComponentsInChildren<DecalProjector>(true))
        {
            var material = decal.material;
            // Decals whose material is missing or isn't a dock number are counted as kept and left
            // alone.
            if (material == null || !material.name.StartsWith(MarkingPrefix, System.StringComparison.Ordinal))
            {
                kept++;
                continue;
            }
            // A decal that already shows the second-bay material is kept, so running this again
            // after the state is reapplied changes nothing new.
            if (material.name.StartsWith(SecondBayMarking, System.StringComparison.Ordinal))
            {
                kept++;
                continue;
            }
            decal.material = second;
            set++;
        }

        // Zero replacements means the dock had no number decal other than ones already reading
        // "2"; this is warned rather than logged.
        if (set == 0)
        {
            Mod.Warn($"Bungalow carport: the second bay has no number decal to renumber ({kept} decals kept).");
            return;
        }
        Mod.Log($"Bungalow carport: the second bay's marking reads \"2\" ({set} decal(s) set, {kept} kept).");
    }

    private const string MarkingPrefix = "Loading dock decal mat ";
    private const string SecondBayMarking = "Loading dock decal mat 2";

    /// <summary>
    /// Scans every property's docks in order and returns the first projector material whose name
    /// starts with the given text, or null if none does.
    /// </summary>
    private static Material? FindMarking(string name)
    {
        foreach (var property in GameProperty.Properties)
        {
            if (property?.LoadingDocks == null) continue;
            foreach (var dock in property.LoadingDocks)
            {
                if (dock == null) continue;
                foreach (var decal in dock.GetComponentsInChildren<DecalProjector>(true))
                    if (decal.material != null && decal.material.name.StartsWith(name, System.StringComparison.Ordinal))
                        return decal.material;
            }
        }
        return null;
    }

    /// <summary>
    /// Two states in order: "posts" built without the finished parts, then "complete" with them.
    /// </summary>
    public static ExpansionDefinition Create()
    {
        return new ExpansionDefinition
        {
            Id = "based_bungalow_carport",
            DisplayName = "Bungalow double carport",
            Version = "1.0.0",
            Source = null,
            WorldStates =
            {
                BuildState(PostsState, finished: false),
                BuildState("complete", finished: true)
            }
        };
    }

    /// <summary>
    /// Both states share Ground and Posts; "complete" adds Bay and RoofOn, while "posts" gets the
    /// site kit instead, so the roof, dock and ground paint exist only when finished.
    /// </summary>
    private static WorldStateDefinition BuildState(string id, bool finished)
    {
        var state = new WorldStateDefinition { Id = id };
        Ground(state);
        Posts(state, finished);
        if (finished) Bay(state);
        if (finished) RoofOn(state);
        else BungalowSiteProps.CarportKit(state, 8, 131);
        return state;
    }

    /// <summary>
    /// x and z of the pines removed from the footprint; y is unused by MapTrees.Remove here, which
    /// takes only x and z.
    /// </summary>
    private static readonly Vector3[] Pines =
    {
        new Vector3(-165.90f, -4f, 104.10f),
        new Vector3(-169.70f, -4f, 105.90f),
        new Vector3(-161.50f, -4f, 104.20f)
    };

    /// <summary>
    /// Post columns 3.15 apart; the middle one sits on RoofCentreX.
    /// </summary>
    private static readonly float[] PostX = { -168.5f, -165.35f, -162.2f };

    private const string BayLayer = "Terrain_Gravel";

    // Clears the trees, a rock and a shrub from the bay's footprint.
    private static void Ground(WorldStateDefinition state)
    {
        // Tree rule ids are "pine-0" to "pine-2", one per entry in Pines.
        for (int i = 0; i < Pines.Length; i++)
            MapTrees.Remove(state, "pine-" + i, Pines[i].x, Pines[i].z);

        // Each rule removes one named object under the given parent, but only inside its bounds.
        state.Rules.Add(new ObjectRule
        {
            Id = "bay-rock",
            Name = "Rock1 (10)",
            Parent = "Rocks",
            Side = WorldSide.Any,
            Effect = ObjectEffect.Remove,
            Area = BoundsOf(-164.6f, -6f, 104.1f, -162.1f, -3f, 106.5f)
        });
        state.Rules.Add(new ObjectRule
        {
            Id = "bay-shrub",
            Name = "Shrub (46)",
            Parent = "Bushes",
            Side = WorldSide.Any,
            Effect = ObjectEffect.Remove,
            Area = BoundsOf(-163f, -6f, 103f, -160f, -2f, 106f)
        });
    }

    private static void Bay(WorldStateDefinition state)
    {
        // Covers from 0.4 west of the westmost post to -160.9 along x and 103.2 to 111.15 along z;
        // the y range of -20 to 20 is tall enough to take in any ground height here.
        var bay = BoundsOf(
            PostX[0] - 0.4f, -20f, 103.2f,
            -160.9f, 20f, 111.15f);

        // Vegetation is restored first and then the same area is painted with the gravel layer at
        // full strength.
        state.Rules.Add(new ObjectRule
        {
            Id = "bay-grass",
            Name = "",
            Side = WorldSide.Any,
            Effect = ObjectEffect.RestoreVegetation,
            Area = bay
        });
        state.Rules.Add(new ObjectRule
        {
            Id = "bay-ground",
            Name = "",
            Side = WorldSide.Any,
            Effect = ObjectEffect.PaintLayer,
            PaintLayer = BayLayer,
            PaintStrength = 1f,
            Area = bay
        });
    }

    private static void RoofOn(WorldStateDefinition complete)
    {
        var extension = new PropertyExtensionDefinition
        {
            Id = ExtensionId, PropertyCode = TemplateProperty
        };
        // The new dock takes Index 1 and is cloned from dock 0 of the same property, which is why
        // NumberSecondBay looks at LoadingDocks[1].
        extension.Docks.Add(new PropertyDockDefinition
        {
            Id = DockId,
            Index = 1,
            TemplatePropertyCode = TemplateProperty,
            TemplateDockIndex = TemplateDock,
            At = new LocalPoint(DockPosition, DockYaw)
        });
        complete.PropertyExtensions.Add(extension);

        // Same span as the roof solid in Posts: walls at -169.725 and -160.975.
        const float span = RoofScale * 7f;
        const float wallX1 = RoofCentreX - span * 0.5f;
        const float wallX2 = RoofCentreX + span * 0.5f;

        // Weather cover spans the full roof footprint, from the post bottoms up to -0.6, above the
        // ridge cap's top at about -0.795.
        complete.WeatherCover.Add(BoundsOf(
            wallX1, PostBottom, SouthEave,
            wallX2, -0.6f, NorthEave));

        // Each half sits off the ridge by the same distance, the north one turned round.
        float offset = 1.69625f;
        // South half at z 105.95375 with yaw 0, north half at 109.34625 turned 180 degrees, both
        // at 1.25 scale.
        complete.Copies.Add(Copy("roof-south", Roof, RoofPivot,
            new Vector3(RoofCentreX, RoofCentreY, RidgeZ - offset), 0f, RoofScale));
        complete.Copies.Add(Copy("roof-north", Roof, RoofPivot,
            new Vector3(RoofCentreX, RoofCentreY, RidgeZ + offset), 180f, RoofScale));
        // The north trim runs toward the ridge in -z and its gable boards sit 0.004 farther out on
        // each side than the south ones.
        Trim(complete, "south", 104.247505f, 1f, 0f);
        Trim(complete, "north", 111.0525f, -1f, 0.004f);

        RidgeCap(complete);
    }

    // The timber that trims one side of the roof: a board along each gable
    // edge and one along the eave, tilted with the roof's pitch.
    private static void Trim(WorldStateDefinition state, string side,
        float eaveZ, float toRidge, float outward)
    {
        // Maps a distance along the slope to z: positive moves from the eave toward the ridge, so
        // the north side, with toRidge -1, goes down in z.
        float Z(float along) => eaveZ + along * toRidge;

        float pitch = (float)System.Math.Atan(RoofRise) * Mathf.Rad2Deg;
        // Slope length from eave to ridge: 3.4125 / cos(atan 0.18) is about 3.467, plus 0.01,
        // about 3.477.
        float toEave = RoofRun / Mathf.Cos((float)System.Math.Atan(RoofRise)) + 0.01f;
        // Vertical depth of the sheet when tilted, about 0.163 for a 0.166 sheet.
        float sheetDepth = SheetThickness * Mathf.Cos(Mathf.Atan(RoofRise));

        // The eave line top is 0.259 below the roof centre, at y -1.444.
        var eaveLineAt = new Vector3(RoofCentreX, RoofCentreY - EaveTopBelowCentre, eaveZ);
        // Source and target are the same point, so Tilted turns the copy about that eave line; the
        // pitch sign follows toRidge so each side tilts up toward the ridge.
        var gable = Tilted(
            "roof-trim-" + side, Post,
            eaveLineAt, eaveLineAt,
            Quaternion.Euler(-pitch * toRidge, 0f, 0f));

        gable.OwnMesh = false;
        gable.Exclude.Add("Colliders");

        float west = RoofCentreX - RoofHalfWidth;
        float east = RoofCentreX + RoofHalfWidth;
        float plane = eaveLineAt.y - sheetDepth - 0.06f;
        // Min and Max keep the corners ordered for BoundsOf: for the south, Z(-0.03) is 104.2175
        // and Z(toEave) about 107.725; for the north, 111.0825 and about 107.575, which would
        // otherwise come in reversed.
        float gableFrom = Mathf.Min(Z(-0.03f), Z(toEave));
        float gableTo = Mathf.Max(Z(-0.03f), Z(toEave));

        // Gable boards about 0.045 wide straddle each roof edge at RoofCentreX ± 3.375, reaching
        // from below the sheet plane to 0.025 above the eave line; outward moves each board away
        // from the centre.
        Face(gable, "gable-west", Timber,
            west - 0.035f - outward, plane, gableFrom,
            west + 0.01f - outward, eaveLineAt.y + 0.025f, gableTo);
        Face(gable, "gable-east", Timber,
            east - 0.01f + outward, plane, gableFrom,
            east + 0.035f + outward, eaveLineAt.y + 0.025f, gableTo);

        // The eave board spans a thin 0.045 strip around the eave and runs 0.025 past both gable
        // edges.
        float eaveFrom = Mathf.Min(Z(-0.035f), Z(0.01f));
        float eaveTo = Mathf.Max(Z(-0.035f), Z(0.01f));
        Face(gable, "eave", Timber,
            west - 0.025f, eaveLineAt.y - sheetDepth - 0.055f, eaveFrom,
            east + 0.025f, eaveLineAt.y + RidgeOverlap, eaveTo);

        state.Copies.Add(gable);
    }

    private static readonly Vector3 RoofPivot = new Vector3(-167.15f, -0.8f, 113.975f);

    private static readonly Vector3 PostPivot = new Vector3(-164.8f, -2.2f, 114.1f);

    /// <summary>
    /// A flat metal box along the ridge, 0.36 deep in z around RidgeZ and 0.055 wider than the roof
    /// at each end, from about -0.887 to -0.795 in y.
    /// </summary>
    private static void RidgeCap(WorldStateDefinition state)
    {
        var cap = new CopyDefinition
        {
            Id = "roof-ridge-cap",
            Template = Post,
            Frame = Property,
            OwnMesh = false,
            Obstacle = false,
            Exclude = { "Colliders" },
            At = new LocalPoint(PropertyPivot, PropertyYaw)
        };

        float capY = -0.82975f;

        Face(cap,
            id: "cap",
            material: Metal,
            x1: RoofCentreX - RoofHalfWidth - 0.055f,
            y1: capY - 0.0324f - 0.025f,
            z1: RidgeZ - 0.18f,
            x2: RoofCentreX + RoofHalfWidth + 0.055f,
            y2: capY + 0.035f,
            z2: RidgeZ + 0.18f);

        state.Copies.Add(cap);
    }

    /// <summary>
    /// Posts are visual copies of the porch beam; collision comes from 0.2-wide solid boxes from
    /// -4.1 to -1.1 on one shared copy.
    /// </summary>
    private static void Posts(WorldStateDefinition state, bool finished)
    {
        var solids = new CopyDefinition
        {
            Id = "carport-blocks",
            Template = Post,
            Frame = Property,
            OwnMesh = false,
            Obstacle = false,
            Exclude = { "Colliders" },
            At = new LocalPoint(PropertyPivot, PropertyYaw)
        };

        // Target height of each post copy's source point PostPivot, not the post's base; the solid
        // boxes use PostBottom instead.
        float bottom = -2.6f;
        for (int i = 0; i < PostX.Length; i++)
        {
            float x = PostX[i];
            state.Copies.Add(Copy("post-south-" + i, Post, PostPivot,
                new Vector3(x, bottom, SouthEave + PostFromEnd), 0f, 1));
            // North posts are turned 180 degrees so they face the south row.
            state.Copies.Add(Copy("post-north-" + i, Post, PostPivot,
                new Vector3(x, bottom, NorthEave - PostFromEnd), 180f, 1));

            solids.Boxes.Add(new BoxDefinition
            {
                Id = "post-south-" + i,
                Kind = BoxKind.Solid,
                Box = BoundsOf(x - 0.10f, PostBottom, SouthEave + PostFromEnd - 0.10f,
                               x + 0.10f, PostTop, SouthEave + PostFromEnd + 0.10f)
            });
            solids.Boxes.Add(new BoxDefinition
            {
                Id = "post-north-" + i,
                Kind = BoxKind.Solid,
                Box = BoundsOf(x - 0.10f, PostBottom, NorthEave - PostFromEnd - 0.10f,
                               x + 0.10f, PostTop, NorthEave - PostFromEnd + 0.10f)
            });
        }

        float roofSpan = RoofScale * 7f;

        // Only the finished state gets a solid roof slab, 0.1 thick from the post tops at -1.1 to
        // -1.0 across the full span.
        if (finished)
        {
            solids.Boxes.Add(new BoxDefinition
            {
                Id = "roof", Kind = BoxKind.Solid,
                Box = BoundsOf(RoofCentreX - roofSpan * 0.5f, PostTop, SouthEave,
                               RoofCentreX + roofSpan * 0.5f, -1.0f, NorthEave)
            });
        }

        state.Copies.Add(solids);
    }

    // A copy placed rather than tilted.
    private static CopyDefinition Copy(string id, string template,
        Vector3 source, Vector3 target, float yaw, float scale = 1f)
    {
        return new CopyDefinition
        {
            Id = id,
            Template = template,
            Frame = Property,
            Scale = scale,
            At = new LocalPoint(target - Quaternion.Euler(0f, yaw, 0f) * (scale * (source - PropertyPivot)), yaw + 90f),
            IndependentMesh = true,
            VisualOnly = true,
            Obstacle = false
        };
    }

    // A copy whose own tilt is supplied raw, for the trims that have to turn
    // about the roof's yaw frame rather than whichever axis a pitch points on.
    private static CopyDefinition Tilted(string id, string template,
        Vector3 source, Vector3 target, Quaternion turn)
    {
        Quaternion net = turn * Quaternion.Euler(0f, PropertyYaw, 0f);
        return new CopyDefinition
        {
            Id = id,
            Template = template,
            Frame = Property,
            At = new LocalPoint(target - turn * (source - PropertyPivot), 0f),
            Tilt = net.eulerAngles,
            IndependentMesh = true,
            VisualOnly = true,
            Obstacle = false
        };
    }

    /// <summary>
    /// Adds a trim box of the given material with its texture tiled once per metre.
    /// </summary>
    private static void Face(CopyDefinition copy, string id, string material,
        float x1, float y1, float z1, float x2, float y2, float z2)
    {
        copy.Boxes.Add(new BoxDefinition
        {
            Id = id,
            Kind = BoxKind.Trim,
            Material = material,
            TileMetres = 1f,
            Box = BoundsOf(x1, y1, z1, x2, y2, z2)
        });
    }

    /// <summary>
    /// SetMinMax takes the corners as given, so callers must pass the smaller value first on each
    /// axis or the extents come out negative.
    /// </summary>
    private static Bounds BoundsOf(float x1, float y1, float z1, float x2, float y2, float z2)
    {
        var bounds = default(Bounds);
        bounds.SetMinMax(new Vector3(x1, y1, z1), new Vector3(x2, y2, z2));
        return bounds;
    }
}
