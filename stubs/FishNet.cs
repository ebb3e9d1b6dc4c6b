// Stand-in for the game's FishNet networking (Il2CppFishNet): one machine that plays the host or a
// client. Broadcasts are serialised through the GenericWriter/GenericReader statics the mod binds,
// as FishNet does; what is sent is kept per connection (Outbox), and Deliver hands a received
// payload to the registered handlers, so a run can play both ends of a session.
using System.Collections.Generic;

namespace Il2CppFishNet
{
    public static partial class InstanceFinder
    {
        public static Managing.NetworkManager NetworkManager { get; set; }
        public static bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public static Managing.ServerManager ServerManager => NetworkManager?.ServerManager;
    }
}

namespace Il2CppFishNet.Connection
{
    public partial class NetworkConnection : UnityEngine.MonoBehaviour
    {
        public int ClientId { get; set; }
        public bool Authenticated { get; set; } = true;
        /// <summary>Serialised payloads sent to this connection.</summary>
        public readonly List<string> Outbox = new();
    }
}

namespace Il2CppFishNet.Serializing
{
    public partial class Writer
    {
        internal readonly List<string> Strings = new();
        public void WriteString(string value) => Strings.Add(value);
    }

    public partial class Reader
    {
        private readonly Queue<string> _strings;
        public Reader(IEnumerable<string> strings) { _strings = new Queue<string>(strings); }
        public string ReadString() => _strings.Dequeue();
    }

    public static class GenericWriter<T> { public static Il2CppSystem.Action<Writer, T> Write { get; set; } }
    public static class GenericReader<T> { public static Il2CppSystem.Func<Reader, T> Read { get; set; } }

    internal static class Wire
    {
        internal static string Encode<T>(T message)
        {
            var writer = new Writer();
            GenericWriter<T>.Write.Invoke(writer, message);
            return string.Join("\n", writer.Strings);
        }

        internal static T Decode<T>(string payload) => GenericReader<T>.Read.Invoke(new Reader(payload.Split('\n')));
    }
}

namespace Il2CppFishNet.Managing
{
    using Il2CppFishNet.Connection;
    using Il2CppFishNet.Serializing;

    public partial class NetworkManager : UnityEngine.MonoBehaviour
    {
        public bool IsServer { get; set; }
        public bool IsClient { get; set; } = true;
        public ServerManager ServerManager { get; } = new ServerManager();
        public ClientManager ClientManager { get; } = new ClientManager();
    }

    public partial class ServerManager
    {
        private readonly Dictionary<System.Type, List<object>> _handlers = new();
        public Dictionary<int, NetworkConnection> Clients { get; } = new();

        public void RegisterBroadcast<T>(Il2CppSystem.Action<NetworkConnection, T> handler, bool requireAuthentication = true) => Handlers<T>().Add(handler);
        public void UnregisterBroadcast<T>(Il2CppSystem.Action<NetworkConnection, T> handler) => Handlers<T>().Remove(handler);

        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated, Channel channel) => connection.Outbox.Add(Wire.Encode(message));

        /// <summary>A client's payload arriving at the host.</summary>
        public void Deliver<T>(NetworkConnection from, string payload)
        {
            T message = Wire.Decode<T>(payload);
            foreach (var handler in Handlers<T>().ToArray()) ((Il2CppSystem.Action<NetworkConnection, T>)handler).Invoke(from, message);
        }

        private List<object> Handlers<T>() => _handlers.TryGetValue(typeof(T), out var list) ? list : _handlers[typeof(T)] = new();
    }

    public partial class ClientManager
    {
        private readonly Dictionary<System.Type, List<object>> _handlers = new();
        public NetworkConnection Connection { get; set; } = new NetworkConnection { ClientId = 0 };

        public void RegisterBroadcast<T>(Il2CppSystem.Action<T> handler) => Handlers<T>().Add(handler);
        public void UnregisterBroadcast<T>(Il2CppSystem.Action<T> handler) => Handlers<T>().Remove(handler);

        /// <summary>Sends to the host: kept in the own connection's outbox.</summary>
        public void Broadcast<T>(T message, Channel channel) => Connection.Outbox.Add(Wire.Encode(message));

        /// <summary>The host's payload arriving at this client.</summary>
        public void Deliver<T>(string payload)
        {
            T message = Wire.Decode<T>(payload);
            foreach (var handler in Handlers<T>().ToArray()) ((Il2CppSystem.Action<T>)handler).Invoke(message);
        }

        private List<object> Handlers<T>() => _handlers.TryGetValue(typeof(T), out var list) ? list : _handlers[typeof(T)] = new();
    }
}
