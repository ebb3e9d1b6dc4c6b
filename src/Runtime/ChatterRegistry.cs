/*
 * Keeps a static registry of speakable lines, read from JSON packs embedded in the assembly and
 * from JSON files in the user-data folder, each with its triggers, required and forbidden facts,
 * and per-language text. Translations that arrive before their line exists are parked and merged
 * in when the line registers. Facts and placeholders are callbacks registered by id. A line is
 * checked with Fits, its values are gathered with Values, and its text is produced with Render. A
 * callback that throws stays disabled until ResetSession clears the broken sets.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelonLoader.Utils;
using Newtonsoft.Json.Linq;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.PlayerScripts;

namespace Based.Runtime;

/// <summary>
/// Carries the speaker, property code, watcher and trigger that every fact and placeholder callback
/// receives.
/// </summary>
public sealed class ChatterContext
{
    internal ChatterContext(Employee speaker, string propertyCode, Player watcher, string trigger)
    {
        Speaker = speaker;
        PropertyCode = propertyCode;
        Watcher = watcher;
        Trigger = trigger;
    }

    public Employee Speaker { get; }
    public string PropertyCode { get; }
    public Player Watcher { get; }
    public string Trigger { get; }

    internal readonly Dictionary<string, object> Cache = new(StringComparer.Ordinal);
}

/// <summary>
/// A registered line is shown only when all When facts hold and no Not fact holds. Text maps
/// language codes to templates, and any line stored in the registry has non-blank English text.
/// </summary>
internal sealed class ChatterLine
{
    internal string Key = "";
    internal string Owner = "";
    internal HashSet<string> On = new(StringComparer.Ordinal);
    internal string[] When = Array.Empty<string>();
    internal string[] Not = Array.Empty<string>();
    internal string? Mood;
    internal bool IsReply;
    internal string[] Replies = Array.Empty<string>();
    internal readonly Dictionary<string, string> Text = new(StringComparer.Ordinal);
    internal string[] Placeholders = Array.Empty<string>();
}

internal static class ChatterRegistry
{
    internal static readonly string[] DefaultTriggers = { "look", "linger", "pair" };
    /// <summary>
    /// Matches only lowercase ASCII letters in braces, so "{name}" captures "name", while "{Name}"
    /// or "{first_name}" is treated as plain text.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{([a-z]+)\}", RegexOptions.Compiled);

    private static readonly Dictionary<string, ChatterLine> _lines = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Func<ChatterContext, bool>> _facts = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Func<ChatterContext, string?>> _placeholders = new(StringComparer.Ordinal);
    private static readonly HashSet<string> _brokenFacts = new(StringComparer.Ordinal);
    private static readonly HashSet<string> _brokenPlaceholders = new(StringComparer.Ordinal);
    /// <summary>
    /// Never cleared, so each unregistered fact id is logged once per process rather than once per
    /// session.
    /// </summary>
    private static readonly HashSet<string> _unknownReported = new(StringComparer.Ordinal);
    /// <summary>
    /// Translations whose line key is not yet registered, keyed by line key and then by language.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> _early = new(StringComparer.Ordinal);

    internal static IReadOnlyDictionary<string, ChatterLine> Lines => _lines;
    internal static int FactCount => _facts.Count;
    internal static int PlaceholderCount => _placeholders.Count;

    internal static void LoadBuiltIn()
    {
        var assembly = typeof(ChatterRegistry).Assembly;
        var names = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("Based.Chatter.", StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal))
            .ToList();
        var english = 0;
        var translations = 0;
        // The key is false for English resources, and false sorts before true, so English lines
        // exist before any translation resource tries to attach to them.
        foreach (var name in names.OrderBy(n => !n.StartsWith("Based.Chatter.en.", StringComparison.Ordinal)))
        {
            // The segment after the prefix is the language, e.g. "Based.Chatter.de.lines.json"
            // gives "de".
            var language = name["Based.Chatter.".Length..].Split('.')[0];
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream is null)
            {
                Mod.Warn($"Chatter pack {name} could not be opened.");
                continue;
            }
            using var reader = new System.IO.StreamReader(stream);
            var json = reader.ReadToEnd();
            // Non-English resources are read as flat tables of line key to text, not as full
            // packs.
            if (language == "en") english += RegisterPack(json, "based", name);
            else translations += RegisterTranslation(language, JObject.Parse(json), name);
        }
        Mod.Log($"Chatter: {english} built-in lines and {translations} translations loaded from {names.Count} packs.");
    }

    internal static void LoadUserData()
    {
        var directory = System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "Based", "Chatter");
        if (!System.IO.Directory.Exists(directory))
        {
            Mod.Log($"Chatter: no player packs ({directory} does not exist).");
            return;
        }
        // The case-insensitive sort fixes the load order, which decides which file keeps a key
        // that two files share.
        foreach (var path in System.IO.Directory.GetFiles(directory, "*.json").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var count = RegisterPack(System.IO.File.ReadAllText(path), "userdata", path);
                Mod.Log($"Chatter: player pack {System.IO.Path.GetFileName(path)} added {count} lines.");
            }
            catch (Exception ex)
            {
                Mod.Warn($"Chatter: player pack {System.IO.Path.GetFileName(path)} not loaded: {ex.Message}");
            }
        }
    }

    internal static int RegisterPack(string json, string owner, string source)
    {
        var root = JObject.Parse(json);
        var registered = 0;
        // A missing or non-array "lines" gives an empty loop, so a pack may carry only
        // translations.
        foreach (var entry in root["lines"] as JArray ?? new JArray())
        {
            if (entry is not JObject line) continue;
            var key = (string?)line["key"] ?? "";
            if (key.Length == 0) { Mod.Warn($"Chatter: a line without key in {source} was skipped."); continue; }
            // The first registration of a key wins, and later packs cannot replace it.
            if (_lines.ContainsKey(key)) { Mod.Warn($"Chatter: line {key} from {source} rejected: the key is taken by {_lines[key].Owner}."); continue; }
            var parsed = new ChatterLine
            {
                Key = key,
                Owner = owner,
                On = new HashSet<string>(Strings(line["on"]), StringComparer.Ordinal),
                When = Strings(line["when"]),
                Not = Strings(line["not"]),
                Mood = (string?)line["mood"],
                IsReply = (bool?)line["reply"] ?? false,
                Replies = Strings(line["replies"])
            };
            // A line with no usable "on" entries answers to all three default triggers.
            if (parsed.On.Count == 0) parsed.On.UnionWith(DefaultTriggers);
            // "text" may be an object of language to text, or a plain string taken as English.
            if (line["text"] is JObject table)
                foreach (var pair in table) parsed.Text[pair.Key] = (string?)pair.Value ?? "";
            else parsed.Text["en"] = (string?)line["text"] ?? "";
            // This check is what lets Render index "en" without a lookup guard.
            if (string.IsNullOrWhiteSpace(parsed.Text.TryGetValue("en", out var en) ? en : null))
            { Mod.Warn($"Chatter: line {key} from {source} rejected: it has no English text."); continue; }
            // Placeholders come only from the English text, e.g. "Hi {name}, {name}!" yields
            // ["name"]. Names used only in a translation are never fetched by Values.
            parsed.Placeholders = Placeholder.Matches(parsed.Text["en"]).Select(m => m.Groups[1].Value).Distinct().ToArray();
            if (_early.TryGetValue(key, out var early))
            {
                // TryAdd lets text given inside the pack win over a translation that arrived
                // earlier.
                foreach (var pair in early) parsed.Text.TryAdd(pair.Key, pair.Value);
                _early.Remove(key);
            }
            _lines[key] = parsed;
            registered++;
        }
        // Runs after the pack's lines are registered, so entries for those lines attach directly.
        // They do not add to the returned count.
        if (root["translations"] is JObject languages)
            foreach (var language in languages)
                if (language.Value is JObject strings) RegisterTranslation(language.Key, strings, source);
        return registered;
    }

    private static int RegisterTranslation(string lang, JObject table, string source)
    {
        var count = 0;
        foreach (var pair in table)
        {
            var text = (string?)pair.Value ?? "";
            // Null or empty text is skipped, so it never blanks out an existing translation.
            if (text.Length == 0) continue;
            // For a registered line, a later translation replaces the same language. Otherwise the
            // text is stored in _early, creating the inner table on first use.
            if (_lines.TryGetValue(pair.Key, out var owner)) owner.Text[lang] = text;
            else (_early.TryGetValue(pair.Key, out var bag) ? bag : _early[pair.Key] = new Dictionary<string, string>(StringComparer.Ordinal))[lang] = text;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Accepts an array, dropping null and empty items, or a single string, so "on": "look" gives
    /// ["look"]. Any other token gives an empty array.
    /// </summary>
    private static string[] Strings(JToken? token) => token is JArray array
        ? array.Select(t => (string?)t ?? "").Where(s => s.Length > 0).ToArray()
        : token is { Type: JTokenType.String } ? new[] { (string)token! } : Array.Empty<string>();

    /// <summary>
    /// Returns false for a blank id, a null callback or an id already taken, and the first
    /// registration is kept.
    /// </summary>
    internal static bool RegisterFact(string id, Func<ChatterContext, bool> fact, string owner)
    {
        if (string.IsNullOrWhiteSpace(id) || fact is null) { Mod.Warn($"Chatter: a fact without id or function from {owner} was rejected."); return false; }
        if (_facts.ContainsKey(id)) { Mod.Warn($"Chatter: fact {id} from {owner} rejected: the id is taken."); return false; }
        _facts[id] = fact;
        return true;
    }

    internal static bool RegisterPlaceholder(string id, Func<ChatterContext, string?> value, string owner)
    {
        if (string.IsNullOrWhiteSpace(id) || value is null) { Mod.Warn($"Chatter: a placeholder without id or function from {owner} was rejected."); return false; }
        if (_placeholders.ContainsKey(id)) { Mod.Warn($"Chatter: placeholder {id} from {owner} rejected: the id is taken."); return false; }
        _placeholders[id] = value;
        return true;
    }

    /// <summary>
    /// Unknown ids and callbacks marked broken count as false. A callback that throws is marked
    /// broken and yields false from then on.
    /// </summary>
    internal static bool Fact(string id, ChatterContext context)
    {
        if (!_facts.TryGetValue(id, out var fact))
        {
            if (_unknownReported.Add(id)) Mod.Log($"Chatter: fact {id} is not registered; lines that need it stay silent.");
            return false;
        }
        if (_brokenFacts.Contains(id)) return false;
        try { return fact(context); }
        catch (Exception ex) { _brokenFacts.Add(id); Mod.Warn($"Chatter: fact {id} is off for this session: {ex.Message}"); return false; }
    }

    /// <summary>
    /// Unlike Fact, an unknown placeholder returns null without logging.
    /// </summary>
    internal static string? Value(string id, ChatterContext context)
    {
        if (!_placeholders.TryGetValue(id, out var value) || _brokenPlaceholders.Contains(id)) return null;
        try { return value(context); }
        catch (Exception ex) { _brokenPlaceholders.Add(id); Mod.Warn($"Chatter: placeholder {{{id}}} is off for this session: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Checks stop at the first failure, so later facts are not evaluated. An unregistered fact in
    /// Not evaluates false and does not block the line.
    /// </summary>
    internal static bool Fits(ChatterLine line, ChatterContext context)
    {
        foreach (var c in line.When) if (!Fact(c, context)) return false;
        foreach (var c in line.Not) if (Fact(c, context)) return false;
        return true;
    }

    /// <summary>
    /// Returns null when any placeholder is unknown, broken, null or empty, which marks the line as
    /// unusable. A line without placeholders gets an empty dictionary.
    /// </summary>
    internal static Dictionary<string, string>? Values(ChatterLine line, ChatterContext context)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var id in line.Placeholders)
        {
            var value = Value(id, context);
            if (string.IsNullOrEmpty(value)) return null;
            values[id] = value;
        }
        return values;
    }

    /// <summary>
    /// An unknown key uses fallback. Otherwise the text for lang is used if it is non-empty, with
    /// English as the fallback. A placeholder missing from values stays literal, so "{name}" is
    /// left as "{name}".
    /// </summary>
    internal static string Render(string key, string lang, string fallback, IReadOnlyDictionary<string, string> values)
    {
        var template = fallback;
        if (_lines.TryGetValue(key, out var line))
        {
            template = line.Text.TryGetValue(lang, out var text) && text.Length > 0 ? text : line.Text["en"];
        }
        return Placeholder.Replace(template, m => values.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
    }

    /// <summary>
    /// Only the broken sets are cleared. Registered lines, callbacks and the set of reported
    /// unknown facts persist.
    /// </summary>
    internal static void ResetSession()
    {
        _brokenFacts.Clear();
        _brokenPlaceholders.Clear();
    }
}
