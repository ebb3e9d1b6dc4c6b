/*
 * Small shared helpers the mod's files import: the localisation table Text hands its strings to,
 * reflection access to game members whose names changed between game versions, and the check for
 * the mods this one needs.
 */
using System.Globalization;
using System.Reflection;
using MelonLoader;

namespace WelteNia.Localization
{
    internal static class L10n
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Tables = new();

        /// <summary>The game's language as a two-letter code ("de" for German).</summary>
        internal static string Language { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        internal static void Register(string language, Dictionary<string, string> table) => Tables[language] = table;

        /// <summary>The text in the current language, else the English source, filled with the arguments.</summary>
        internal static string T(string value, params object[] arguments)
        {
            string text = Tables.TryGetValue(Language, out var table) && table.TryGetValue(value, out var translated) ? translated : value;
            return arguments == null || arguments.Length == 0 ? text : string.Format(text, arguments);
        }
    }
}

namespace WelteNia.Compat
{
    internal static class GameCompat
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>Whether the running game is version 0.4.8, whose item definitions name their members differently.</summary>
        internal static bool Is048 => UnityEngine.Application.version.StartsWith("0.4.8", StringComparison.Ordinal);

        /// <summary>Reads the first of the named fields or properties that the object has.</summary>
        internal static T Get<T>(this object target, params string[] names)
        {
            foreach (string name in names)
            {
                if (target?.GetType().GetProperty(name, Members) is { } property) return (T)property.GetValue(target);
                if (target?.GetType().GetField(name, Members) is { } field) return (T)field.GetValue(target);
            }
            return default;
        }

        /// <summary>Writes the first of the named fields or properties that the object has.</summary>
        internal static void Set(object target, object value, params string[] names)
        {
            foreach (string name in names)
            {
                if (target?.GetType().GetProperty(name, Members) is { CanWrite: true } property) { property.SetValue(target, value); return; }
                if (target?.GetType().GetField(name, Members) is { } field) { field.SetValue(target, value); return; }
            }
        }
    }
}

namespace WelteNia.Requirements
{
    internal static class Require
    {
        /// <summary>The mods this one needs, by their loader names.</summary>
        internal static readonly string[] Mods = { "S1API", "MapExpansions" };

        /// <summary>Null when every required mod is loaded, else a line naming the missing ones.</summary>
        internal static string Check()
        {
            var loaded = MelonBase.RegisteredMelons.Select(m => m.Info?.Name).ToHashSet();
            var missing = Mods.Where(m => !loaded.Contains(m)).ToList();
            return missing.Count == 0 ? null : "Based needs " + string.Join(" and ", missing) + ".";
        }
    }
}
