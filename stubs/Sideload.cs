// Stand-in for the Sideload mod's surface API (Sideload.Api.Surfaces): a small working
// replacement with only the members the project calls. A mounted surface keeps its call
// handlers and records the events emitted to it; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sideload.Api
{
    public sealed class SurfaceHandle
    {
        private readonly Dictionary<string, Func<string, string>> _calls = new Dictionary<string, Func<string, string>>();
        public readonly List<KeyValuePair<string, string>> Emitted = new List<KeyValuePair<string, string>>();
        public string Id { get; internal set; }
        public string Resource { get; internal set; }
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

        public static SurfaceHandle Mount(RectTransform parent, string id, string resource, float scale, object options)
        {
            var handle = new SurfaceHandle { Id = id, Resource = resource, Parent = parent };
            Mounted[id] = handle;
            return handle;
        }

        public static bool Unmount(string id) => Mounted.Remove(id);
    }
}
