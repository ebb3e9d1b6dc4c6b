/*
 * Carries mod text messages between the FishNet clients and host of a session, on the reliable
 * channel. Each packet object is empty, and its string rides in static slots instead. A sender
 * fills an outgoing slot and broadcasts; the registered writer empties that slot into the stream.
 * On arrival, the reader fills an incoming slot and the receiver callback drains it and raises
 * HostReceived or ClientReceived. Start must succeed before any send, and it re-registers whenever
 * the NetworkManager instance changes.
 */
using System;
using System.Linq;
using System.Reflection;
using Il2CppFishNet;
using Il2CppFishNet.Broadcast;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Serializing;
using Il2CppFishNet.Transporting;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using Il2CppScheduleOne.PlayerScripts;

namespace Based.Runtime
{
    /// <summary>Client packet; its relay string is written and read by the bus's serializers.</summary>
    [RegisterTypeInIl2Cpp]
    [Il2CppImplements(typeof(IBroadcast))]
    public sealed class BasedClientPacket : Il2CppSystem.Object
    {
        /// <summary>
        /// Used by the interop layer to wrap an existing native object; the parameterless
        /// constructor allocates a new injected one.
        /// </summary>
        public BasedClientPacket(IntPtr pointer) : base(pointer) { }
        public BasedClientPacket() : base(ClassInjector.DerivedConstructorPointer<BasedClientPacket>()) =>
            ClassInjector.DerivedConstructorBody(this);
    }

    /// <summary>Host packet carrying one relay string.</summary>
    [RegisterTypeInIl2Cpp]
    [Il2CppImplements(typeof(IBroadcast))]
    public sealed class BasedHostPacket : Il2CppSystem.Object
    {
        /// <summary>
        /// Same pair of constructors as the client packet: pointer wrapping for native instances,
        /// and a parameterless form for new sends.
        /// </summary>
        public BasedHostPacket(IntPtr pointer) : base(pointer) { }
        public BasedHostPacket() : base(ClassInjector.DerivedConstructorPointer<BasedHostPacket>()) =>
            ClassInjector.DerivedConstructorBody(this);
    }

    /// <summary>FishNet boundary for Based client/host channels.</summary>
    public static class NativeBus
    {
        /// <summary>
        /// Upper bound in characters, checked on both send and receive; packets of 1 to 65536
        /// characters pass, so 0 and 65537 are rejected.
        /// </summary>
        private const int MaximumPacketLength = 65536;
        /// <summary>
        /// The manager whose handlers are currently registered; null means none are registered.
        /// </summary>
        private static NetworkManager _manager;
        private static bool _serializersReady;
        /// <summary>
        /// Interop delegates are created once and kept so that UnregisterBroadcast receives the
        /// same instances that were registered.
        /// </summary>
        private static Il2CppSystem.Action<NetworkConnection, BasedClientPacket> _serverReceiver;
        private static Il2CppSystem.Action<BasedHostPacket> _clientReceiver;
        private static Il2CppSystem.Action<Writer, BasedClientPacket> _clientWriter;
        private static Il2CppSystem.Func<Reader, BasedClientPacket> _clientReader;
        private static Il2CppSystem.Action<Writer, BasedHostPacket> _hostWriter;
        private static Il2CppSystem.Func<Reader, BasedHostPacket> _hostReader;
        /// <summary>
        /// Each slot holds at most one payload, between a send and its serializer call or between a
        /// read and its receiver call.
        /// </summary>
        private static string _outgoingClient;
        private static string _outgoingHost;
        private static string _incomingClient;
        private static string _incomingHost;
        /// <summary>
        /// Cached reflection lookup of the per-connection Broadcast overload, filled on the first
        /// peer send.
        /// </summary>
        private static MethodInfo _sendToConnection;

        /// <summary>
        /// Handlers get the sender's client id and the payload; on the host, its own sends arrive
        /// here with LocalPeerId.
        /// </summary>
        public static event Action<int, string> HostReceived;
        public static event Action<string> ClientReceived;

        public static bool IsHost => InstanceFinder.NetworkManager != null && InstanceFinder.NetworkManager.IsServer;
        /// <summary>
        /// The server always counts as connected; a pure client needs an authenticated connection.
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                var manager = InstanceFinder.NetworkManager;
                if (manager == null) return false;
                if (manager.IsServer) return true;
                var connection = manager.ClientManager.Connection;
                return manager.IsClient && connection != null && connection.Authenticated;
            }
        }
        /// <summary>
        /// -1 when there is no local player or connection yet.
        /// </summary>
        public static int LocalPeerId => Player.Local?.Connection?.ClientId ?? -1;
        public static string LocalPlayerId => Player.Local?.PlayerCode ?? "";

        /// <summary>The relay identity of a seated peer, or empty if unknown.</summary>
        public static string PeerPlayerId(int peerId)
        {
            var players = Player.PlayerList;
            for (int i = 0; players is not null && i < players.Count; i++)
            {
                var player = players[i];
                if (player != null && player.Connection != null
                    && player.Connection.ClientId == peerId)
                    return player.PlayerCode ?? "";
            }
            return "";
        }

        /// <summary>True while a relay identity is seated with the host.</summary>
        public static bool IsPlayerConnected(string playerId)
        {
            var players = Player.PlayerList;
            for (int i = 0; players is not null && i < players.Count; i++)
            {
                var player = players[i];
                if (player != null && player.Connection != null
                    && player.PlayerCode == playerId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true at once if handlers are already registered on the same native manager,
        /// compared by pointer. Otherwise it clears the old registration before binding to the new
        /// manager.
        /// </summary>
        public static bool Start()
        {
            var manager = InstanceFinder.NetworkManager;
            if (manager == null) return false;
            if (_manager != null && _manager.Pointer == manager.Pointer) return true;

            Stop();
            ConfigureSerializers();
            _serverReceiver ??= DelegateSupport.ConvertDelegate<Il2CppSystem.Action<NetworkConnection, BasedClientPacket>>(
                new Action<NetworkConnection, BasedClientPacket>(ReceiveClient));
            _clientReceiver ??= DelegateSupport.ConvertDelegate<Il2CppSystem.Action<BasedHostPacket>>(
                new Action<BasedHostPacket>(ReceiveHost));

            // The true argument matches the log message below, which reports the handlers as
            // authenticated.
            manager.ServerManager.RegisterBroadcast<BasedClientPacket>(_serverReceiver, true);
            // If client registration fails, the server registration is undone so that no
            // half-registered state remains. _manager stays null, and the next call retries.
            try { manager.ClientManager.RegisterBroadcast<BasedHostPacket>(_clientReceiver); }
            catch { manager.ServerManager.UnregisterBroadcast<BasedClientPacket>(_serverReceiver); throw; }
            _manager = manager;
            MelonLogger.Msg("[Based/Net] authenticated broadcast handlers registered.");
            return true;
        }

        public static void Stop()
        {
            // _manager is cleared before unregistering, so a failing unregister cannot leave the
            // bus marked as started.
            if (_manager == null) return;
            var manager = _manager;
            _manager = null;
            try { manager.ServerManager.UnregisterBroadcast<BasedClientPacket>(_serverReceiver); }
            catch (Exception e) { MelonLogger.Warning("[Based/Net] server unregister failed: " + e); }
            try { manager.ClientManager.UnregisterBroadcast<BasedHostPacket>(_clientReceiver); }
            catch (Exception e) { MelonLogger.Warning("[Based/Net] client unregister failed: " + e); }
            // Clears the slots so that no payload from the old session leaks into the next one.
            _incomingClient = _incomingHost = null;
            _outgoingClient = _outgoingHost = null;
        }

        public static void SendToHost(string packet)
        {
            CheckPacket(packet);
            if (!Start() || !IsConnected) throw new InvalidOperationException("Based host transport is not connected.");
            // The host does not broadcast to itself; it dispatches directly, as if the message
            // came from its own client id.
            if (IsHost) { DispatchHost(LocalPeerId, packet); return; }
            // Guards against a nested send, for example from a handler, overwriting a payload that
            // is still being serialized.
            if (_outgoingClient is not null) throw new InvalidOperationException("Overlapping Based client serialization.");

            _outgoingClient = packet;
            // Broadcast calls the registered client writer, which takes _outgoingClient; the
            // finally block clears the slot even if serialization throws.
            try { _manager.ClientManager.Broadcast(new BasedClientPacket(), Channel.Reliable); }
            finally { _outgoingClient = null; }
        }

        public static void SendToPeer(int peerId, string packet)
        {
            CheckPacket(packet);
            if (!Start() || !IsHost) throw new InvalidOperationException("Only the Based host can send peer state.");
            // A message addressed to the host's own peer id goes straight to the ClientReceived
            // handlers.
            if (peerId == LocalPeerId) { DispatchClient(packet); return; }
            if (!_manager.ServerManager.Clients.TryGetValue(peerId, out var connection)
                || connection == null || !connection.Authenticated)
                throw new InvalidOperationException("Based peer is absent or unauthenticated: " + peerId);
            if (_outgoingHost is not null) throw new InvalidOperationException("Overlapping Based host serialization.");

            _outgoingHost = packet;
            try
            {
                // Single throws if zero or several public methods match
                // Broadcast<T>(NetworkConnection, T, bool, Channel), so an overload change fails
                // loudly instead of picking the wrong one.
                _sendToConnection ??= ((object)_manager.ServerManager).GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Single(method =>
                    {
                        var parameters = method.GetParameters();
                        return method.Name == "Broadcast" && method.IsGenericMethodDefinition
                            && method.GetGenericArguments().Length == 1
                            && parameters.Length == 4
                            && parameters[0].ParameterType == typeof(NetworkConnection)
                            && parameters[1].ParameterType.IsGenericParameter
                            && parameters[2].ParameterType == typeof(bool)
                            && parameters[3].ParameterType == typeof(Channel);
                    });
                var genericBroadcast = _sendToConnection.MakeGenericMethod(typeof(BasedHostPacket));
                // The invocation serializes through _hostWriter, which empties _outgoingHost.
                genericBroadcast.Invoke(_manager.ServerManager, new object[] { connection, new BasedHostPacket(), true, Channel.Reliable });
            }
            finally { _outgoingHost = null; }
        }

        private static void ConfigureSerializers()
        {
            // The writer and reader statics are process-wide, so they are installed only once,
            // even across manager changes.
            if (_serializersReady) return;
            _clientWriter = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Writer, BasedClientPacket>>(
                new Action<Writer, BasedClientPacket>((writer, _) => writer.WriteString(TakeOutgoing(ref _outgoingClient))));
            _clientReader = DelegateSupport.ConvertDelegate<Il2CppSystem.Func<Reader, BasedClientPacket>>(
                new Func<Reader, BasedClientPacket>(reader => {
                    // The slot is cleared before reading so that a read that throws, such as an
                    // oversized string, leaves no stale payload for the receiver.
                    _incomingClient = null; _incomingClient = ReadPacket(reader); return new BasedClientPacket();
                }));
            _hostWriter = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Writer, BasedHostPacket>>(
                new Action<Writer, BasedHostPacket>((writer, _) => writer.WriteString(TakeOutgoing(ref _outgoingHost))));
            _hostReader = DelegateSupport.ConvertDelegate<Il2CppSystem.Func<Reader, BasedHostPacket>>(
                new Func<Reader, BasedHostPacket>(reader => {
                    _incomingHost = null; _incomingHost = ReadPacket(reader); return new BasedHostPacket();
                }));
            // From here on, FishNet serializes both packet types only through these delegates.
            GenericWriter<BasedClientPacket>.Write = _clientWriter;
            GenericReader<BasedClientPacket>.Read = _clientReader;
            GenericWriter<BasedHostPacket>.Write = _hostWriter;
            GenericReader<BasedHostPacket>.Read = _hostReader;
            _serializersReady = true;
        }

        /// <summary>
        /// Taking the slot empties it, so a second write of the same packet throws instead of
        /// resending the old text.
        /// </summary>
        private static string TakeOutgoing(ref string slot)
        {
            var packet = slot ?? throw new InvalidOperationException("Based serialization has no prepared packet.");
            slot = null;
            return packet;
        }
        private static string ReadPacket(Reader reader)
        {
            var packet = reader.ReadString();
            // Incoming strings get the same length check as outgoing ones, so a remote peer cannot
            // push an empty or oversized payload to handlers.
            CheckPacket(packet);
            return packet;
        }
        private static void CheckPacket(string packet)
        {
            if (packet is null || packet.Length == 0 || packet.Length > MaximumPacketLength)
                throw new ArgumentException("Invalid Based packet length.");
        }
        private static void ReceiveClient(NetworkConnection connection, BasedClientPacket _)
        {
            // Relies on the reader having run for this same message just before the callback; the
            // slot is emptied so the next message cannot reuse it.
            var packet = _incomingClient;
            _incomingClient = null;
            if (packet is null) { MelonLogger.Error("[Based/Net] client packet has no managed payload."); return; }
            // Client packets are acted on only by the host and only from authenticated
            // connections; others are logged and dropped.
            if (!IsHost) { MelonLogger.Warning("[Based/Net] rejected client packet: this machine is not the host."); return; }
            if (connection == null || !connection.Authenticated)
            { MelonLogger.Warning("[Based/Net] rejected unauthenticated client packet."); return; }
            DispatchHost(connection.ClientId, packet);
        }
        private static void ReceiveHost(BasedHostPacket _)
        {
            var packet = _incomingHost;
            _incomingHost = null;
            if (packet is null) { MelonLogger.Error("[Based/Net] host packet has no managed payload."); return; }
            DispatchClient(packet);
        }
        private static void DispatchHost(int peerId, string packet)
        {
            // Iterating the invocation list lets one failing handler be logged without stopping
            // the rest. If there are no subscribers, nothing runs.
            foreach (var handler in HostReceived?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try { ((Action<int, string>)handler)(peerId, packet); }
                catch (Exception e) { MelonLogger.Error("[Based/Net] host handler failed: " + e); }
            }
        }
        private static void DispatchClient(string packet)
        {
            // Same isolation as DispatchHost: each ClientReceived handler runs inside its own try
            // block.
            foreach (var handler in ClientReceived?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try { ((Action<string>)handler)(packet); }
                catch (Exception e) { MelonLogger.Error("[Based/Net] client handler failed: " + e); }
            }
        }
    }
}
