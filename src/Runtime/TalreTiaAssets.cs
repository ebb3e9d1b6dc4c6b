/*
 * Loads, once per run, an asset bundle carried inside the plugin assembly together with its JSON
 * material table, then hands out copies of named objects from its prefab groups, plus the bundle's
 * textures, sounds and data assets. Every public accessor goes through Available, which triggers
 * the single load attempt. After that, groups, textures, sounds and built materials sit in static
 * caches that also remember misses. Spawn copies an object, places it in world space and passes
 * each renderer to Dress, which swaps slot materials for ones MaterialFor builds on the URP Lit
 * shader from the table. Part reuses Spawn for pieces absent from an already placed object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Newtonsoft.Json.Linq;
using S1API.AssetBundles;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Based.Runtime;

/// <summary>
/// The reworked cellar and attic models, loaded from the asset bundle
/// <c>Based.Assets.Bundles.talretialooks</c> embedded in the plugin DLL. Every
/// group is its own prefab in the bundle. The bundle keeps the exporter's
/// <c>talretia_materials</c> table; materials are rebuilt from it on the URP Lit
/// shader so the models carry their surface finish.
/// </summary>
internal static class TalreTiaAssets
{
    /// <summary>The manifest resource name of the bundle embedded in the plugin DLL.</summary>
    private const string BundleResource = "Based.Assets.Bundles.talretialooks";

    /// <summary>
    /// Looked up by name at load time; without it no material can be built, so Available stays
    /// false.
    /// </summary>
    private const string LitShader = "Universal Render Pipeline/Lit";

    /// <summary>
    /// Holds the prefab for each group name, and also null for a group that failed or is absent, so
    /// each group is loaded and warned about at most once.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Groups = [];
    /// <summary>
    /// Keyed by the cleaned slot name, so every renderer whose slot resolves to the same name
    /// shares one material instance.
    /// </summary>
    private static readonly Dictionary<string, Material> Materials = [];
    /// <summary>
    /// Both caches also keep null for a missing asset, so a missing texture or sound is asked of
    /// the bundle only once.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Textures = [];
    private static readonly Dictionary<string, AudioClip> Sounds = [];
    /// <summary>
    /// Keys already reported; WarnOnce uses it to print each distinct problem a single time per
    /// run.
    /// </summary>
    private static readonly HashSet<string> Warned = [];

    /// <summary>
    /// Set before the attempt is made, so a failed load is not retried for the rest of the run.
    /// </summary>
    private static bool _loadTried;
    private static WrappedAssetBundle? _bundle;
    private static JObject? _table;
    private static Shader? _lit;
    /// <summary>
    /// Counts the copies made by Spawn, including those made through Part; only Describe reads it.
    /// </summary>
    private static int _spawned;

    /// <summary>Whether the assets have loaded this run.</summary>
    internal static bool Available
    {
        get
        {
            // The first read performs the single load; later reads only check its outcome.
            EnsureLoaded();
            // Both are required: the bundle supplies the models and the Lit shader is needed to
            // rebuild their materials.
            return _bundle is not null && _lit is not null;
        }
    }

    /// <summary>
    /// Makes an independent copy of a named object from a group at the given
    /// place, with its materials rebuilt. The object's own local rotation is
    /// kept on top of the given rotation. Null when the assets or the name are
    /// missing; the caller then keeps its stand-in props.
    /// </summary>
    internal static GameObject? Spawn(string group, string name, Transform? parent, Vector3 position, Quaternion rotation, Vector3? scale = null)
    {
        var source = Find(group, name);
        if (source is null)
        {
            return null;
        }
        // The copy is taken from the object inside the group prefab, so only that object and its
        // children come along, not the whole group.
        var copy = Object.Instantiate(source.gameObject);
        copy.name = "Based_TalreTia_" + name;
        // Read from the source rather than the copy, because the copy's transform is about to be
        // overwritten.
        var offset = source.localRotation;
        if (parent is not null)
        {
            // Parenting with worldPositionStays false and then setting the world position and
            // rotation makes the given place world-space, whatever the parent's transform is.
            copy.transform.SetParent(parent, false);
        }
        copy.transform.position = position;
        // The source's local rotation is applied after the given one, so a model authored tilted
        // inside its group stays tilted relative to the placement.
        copy.transform.rotation = rotation * offset;
        if (scale is { } set)
        {
            // The given scale multiplies the source's local scale, e.g. source (1, 2, 1) with
            // scale (2, 2, 2) gives (2, 4, 2). Without a scale, the copy keeps the local scale it
            // got from Instantiate.
            copy.transform.localScale = Vector3.Scale(source.localScale, set);
        }
        // Inactive children are included, so renderers that are switched on later are dressed too.
        foreach (var renderer in copy.GetComponentsInChildren<Renderer>(true))
        {
            Dress(renderer);
        }
        _spawned++;
        return copy;
    }

    /// <summary>
    /// A part of a placed group object: looked up inside it first, otherwise
    /// spawned as its own object at the offset it has to the main object in the
    /// group, turned and scaled like the placed object. Null when neither exists.
    /// </summary>
    internal static GameObject? Part(GameObject placed, string group, string main, string part)
    {
        // A part already present in the placed copy, for instance as a child of the main object,
        // is returned instead of being spawned a second time.
        var inPlace = FindDeep(placed.transform, part);
        if (inPlace is not null)
        {
            return inPlace.gameObject;
        }

        var source = Find(group, main);
        var sourcePart = Find(group, part);
        if (source is null || sourcePart is null)
        {
            return null;
        }

        // The offset from the main object to the part is measured in the group parent's space, so
        // the group's own placement inside the prefab cancels out.
        var parent = source.parent;
        var relative = parent is not null
            ? parent.InverseTransformPoint(sourcePart.position) - parent.InverseTransformPoint(source.position)
            : sourcePart.position - source.position;
        // Maps the source's local frame onto the placed object: the placed rotation with the main
        // object's own local rotation removed. Spawn then adds the part's own local rotation on
        // top of it.
        var turn = placed.transform.rotation * Quaternion.Inverse(source.localRotation);
        // Per-axis ratio of placed to source world scale, guarded against division by zero. For
        // example, placed (2, 2, 2) over source (1, 1, 1) gives a factor of (2, 2, 2), so an
        // offset of (0, 1, 0) becomes (0, 2, 0) before the turn is applied.
        var factor = new Vector3(
            placed.transform.lossyScale.x / Mathf.Max(1e-6f, source.lossyScale.x),
            placed.transform.lossyScale.y / Mathf.Max(1e-6f, source.lossyScale.y),
            placed.transform.lossyScale.z / Mathf.Max(1e-6f, source.lossyScale.z));
        // The part gets the placed object's parent rather than being put under the placed object.
        // An exact factor of one passes no scale, so the part keeps its source local scale.
        return Spawn(group, part, placed.transform.parent, placed.transform.position + turn * Vector3.Scale(factor, relative), turn,
            factor == Vector3.one ? null : factor);
    }

    /// <summary>
    /// The named object among a group's children, found anywhere in the group
    /// tree; the caller copies it with <see cref="Object.Instantiate"/>.
    /// </summary>
    internal static Transform? Find(string group, string name)
    {
        // Triggers the single load attempt; when that failed, every lookup returns null.
        if (!Available)
        {
            return null;
        }
        var root = Group(group);
        if (root is null)
        {
            return null;
        }
        // The search starts at the group root, so asking for the group's own name returns the root
        // itself.
        var found = FindDeep(root.transform, name);
        if (found is null)
        {
            // Keyed by group and name, so a missing object is reported once however often it is
            // requested.
            WarnOnce(group + "/" + name, "talreTia assets: no object '" + name + "' in group '" + group + "'.");
        }
        return found;
    }

    /// <summary>Whether a named object is in a group.</summary>
    internal static bool Has(string group, string name)
    {
        if (!Available)
        {
            return false;
        }
        var root = Group(group);
        // Unlike Find, a miss here writes no warning, so it can probe for optional objects without
        // noise.
        return root is not null && FindDeep(root.transform, name) is not null;
    }

    /// <summary>
    /// The material for a name: the model's slot name with the Unity copy
    /// suffix removed. Built once from the bundle's material table and shared;
    /// null when the assets are missing.
    /// </summary>
    internal static Material? MaterialFor(string name)
    {
        if (!Available)
        {
            return null;
        }
        // Cleaning first makes suffixed copies of one import material map to a single cache key
        // and a single table key.
        name = CleanName(name);
        if (Materials.TryGetValue(name, out var cached) && cached is not null)
        {
            return cached;
        }

        var material = new Material(_lit!) { name = "Based_TalreTia_" + name };
        // A missing table or a missing entry yields null, and every setting below then falls back
        // to its default.
        var entry = _table?[name] as JObject;
        // Textures follow a naming rule: the cleaned material name plus _albedo or _normal.
        var albedo = Texture(name + "_albedo");
        if (albedo is not null)
        {
            material.SetTexture("_BaseMap", albedo);
        }
        else
        {
            WarnOnce("albedo/" + name, "talreTia assets: no albedo texture for material '" + name + "'; it renders in its base colour.", true);
        }
        // The tint needs at least three numbers; any fourth is ignored and alpha stays 1. Without
        // a tint the base colour is white, so the albedo texture shows unchanged.
        material.SetColor("_BaseColor", entry?["tint"] is JArray tint && tint.Count >= 3
            ? new Color((float)tint[0]!, (float)tint[1]!, (float)tint[2]!)
            : Color.white);
        // The normal-map keyword is switched on only together with an actual texture.
        var normal = Texture(name + "_normal");
        if (normal is not null)
        {
            material.SetTexture("_BumpMap", normal);
            material.SetFloat("_BumpScale", 1f);
            material.EnableKeyword("_NORMALMAP");
        }
        // The defaults of 0.2 smoothness and 0 metallic apply when the entry lacks the key or
        // holds a non-numeric value.
        material.SetFloat("_Smoothness", Number(entry, "smoothness", 0.2f));
        material.SetFloat("_Metallic", Number(entry, "metallic", 0f));
        if (entry?["emission"] is JArray emission && emission.Count >= 3)
        {
            var glow = new Color((float)emission[0]!, (float)emission[1]!, (float)emission[2]!);
            // An all-zero emission colour leaves emission off altogether instead of enabling a
            // black glow.
            if (glow.maxColorComponent > 0f)
            {
                material.SetColor("_EmissionColor", glow);
                material.EnableKeyword("_EMISSION");
                material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
        }
        // The key's presence alone switches clipping on; a non-numeric value falls back to a 0.5
        // threshold.
        if (entry?["cutout"] is not null)
        {
            // the exporter's cutout: pixels below the threshold are clipped,
            // drawn in the alpha-test queue
            material.SetFloat("_AlphaClip", 1f);
            material.SetFloat("_Cutoff", Number(entry, "cutout", 0.5f));
            material.EnableKeyword("_ALPHATEST_ON");
            material.renderQueue = 2450;
        }
        // DontSave keeps the runtime material from being saved with a scene or unloaded as unused.
        // It is then cached and shared, so changing it later affects every renderer that uses it.
        material.hideFlags |= HideFlags.DontSave;
        Materials[name] = material;
        return material;
    }

    /// <summary>
    /// A named texture of the bundle, loaded once; null when the bundle has no
    /// such texture.
    /// </summary>
    internal static Texture2D? Texture(string name)
    {
        if (!Available)
        {
            return null;
        }
        // Only the first request for a name reaches the bundle; a failed load is cached as null
        // too.
        if (Textures.TryGetValue(name, out var cached))
        {
            return cached;
        }
        Texture2D? texture = null;
        try
        {
            texture = _bundle!.LoadAsset<Texture2D>(name);
            if (texture is not null)
            {
                texture.hideFlags |= HideFlags.DontSave;
            }
        }
        catch (Exception exception)
        {
            Mod.Warn("talreTia assets: texture '" + name + "' did not load: " + exception.Message);
        }
        Textures[name] = texture; // caches a miss too
        return texture;
    }

    /// <summary>
    /// A named sound of the bundle, loaded once; null when the bundle has no such
    /// sound.
    /// </summary>
    internal static AudioClip? Audio(string name)
    {
        if (!Available)
        {
            return null;
        }
        if (Sounds.TryGetValue(name, out var cached))
        {
            return cached;
        }
        AudioClip? clip = null;
        try
        {
            clip = _bundle!.LoadAsset<AudioClip>(name);
            if (clip is not null)
            {
                clip.hideFlags |= HideFlags.DontSave;
                Mod.Log("talreTia assets: sound '" + name + "' loaded (" + clip.length.ToString("0.00") + " s, " + clip.channels.ToString() + " channel(s), " + clip.frequency.ToString() + " Hz).");
            }
            else
            {
                WarnOnce("audio/" + name, "talreTia assets: no sound '" + name + "' in the bundle.", true);
            }
        }
        catch (Exception exception)
        {
            Mod.Warn("talreTia assets: sound '" + name + "' did not load: " + exception.Message);
        }
        Sounds[name] = clip; // caches a miss too
        return clip;
    }

    /// <summary>
    /// The bytes of a named data asset of the bundle; null when the bundle has
    /// no such asset.
    /// </summary>
    internal static byte[]? Bytes(string name)
    {
        if (!Available)
        {
            return null;
        }
        try
        {
            // Not cached: every call asks the bundle for the asset again.
            var asset = _bundle!.LoadAsset<TextAsset>(name);
            if (asset is null)
            {
                WarnOnce("bytes/" + name, "talreTia assets: no data asset '" + name + "' in the bundle.");
                return null;
            }
            return asset.bytes;
        }
        catch (Exception exception)
        {
            Mod.Warn("talreTia assets: data asset '" + name + "' did not load: " + exception.Message);
            return null;
        }
    }

    /// <summary>A value out of a material's table entry.</summary>
    internal static JToken? Entry(string material, string key)
    {
        if (!Available)
        {
            return null;
        }
        // Uses the same name cleaning as MaterialFor, so a slot name with a copy suffix finds its
        // entry. Returns null when the table, the entry or the key is absent.
        return (_table?[CleanName(material)] as JObject)?[key];
    }

    /// <summary>Status line for the log.</summary>
    internal static string Describe()
    {
        // Reads state without triggering a load, so before any asset request it reports "not
        // tried". Groups cached as absent are marked "(missing)".
        return "talreTia assets: "
            + (_bundle is null ? (_loadTried ? "not loaded" : "not tried") : "loaded")
            + ", groups " + string.Join(", ", Groups.Select(g => g.Key + (g.Value is not null ? "" : " (missing)")))
            + ", materials " + Materials.Count + ", objects placed " + _spawned + ".";
    }

    /// <summary>Applies a material to a renderer's slots by slot name, keeps the import materials for the rest.</summary>
    private static void Dress(Renderer renderer)
    {
        // A new array is built and assigned whole at the end, because sharedMaterials is read and
        // written as an entire array.
        var slots = renderer.sharedMaterials;
        if (slots is null || slots.Length == 0)
        {
            return;
        }
        var dressed = new Material[slots.Length];
        for (var i = 0; i < slots.Length; i++)
        {
            // An empty slot gives an empty name, which skips the lookup and goes straight to the
            // warning.
            var name = slots[i] is not null ? slots[i]!.name : "";
            var material = name.Length > 0 ? MaterialFor(name) : null;
            if (material is null)
            {
                // Keyed by renderer name and slot index, so many copies of one model warn only
                // once per slot.
                WarnOnce("dress/" + renderer.name + "/" + i, "talreTia assets: '" + renderer.name + "' slot " + i + " ('" + name + "') kept its import material.");
            }
            // Slots without a built material keep the material the model was imported with.
            dressed[i] = material ?? slots[i]!;
        }
        renderer.sharedMaterials = dressed;
    }

    /// <summary>
    /// Loads a group prefab from the bundle once. It is reached only after an Available check, so
    /// _bundle is set by then.
    /// </summary>
    private static GameObject? Group(string group)
    {
        if (Groups.TryGetValue(group, out var cached))
        {
            return cached; // a miss is cached too, no repeated load warnings
        }
        GameObject? prefab = null;
        try
        {
            prefab = _bundle!.LoadAsset<GameObject>(group);
            if (prefab is null)
            {
                Mod.Warn("talreTia assets: the bundle has no group '" + group + "'.");
            }
            else
            {
                prefab.hideFlags |= HideFlags.DontSave;
            }
        }
        catch (Exception exception)
        {
            Mod.Warn("talreTia assets: group '" + group + "' did not load: " + exception.Message);
        }
        Groups[group] = prefab;
        return prefab;
    }

    /// <summary>First transform with that name, the group itself first.</summary>
    private static Transform? FindDeep(Transform root, string name)
    {
        // Pre-order, depth first: a match deep inside an earlier child wins over a shallow match
        // in a later child, so duplicate names resolve by child order.
        if (root.name == name)
        {
            return root;
        }
        for (var i = 0; i < root.childCount; i++)
        {
            var found = FindDeep(root.GetChild(i), name);
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Runs the single load in order: shader, embedded resource, bundle, then material table. Each
    /// early return leaves _bundle null, so Available reports false.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_loadTried)
        {
            return;
        }
        _loadTried = true;
        try
        {
            // The shader is checked first; without it materials cannot be rebuilt, so the bundle
            // is not opened at all.
            _lit = Shader.Find(LitShader);
            if (_lit is null)
            {
                Mod.Warn("talreTia assets: the URP Lit shader is not loaded; the cellar keeps its stand-ins.");
                return;
            }
            // the bundle bytes travel inside the DLL
            var mod = typeof(TalreTiaAssets).Assembly;
            // Checking the manifest first turns a missing resource into a clear warning rather
            // than an exception from the loader.
            if (mod.GetManifestResourceInfo(BundleResource) is null)
            {
                Mod.Warn("talreTia assets: the bundle '" + BundleResource + "' is not embedded in this build; the cellar keeps its stand-ins.");
                return;
            }
            _bundle = AssetLoader.GetAssetBundleFromStream(BundleResource, mod);
            // the table is the whole material look; without it the models show
            // the shader default, so it gets its own readable line
            try
            {
                var table = _bundle.LoadAsset<TextAsset>("talretia_materials");
                // A table failure costs only the material settings: the bundle stays loaded and
                // MaterialFor uses its defaults.
                _table = table is not null ? JObject.Parse(table.text) : null;
                if (_table is null)
                {
                    Mod.Warn("talreTia assets: no material table in the bundle; materials use defaults.");
                }
            }
            catch (Exception exception)
            {
                Mod.Warn("talreTia assets: the material table did not parse (" + exception.Message + "); materials use defaults.");
            }
            Mod.Log("talreTia assets: bundle loaded, " + _bundle.GetAllAssetNames().Length + " assets, " + (_table?.Count ?? 0) + " material entries.");
        }
        catch (Exception exception)
        {
            // Any failure while opening or listing the bundle clears it again, so Available
            // reports false.
            _bundle = null;
            Mod.Warn("talreTia assets: the bundle '" + BundleResource + "' did not load (" + exception.Message + "); the cellar keeps its stand-ins.");
        }
    }

    /// <summary>A slot name minus the Unity copy suffix " (n)".</summary>
    private static string CleanName(string name)
    {
        // Example: "Brick (1)" finds " (" at index 5 and becomes "Brick". A name without " (", or
        // one starting with it at index 0, is returned unchanged. Everything after the first " ("
        // is cut, not only a trailing number.
        var open = name.IndexOf(" (", StringComparison.Ordinal);
        return open > 0 ? name[..open] : name;
    }

    private static float Number(JObject? entry, string key, float fallback)
    {
        var token = entry?[key];
        // Only numeric JSON tokens count; a string such as "0.5", or a missing key, gives the
        // fallback.
        return token is not null && (token.Type == JTokenType.Float || token.Type == JTokenType.Integer) ? (float)token! : fallback;
    }

    private static void WarnOnce(string key, string message, bool info = false)
    {
        // HashSet.Add returns false for a key already present, which stops repeated messages.
        if (!Warned.Add(key))
        {
            return;
        }
        // The info flag sends the one message to the normal log instead of the warning log.
        if (info)
        {
            Mod.Log(message);
        }
        else
        {
            Mod.Warn(message);
        }
    }
}
