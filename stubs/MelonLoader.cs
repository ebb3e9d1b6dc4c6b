// Stand-in for MelonLoader (the game's mod loader): the mod base classes, logger, preferences,
// coroutines and environment paths the mod calls. No loader runs here; a host (the example or a
// test) creates the mod and calls its hooks, and the logger writes to the console and to Log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    public partial class MelonInfoAttribute : Attribute
    {
        public readonly string Name, Version, Author;
        /// <summary>
        /// The mod type and downloadLink are dropped in this stub, while MelonLoader's attribute
        /// keeps both.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        { Name = name; Version = version; Author = author; }
    }

    public partial class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// Both names are ignored here; in MelonLoader they tell the loader which game the mod may
        /// load into.
        /// </summary>
        public MelonGameAttribute(string developer = null, string name = null) { }
    }

    public partial class MelonAssembly
    {
        public Assembly Assembly { get; set; }
    }

    public abstract partial class MelonBase
    {
        public sealed class MelonInfo
        {
            public string Name { get; set; }
            public string Version { get; set; }
        }

        /// <summary>The melons the loader holds; a host adds each one it starts.</summary>
        public static readonly List<MelonBase> RegisteredMelons = new();

        public MelonInfo Info { get; set; } = new MelonInfo();
        public MelonAssembly MelonAssembly { get; set; }
        public HarmonyLib.Harmony HarmonyInstance { get; set; }
        public MelonLogger.Instance LoggerInstance { get; set; }

        protected MelonBase()
        {
            var info = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
            Info = new MelonInfo { Name = info?.Name ?? GetType().Assembly.GetName().Name, Version = info?.Version ?? "0.0.0" };
            MelonAssembly = new MelonAssembly { Assembly = GetType().Assembly };
            HarmonyInstance = new HarmonyLib.Harmony(Info.Name);
            LoggerInstance = new MelonLogger.Instance(Info.Name);
        }
    }

    public abstract partial class MelonMod : MelonBase
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnApplicationQuit() { }
    }

    public static partial class MelonLogger
    {
        /// <summary>Every line logged, in order, for a host to read back.</summary>
        public static readonly List<string> Log = new();

        internal static void Write(string level, string source, object message)
        {
            string line = (source == null ? "" : "[" + source + "] ") + (level == null ? "" : level + ": ") + message;
            lock (Log) Log.Add(line);
            Console.WriteLine(line);
        }

        public static void Msg(object message) => Write(null, null, message);
        public static void Msg(string format, params object[] args) => Write(null, null, args.Length == 0 ? format : string.Format(format, args));
        public static void Warning(object message) => Write("Warning", null, message);
        public static void Warning(string format, params object[] args) => Write("Warning", null, args.Length == 0 ? format : string.Format(format, args));
        public static void Error(object message) => Write("Error", null, message);
        public static void Error(string format, params object[] args) => Write("Error", null, args.Length == 0 ? format : string.Format(format, args));

        public partial class Instance
        {
            private readonly string name;
            public Instance(string name) { this.name = name; }
            public void Msg(object message) => Write(null, name, message);
            public void Warning(object message) => Write("Warning", name, message);
            public void Error(object message) => Write("Error", name, message);
        }
    }

    public static partial class MelonCoroutines
    {
        private static readonly List<IEnumerator> running = new();

        public static object Start(IEnumerator routine)
        {
            if (routine != null && routine.MoveNext()) running.Add(routine);
            return routine;
        }

        public static void Stop(object routine) => running.Remove(routine as IEnumerator);

        /// <summary>Steps every running coroutine once; a host calls it each frame.</summary>
        public static void Tick()
        {
            foreach (var routine in running.ToArray())
            {
                // Only these three wait objects are honoured; any other yielded value, such as a
                // nested IEnumerator, is stepped past on the next Tick instead of being run to its
                // end first, as Unity does.
                if (routine.Current is UnityEngine.WaitForSeconds wait && wait.seconds > 0) { wait.seconds -= UnityEngine.Time.deltaTime; continue; }
                if (routine.Current is UnityEngine.WaitUntil until && !until.predicate()) continue;
                if (routine.Current is UnityEngine.WaitWhile whilst && whilst.predicate()) continue;
                if (!routine.MoveNext()) running.Remove(routine);
            }
        }
    }

    public partial class MelonPreferences_Entry<T>
    {
        public string Identifier { get; set; }
        public T Value { get; set; }
        public T DefaultValue { get; set; }
    }

    public partial class MelonPreferences_Category
    {
        private readonly Dictionary<string, object> entries = new();
        public string Identifier { get; }
        public MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName = null,
            string description = null, bool isHidden = false, bool dontSaveDefault = false, object validator = null)
        {
            if (entries.TryGetValue(identifier, out var existing)) return (MelonPreferences_Entry<T>)existing;
            // The entry always begins at its default here, where MelonLoader would first take a
            // value saved in its preferences file.
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = defaultValue, DefaultValue = defaultValue };
            entries[identifier] = entry;
            return entry;
        }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier)
            => entries.TryGetValue(identifier, out var entry) ? (MelonPreferences_Entry<T>)entry : null;
    }

    public static partial class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> categories = new();

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null)
        {
            if (!categories.TryGetValue(identifier, out var category)) categories[identifier] = category = new MelonPreferences_Category(identifier);
            return category;
        }

        /// <summary>
        /// An empty body, so nothing is written; MelonLoader saves every category to its
        /// preferences file.
        /// </summary>
        public static void Save() { }
    }
}

namespace MelonLoader.Utils
{
    public static partial class MelonEnvironment
    {
        /// <summary>The loader's UserData folder; a host may point it elsewhere.</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "Based-UserData");
    }
}
