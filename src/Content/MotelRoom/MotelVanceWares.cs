/*
 * Registers three mix ingredients once per process, each cloned from a vanilla ingredient through
 * S1API's MixIngredientItemCreator. Build gives the creator a restyled copy of the source's stored
 * model before building. After the build it fetches the registered clone and sets its icon, a copy
 * of the station model (with the liquid tinted where given) and a copy of the held model. LookCopy
 * makes every copy under one inactive holder and swaps the material slots named in the ware's look
 * table. Materials and decoded textures are cached in two dictionaries. Each ware's outcome string
 * lands in Outcome, which Describe and ReportMixing combine with the product manager's list of
 * valid mix ingredients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelteNia.Compat;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using S1API.Items;
using S1API.Items.Ingredient;
using UnityEngine;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;
using Runtime = Il2CppScheduleOne.Registry;

namespace Based.Content.MotelRoom;

/// <summary>
/// Mr. Vance's wares: three mix ingredients, each a registered clone of a vanilla ingredient,
/// with its own icon and its own model look.
///
/// The icon is a PNG sprite from the mod's embedded resources, set as the cloned definition's
/// Icon. A ware's look is made from its source ingredient's models (stored, station and held),
/// copied under an inactive holder, by replacing single material slots in the copy
/// (<see cref="LookCopy"/>). Where a ware has a liquid colour, the copied station model's
/// pourables take it.
/// </summary>
internal static class MotelVanceWares
{
    /// <summary>
    /// Set before the loop and never cleared, so a second Register call does nothing, even after
    /// failures.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// Created lazily by LookCopy; because it is inactive, every copy under it stays inactive.
    /// </summary>
    private static GameObject _templates;

    internal static void Register()
    {
        if (_registered)
            return;
        _registered = true;

        foreach (var ware in Wares)
        {
            try
            {
                // On success the outcome is Build's summary string.
                Outcome[ware.Id] = Build(ware.Id, ware.Source, Based.UI.Text.T(ware.Name), Based.UI.Text.T(ware.Description), ware.Look);
            }
            catch (Exception ex)
            {
                // One broken ware must not take the others down; the failure is the log line.
                Outcome[ware.Id] = "failed";
                Mod.Error("Mr. Vance's ware " + ware.Id + " (clone of " + ware.Source + ") could not be registered: " + ex);
            }
        }

        Mod.Log("Mr. Vance's wares registered: " + string.Join(", ",
            Wares.Select(w => w.Id + " '" + Based.UI.Text.T(w.Name) + "' " + Outcome[w.Id])) + ".");
    }

    /// <summary>
    /// One ware: the clone is built from the source definition, with a retextured copy of the
    /// source's stored item; after the build the clone gets its icon, a retextured copy of the
    /// source's station item (liquid tinted where the ware has a liquid colour) and of its
    /// equippable.
    /// </summary>
    private static string Build(string id, string source, string name, string description, WareLook look)
    {
        // An exception here, or anywhere in Build, is caught by Register and the outcome becomes
        // "failed".
        var item = Il2CppScheduleOne.Registry.GetItem(source)?.TryCast<StorableItemDefinition>();
        if (item is null)
            throw new InvalidOperationException("the source item " + source + " is not in the registry");

        var clone = MixIngredientItemCreator
            .CloneFrom(source)
            .WithBasicInfo(id, name, description, ItemCategory.Ingredient);

        // These counters are shared by all copies through ref, so the summary covers the stored,
        // station and held models together; e.g. 3 of 3 slots stored plus 3 of 4 at the station
        // gives "6/7".
        int retextured = 0;
        int slots = 0;
        // The stored model goes through the creator before Build; the station and held models are
        // set on the registered definition afterwards.
        if (item.StoredItem != null)
            clone.WithStoredItem(LookCopy(item.StoredItem.gameObject, id, "stored", look, ref retextured, ref slots));
        clone.Build();

        // The registered clone is fetched again by its new ID, because the station model,
        // equippable and icon are set on that definition.
        var defn = Il2CppScheduleOne.Registry.GetItem(id)?.TryCast<StorableItemDefinition>();
        if (defn is null)
            throw new InvalidOperationException("the clone is missing from the registry after its build");

        var icon = Icon(id);
        // With no icon the vanilla one stays.
        if (icon != null)
            GameCompat.Set(defn, icon, "_icon", "Icon");

        // Stays empty unless TintLiquid runs; its result already starts with ", " to fit the
        // summary.
        string tinted = string.Empty;
        if (item.StationItem != null)
        {
            var stationItem = LookCopy(item.StationItem.gameObject, id, "station", look, ref retextured, ref slots);
            var oilJug = stationItem.GetComponent<StationItem>();
            // GetComponent looks only at the copy's root, so a StationItem further down does not
            // count.
            if (oilJug != null)
                defn.StationItem = oilJug;
            else
                Mod.Warn("Mr. Vance's ware " + id + ": the copied station model of " + source
                         + " has no StationItem; it keeps " + source + "'s.");
            // Pattern matching on the nullable Color runs the tint only when a liquid colour is
            // given.
            if (look.Liquid is Color liquid)
                tinted = TintLiquid(stationItem, id, liquid);
        }

        if (item.Equippable != null)
        {
            var handItem = LookCopy(item.Equippable.gameObject, id, "held", look, ref retextured, ref slots);
            var equippable = handItem.GetComponent<Equippable>();
            if (equippable != null)
                defn.Equippable = equippable;
            else
                Mod.Warn("Mr. Vance's ware " + id + ": the copied hand model of " + source
                         + " has no Equippable; it keeps the plain one.");
        }

        // E.g. "retextured 4/5 material slots, liquid tinted on 1 pourable(s), own icon".
        return "retextured " + retextured + "/" + slots + " material slots" + tinted
             + ", " + (icon != null ? "own icon" : "vanilla icon");
    }

    /// <summary>
    /// The ware's liquid colour on every pourable of the copied station model, as its liquid and
    /// its pour particles colour.
    /// </summary>
    private static string TintLiquid(GameObject station, string id, Color colour)
    {
        // The true argument includes inactive objects, which is required because the copy sits
        // under an inactive holder.
        var pourables = station.GetComponentsInChildren<PourableModule>(true);
        if (pourables == null || pourables.Length == 0)
        {
            Mod.Warn("Mr. Vance's ware " + id + ": the station model has no pourable; its liquid keeps the vanilla colour.");
            return ", no liquid";
        }
        foreach (var pourable in pourables)
        {
            pourable.LiquidColor = colour;
            pourable.PourParticlesColor = colour;
        }
        return ", liquid tinted on " + pourables.Length + " pourable(s)";
    }

    /// <summary>
    /// The ware's icon sprite: the PNG from the mod's embedded resource, decoded into a
    /// bilinear-filtered RGBA texture, wrapped in a sprite pivoted at the centre.
    /// Null (and a log line) on any failure, which leaves the clone's vanilla icon.
    /// </summary>
    private static Sprite Icon(string id)
    {
        // E.g. "Based.Assets.wares.based_cavecandy.png" for the donut clone.
        var resource = "Based.Assets.wares." + id + ".png";
        using (var stream = typeof(MotelVanceWares).Assembly.GetManifestResourceStream(resource))
        {
            if (stream is null)
            {
                Mod.Warn("Mr. Vance's ware " + id + ": icon resource " + resource + " is missing; it keeps the vanilla icon.");
                return null;
            }

            // LoadImage takes a byte array, so the stream is copied into memory first.
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the PNG's size, and
            // no mipmaps are made.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false) { name = "Based_" + id + "_icon" };
            texture.filterMode = FilterMode.Bilinear;
            // Passing false keeps the texture readable after upload.
            if (!ImageConversion.LoadImage(texture, bytes.ToArray(), false))
            {
                Mod.Warn("Mr. Vance's ware " + id + ": icon " + resource + " did not decode; it keeps the vanilla icon.");
                Object.Destroy(texture);
                return null;
            }
            // Keeps Unity's unused-asset cleanup from unloading it.
            texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            // The rect covers the whole texture with a centre pivot; at 100 pixels per unit a
            // 256-pixel icon is 2.56 units wide.
            var sprite = Sprite.Create(
                texture,
                new UnityEngine.Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                pixelsPerUnit: 100f);
            sprite.name = "Based_" + id + "_icon";
            sprite.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }
    }

    /// <summary>
    /// A copy of a model prefab whose shared materials are replaced per their original material
    /// name: a matching slot gets a new material with the ware's texture; a slot without a ware
    /// texture keeps the vanilla material (logged). The copy is parented under an inactive holder,
    /// shared by all copies.
    /// </summary>
    private static GameObject LookCopy(GameObject prefab, string id, string part, WareLook look, ref int retextured, ref int slots)
    {
        // Created once and kept across scene loads, so the copies stay usable as the clone's
        // models after the scene changes.
        if (_templates == null)
        {
            _templates = new GameObject("Based_VanceWareTemplates");
            _templates.SetActive(false);
            Object.DontDestroyOnLoad(_templates);
        }
        // Parented to the inactive holder, so the copy does not render or run its components.
        var root = Object.Instantiate(prefab, _templates.transform);
        root.name = id + "-" + part;

        // The counter is shared across copies, so this snapshot tells whether this copy changed
        // any slot.
        int retexturedBefore = retextured;
        var kept = new HashSet<string>();
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.TryCast<ParticleSystemRenderer>() != null)
                continue; // particle renderers keep the vanilla look
            // Unity's sharedMaterials getter returns a copy of the array, so changes take effect
            // only by assigning a whole array back.
            var materials = renderer.sharedMaterials;
            if (materials == null)
                continue;

            var replaced = new UnityEngine.Material[materials.Length];
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                // Each slot starts as its original, so unmatched or failed slots keep the vanilla
                // material.
                replaced[i] = materials[i];
                if (materials[i] == null)
                    continue;
                // Only non-null slots count towards the total.
                slots++;

                // Stripping the suffix lets runtime names match the look table; e.g. "donut mat
                // (Instance)" becomes "donut mat".
                string name = BaseName(materials[i].name);
                if (!look.Textures.TryGetValue(name, out string textureName))
                {
                    kept.Add(name);
                    continue;
                }
                var useMaterial = MaterialFor(id, materials[i], name, textureName);
                // Null when the texture could not load; the slot keeps its material and does not
                // count as retextured.
                if (useMaterial == null)
                    continue;
                replaced[i] = useMaterial;
                changed = true;
                retextured++;
            }
            if (changed)
                renderer.sharedMaterials = replaced;
        }

        // The warning lists only slots missing from the look table, so the list is empty when
        // every matching texture failed to load.
        if (retextured == retexturedBefore)
            Mod.Warn("Mr. Vance's ware model " + root.name + ": no material took the ware's texture (materials: "
                     + string.Join(", ", kept) + ").");
        else if (kept.Count > 0)
            Mod.Log("Mr. Vance's ware model " + root.name + ": kept the vanilla look on " + string.Join(", ", kept)
                    + ".");
        return root;
    }

    /// <summary>
    /// The material name without any trailing " (Instance)" suffixes.
    /// </summary>
    private static string BaseName(string name)
    {
        // Repeated suffixes are all removed; e.g. "Pills (Instance) (Instance)" becomes "Pills".
        while (name.EndsWith(" (Instance)", StringComparison.Ordinal))
            name = name[..^" (Instance)".Length];
        return name;
    }

    private static UnityEngine.Material MaterialFor(string id, UnityEngine.Material vanilla, string name, string textureName)
    {
        // One material per ware and slot name, so the stored, station and held copies share it;
        // e.g. "based_spoondust|Pills". Two slot names that use the same texture get two materials
        // sharing one texture.
        string key = id + "|" + name;
        // The null test also catches a cached material that Unity has since destroyed.
        if (Materials.TryGetValue(key, out var material) && material != null)
            return material;

        var texture = Texture(textureName);
        if (texture == null)
            return null;

        // The copy keeps the vanilla shader and properties; the texture goes to whichever of the
        // two common base-map properties exists, and the colour is set to white so the texture is
        // not tinted.
        material = new UnityEngine.Material(vanilla) { name = "Based_" + id + "_" + name };
        if (material.HasProperty("_BaseMap"))
            material.SetTexture("_BaseMap", texture);
        if (material.HasProperty("_MainTex"))
            material.SetTexture("_MainTex", texture);
        if (material.HasProperty("_BaseColor"))
            material.SetColor("_BaseColor", UnityEngine.Color.white);
        if (material.HasProperty("_Color"))
            material.SetColor("_Color", UnityEngine.Color.white);
        material.hideFlags |= HideFlags.DontUnloadUnusedAsset;

        Materials[key] = material;
        return material;
    }

    /// <summary>
    /// The ware's texture, from resource Based.Assets.wares.models.&lt;name&gt;.png, decoded into a
    /// mipmapped, trilinear-filtered RGBA texture. Null (a log line) on any failure.
    /// </summary>
    private static Texture2D Texture(string name)
    {
        // Failures are cached as null too, so a missing or broken resource is warned about once
        // and is not tried again.
        if (Textures.TryGetValue(name, out var texture))
            return texture;

        texture = null;
        var resource = "Based.Assets.wares.models." + name + ".png";
        using (var stream = typeof(MotelVanceWares).Assembly.GetManifestResourceStream(resource))
        {
            if (stream is null)
                Mod.Warn("Mr. Vance's wares: texture resource " + resource + " is missing; that material keeps the vanilla look.");
            else
            {
                using var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true) { name = "Based_ware_" + name };
                texture.filterMode = FilterMode.Trilinear;
                // Trilinear filtering with mipmaps and anisotropy 4 keeps model textures sharp at
                // angles and at distance.
                texture.anisoLevel = 4;
                // Passing true frees the CPU copy after upload; the mipmaps are generated from the
                // decoded image.
                if (!ImageConversion.LoadImage(texture, bytes.ToArray(), true))
                {
                    Mod.Warn("Mr. Vance's wares: texture " + resource + " did not decode; that material keeps the vanilla look.");
                    Object.Destroy(texture);
                    texture = null;
                }
                else
                {
                    texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                }
            }
        }
        Textures[name] = texture;
        return texture;
    }

    internal static string Describe()
    {
        var mixable = new HashSet<string>();
        // Without a product manager the set stays empty and every ware reads "sells only".
        if (NetworkSingleton<ProductManager>.InstanceExists)
        {
            var mixIngredients = NetworkSingleton<ProductManager>.Instance.ValidMixIngredients;
            for (int i = 0; mixIngredients != null && i < mixIngredients.Count; i++)
                if (mixIngredients[i] != null)
                    mixable.Add(mixIngredients[i].ID);
        }

        return "vance wares: " + string.Join("; ", Wares.Select(w =>
        {
            // "not built" covers a ware that has no outcome yet, e.g. before Register runs.
            string outcome = Outcome.TryGetValue(w.Id, out var o) ? o : "not built";
            return w.Id + " (" + w.Name + ", from " + w.Source + "): " + outcome + ", " + (mixable.Contains(w.Id) ? "mixes" : "sells only");
        }));
    }

    /// <summary>
    /// The post-build read on the wares: every ware that was built is in
    /// <see cref="ProductManager.ValidMixIngredients"/>, or it sells only. A "sells only" reads
    /// as a warning in the log.
    /// </summary>
    internal static void ReportMixing()
    {
        string report = Describe();
        // Matched on the whole report text, so one ware that sells only turns the line into a
        // warning.
        if (report.Contains("sells only"))
            Mod.Warn(report + ". A ware that sells only has no mixing effect; the mixing station is not patched for it.");
        else
            Mod.Log(report + ".");
    }

    /// <summary>
    /// Maps a slot's base material name to a texture resource name; Liquid is the optional colour
    /// for the station model's pourables.
    /// </summary>
    private sealed class WareLook
    {
        public readonly Dictionary<string, string> Textures;
        public readonly Color? Liquid;
        public WareLook(System.Collections.Generic.Dictionary<string, string> textures, Color? liquid = null)
        { Textures = textures; Liquid = liquid; }
    }

    // the ware list: id, source ingredient, catalogue name and description, look.
    private static readonly (string Id, string Source, string Name, string Description, WareLook Look)[] Wares =
    {
        ("based_wallsweat", "motoroil", "Wall Sweat", "Scraped off a cellar wall. Mixes like motor oil.",
            new WareLook(new System.Collections.Generic.Dictionary<string, string>
            {
                ["metal cannister label mat"] = "wallsweat-label",
                ["metal cannister metal mat"] = "wallsweat-metal",
                ["metal cannister lid mat"] = "wallsweat-lid",
            }, liquid: new Color(0.62f, 0.50f, 0.18f))),
        ("based_spoondust", "paracetamol", "Spoon Dust", "Ground off the cellar walls with a spoon. Mixes like paracetamol.",
            new WareLook(new System.Collections.Generic.Dictionary<string, string>
            {
                ["round pill pack metal mat"] = "spoondust-foil",
                ["Pills"] = "spoondust-pill",
                ["pill white mat"] = "spoondust-pill",
            })),
        ("based_cavecandy", "donut", "Cave Candy", "Kept in a jar under Room One. Mixes like a donut.",
            new WareLook(new System.Collections.Generic.Dictionary<string, string>
            {
                ["donut mat"] = "cavecandy-donut",
            })),
    };
    // one Texture2D per ware-model texture name, decoded once
    private static readonly System.Collections.Generic.Dictionary<string, Texture2D> Textures = new();
    // one material per (ware, original slot material name), made from the prefab's original material
    private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Material> Materials = new();

    /// <summary>
    /// Ware IDs in list order.
    /// </summary>
    internal static readonly string[] Ids = Wares.Select(w => w.Id).ToArray();
    /// <summary>
    /// Ware ID to Build's summary, or "failed"; filled by Register.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> Outcome = new();
}
