// Stand-in for the Sideload mod's surface API (Sideload.Api.Surfaces): a small working
// replacement with only the members the project calls. A mounted surface keeps its page (the
// mounting mod's embedded resource of the view's name), its call handlers, and records the events
// emitted to it; nothing is drawn. A page reaches the mod through its bridge: sideload.call(name,
// argument) returns the handler's string (null when nothing answers), and sideload.on(name,
// handler) hands each emitted payload to the handler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Sideload.Api
{
    public sealed class SurfaceHandle
    {
        private readonly Dictionary<string, Func<string, string>> _calls = new Dictionary<string, Func<string, string>>();
        public readonly List<KeyValuePair<string, string>> Emitted = new List<KeyValuePair<string, string>>();
        public string Id { get; internal set; }
        public string Resource { get; internal set; }
        /// <summary>The view's text, or null when the mounting mod has no such resource.</summary>
        public string Page { get; internal set; }
        public RectTransform Parent { get; internal set; }

        public SurfaceHandle OnCall(string name, Func<string, string> handler) { _calls[name] = handler; return this; }
        public void Emit(string name, string payload) => Emitted.Add(new KeyValuePair<string, string>(name, payload));
        /// <summary>What the page's script does when it calls into the mod.</summary>
        public string Call(string name, string argument) => _calls.TryGetValue(name, out var handler) ? handler(argument) : null;
    }

    public static class Surfaces
    {
        public static bool Available { get; set; } = true;
        public static readonly Dictionary<string, SurfaceHandle> Mounted = new Dictionary<string, SurfaceHandle>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SurfaceHandle Mount(RectTransform parent, string id, string resource, float scale, object options)
        {
            Assembly mod = Assembly.GetCallingAssembly();
            string page = null;
            using (Stream stream = mod.GetManifestResourceStream(resource))
                if (stream != null) using (var reader = new StreamReader(stream)) page = reader.ReadToEnd();
            if (page == null) new MelonLoader.MelonLogger.Instance("Sideload").Warning("Surface " + id + ": view " + resource + " is not a resource of " + mod.GetName().Name + "; the surface has no page.");
            var handle = new SurfaceHandle { Id = id, Resource = resource, Parent = parent, Page = page };
            Mounted[id] = handle;
            return handle;
        }

        public static bool Unmount(string id) => Mounted.Remove(id);
    }
}
