// Stand-in for Unity's Netcode for GameObjects: a small working replacement between processes of
// this machine. The host listens and clients connect over TCP on 127.0.0.1; messages are
// length-prefixed JSON. The server owns the NetworkVariables and sends their changes to every
// client at the end of the frame; RPCs go out at once, after the build has woven their first lines
// (see stubs/Weaver).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public NetworkConfig NetworkConfig = new();
        public event Action OnTransportFailure;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _clients.Keys.Prepend(0UL).ToList();

        internal readonly Dictionary<ulong, NetworkObject> Spawned = new();
        private readonly Dictionary<ulong, Connection> _clients = new();
        private readonly ConcurrentQueue<(Connection From, JsonObject Message)> _inbox = new();
        private readonly ConcurrentQueue<Connection> _accepted = new();
        private TcpListener _listener;
        private Connection _server;
        private ulong _nextClientId = 1, _nextObjectId = 1000;

        private void Awake() => Singleton = this;

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        private Services.Relay.Models.RelayServerData? RelayData =>
            GetComponent<Transports.UTP.UnityTransport>() is { } transport ? transport.RelayData : null;

        public bool StartHost()
        {
            if (IsListening || RelayData is not { IsHost: true } data) return false;
            try
            {
                _listener = new TcpListener(IPAddress.Parse(data.Address), data.Port);
                _listener.Start();
            }
            catch (SocketException e)
            {
                Debug.LogError("NetworkManager: the host could not listen: " + e.Message);
                return false;
            }

            IsServer = IsClient = IsListening = true;
            LocalClientId = 0;
            var listener = _listener;
            new Thread(() =>
            {
                try
                {
                    while (true) _accepted.Enqueue(new Connection(listener.AcceptTcpClient(), _inbox));
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();

            foreach (var sceneObject in SceneObjects()) Spawn(sceneObject, 0);
            SpawnPlayer(0);
            OnClientConnectedCallback?.Invoke(0);
            return true;
        }

        public bool StartClient()
        {
            if (IsListening || RelayData is not { } data) return false;
            try
            {
                var tcp = new TcpClient();
                tcp.Connect(IPAddress.Parse(data.Address), data.Port);
                _server = new Connection(tcp, _inbox);
            }
            catch (SocketException e)
            {
                Debug.LogError("NetworkManager: the client could not connect: " + e.Message);
                return false;
            }

            SceneObjects();
            IsClient = IsListening = true;
            return true;
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            IsListening = IsServer = IsClient = false;
            _listener?.Stop();
            _server?.Close();
            foreach (var client in _clients.Values) client.Close();
            _clients.Clear();
            foreach (var spawned in Spawned.Values.ToList()) Despawn(spawned);
        }

        /// <summary>In-scene network objects get their ids by their order in the scene, the same on every peer.</summary>
        private List<NetworkObject> SceneObjects()
        {
            var objects = FindObjectsByType<NetworkObject>(FindObjectsInactive.Include, FindObjectsSortMode.None).ToList();
            for (var i = 0; i < objects.Count; i++) objects[i].NetworkObjectId = (ulong)i + 1;
            return objects;
        }

        private NetworkObject SpawnPlayer(ulong owner)
        {
            var player = Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>();
            player.NetworkObjectId = _nextObjectId++;
            player.IsPlayerObject = true;
            Spawn(player, owner);
            Broadcast(SpawnMessage(player));
            return player;
        }

        private void Spawn(NetworkObject networkObject, ulong owner)
        {
            networkObject.OwnerClientId = owner;
            networkObject.IsSpawned = true;
            Spawned[networkObject.NetworkObjectId] = networkObject;
            foreach (var behaviour in networkObject.Behaviours) behaviour.OnNetworkSpawn();
        }

        private void Despawn(NetworkObject networkObject)
        {
            Spawned.Remove(networkObject.NetworkObjectId);
            if (!networkObject) return;
            foreach (var behaviour in networkObject.Behaviours) behaviour.OnNetworkDespawn();
            networkObject.IsSpawned = false;
            if (networkObject.IsPlayerObject) Destroy(networkObject.gameObject);
        }

        private static JsonObject SpawnMessage(NetworkObject networkObject)
        {
            var variables = new JsonArray();
            foreach (var behaviour in networkObject.Behaviours)
                variables.Add(new JsonObject(behaviour.Variables.Select(v => KeyValuePair.Create(v.Name, v.Variable.Write()))));
            return new JsonObject
            {
                ["t"] = "spawn", ["obj"] = networkObject.NetworkObjectId, ["owner"] = networkObject.OwnerClientId,
                ["player"] = networkObject.IsPlayerObject, ["vars"] = variables
            };
        }

        private void Broadcast(JsonObject message)
        {
            foreach (var client in _clients.Values) client.Send(message);
        }

        internal void SendToServer(JsonObject message) => _server?.Send(message);

        internal void SendToClients(JsonObject message, IEnumerable<ulong> targets)
        {
            foreach (var id in targets)
                if (_clients.TryGetValue(id, out var client)) client.Send(message);
        }

        private void Update()
        {
            while (IsServer && _accepted.TryDequeue(out var connection))
            {
                var id = _nextClientId++;
                connection.ClientId = id;
                _clients[id] = connection;
                connection.Send(new JsonObject { ["t"] = "welcome", ["id"] = id });
                foreach (var spawned in Spawned.Values.ToList()) connection.Send(SpawnMessage(spawned));
                SpawnPlayer(id);
                OnClientConnectedCallback?.Invoke(id);
            }

            while (IsListening && _inbox.TryDequeue(out var item)) Receive(item.From, item.Message);
        }

        /// <summary>The NetworkVariables that the server changed in this frame go to every client.</summary>
        private void LateUpdate()
        {
            if (!IsServer) return;
            foreach (var spawned in Spawned.Values.ToList())
            {
                for (var b = 0; b < spawned.Behaviours.Count; b++)
                {
                    foreach (var (name, variable) in spawned.Behaviours[b].Variables.Where(v => v.Variable.Dirty))
                    {
                        variable.Dirty = false;
                        Broadcast(new JsonObject
                        {
                            ["t"] = "var", ["obj"] = spawned.NetworkObjectId, ["b"] = b, ["name"] = name, ["value"] = variable.Write()
                        });
                    }
                }
            }
        }

        private void Receive(Connection from, JsonObject message)
        {
            var type = (string)message["t"];
            if (type == "closed")
            {
                if (IsServer) ClientLeft(from);
                else
                {
                    // A client that loses the host here only shuts down and raises
                    // OnTransportFailure, while Netcode for GameObjects also raises
                    // OnClientDisconnectCallback on the disconnected client.
                    Shutdown();
                    OnTransportFailure?.Invoke();
                }
                return;
            }

            var id = message["obj"]?.GetValue<ulong>() ?? 0;
            Spawned.TryGetValue(id, out var target);
            switch (type)
            {
                case "welcome":
                    // The client only records the id it was given here and raises no
                    // OnClientConnectedCallback, unlike Netcode for GameObjects, which raises that
                    // event on a client once it has connected.
                    LocalClientId = message["id"]!.GetValue<ulong>();
                    break;
                case "spawn":
                    target = message["player"]!.GetValue<bool>()
                        ? Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>()
                        : FindObjectsByType<NetworkObject>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(o => o.NetworkObjectId == id);
                    if (target == null) break;
                    target.NetworkObjectId = id;
                    target.IsPlayerObject = message["player"]!.GetValue<bool>();
                    var variables = message["vars"]!.AsArray();
                    for (var b = 0; b < target.Behaviours.Count && b < variables.Count; b++)
                    foreach (var (name, variable) in target.Behaviours[b].Variables)
                        variable.Read(variables[b]![name], false);
                    Spawn(target, message["owner"]!.GetValue<ulong>());
                    break;
                case "despawn":
                    if (target != null) Despawn(target);
                    break;
                case "var":
                    if (target == null) break;
                    var behaviour = target.Behaviours[message["b"]!.GetValue<int>()];
                    behaviour.Variables.First(v => v.Name == (string)message["name"]).Variable.Read(message["value"], true);
                    break;
                case "rpc":
                    if (target != null) RpcDispatch.Receive(target, message, IsServer ? from.ClientId : 0);
                    break;
            }
        }

        private void ClientLeft(Connection connection)
        {
            if (!_clients.Remove(connection.ClientId)) return;
            foreach (var owned in Spawned.Values.Where(o => o.IsPlayerObject && o.OwnerClientId == connection.ClientId).ToList())
            {
                Broadcast(new JsonObject { ["t"] = "despawn", ["obj"] = owned.NetworkObjectId });
                Despawn(owned);
            }

            OnClientDisconnectCallback?.Invoke(connection.ClientId);
        }

        /// <summary>One TCP peer: a reader thread queues its messages for the main loop.</summary>
        private sealed class Connection
        {
            private readonly TcpClient _tcp;
            private readonly BinaryWriter _writer;
            public ulong ClientId;

            public Connection(TcpClient tcp, ConcurrentQueue<(Connection, JsonObject)> inbox)
            {
                _tcp = tcp;
                _tcp.NoDelay = true;
                var stream = tcp.GetStream();
                _writer = new BinaryWriter(stream);
                new Thread(() =>
                {
                    var reader = new BinaryReader(stream);
                    try
                    {
                        while (true) inbox.Enqueue((this, JsonNode.Parse(reader.ReadString())!.AsObject()));
                    }
                    catch (Exception)
                    {
                        inbox.Enqueue((this, new JsonObject { ["t"] = "closed" }));
                    }
                }) { IsBackground = true }.Start();
            }

            public void Send(JsonObject message)
            {
                try
                {
                    lock (_writer)
                    {
                        _writer.Write(message.ToJsonString());
                        _writer.Flush();
                    }
                }
                catch (Exception)
                {
                    // A closed peer is noticed by its reader.
                }
            }

            public void Close() => _tcp.Close();
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsPlayerObject { get; internal set; }
        /// <summary>
        /// Only the NetworkBehaviours on the object's own GameObject are listed in this stub, and
        /// their index in this list addresses variables and RPCs, while Netcode for GameObjects
        /// also takes the NetworkBehaviours on the object's children.
        /// </summary>
        internal List<NetworkBehaviour> Behaviours => GetComponents<NetworkBehaviour>().ToList();
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private List<(string, NetworkVariableBase)> _variables;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsSpawned => NetworkObject is { IsSpawned: true };
        public bool IsServer => NetworkManager.Singleton is { IsServer: true };
        public bool IsClient => NetworkManager.Singleton is { IsClient: true };
        public bool IsHost => IsServer && IsClient;
        public ulong OwnerClientId => NetworkObject ? NetworkObject.OwnerClientId : 0;
        public bool IsOwner => IsSpawned && NetworkManager.Singleton && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }

        internal List<(string Name, NetworkVariableBase Variable)> Variables => _variables ??= GetType()
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType))
            .Select(f => (f.Name, Bind((NetworkVariableBase)f.GetValue(this))))
            .ToList();

        private NetworkVariableBase Bind(NetworkVariableBase variable)
        {
            variable.Behaviour = this;
            return variable;
        }
    }

    public abstract class NetworkVariableBase
    {
        internal NetworkBehaviour Behaviour;
        internal bool Dirty;
        internal abstract JsonNode Write();
        internal abstract void Read(JsonNode node, bool notify);

        /// <summary>Only the server writes once the object is spawned.</summary>
        protected bool CanWrite()
        {
            if (Behaviour == null || !Behaviour.IsSpawned || Behaviour.IsServer) return true;
            Debug.LogError("Client is not allowed to write to this NetworkVariable");
            return false;
        }

        protected void MarkDirty()
        {
            if (Behaviour != null && Behaviour.IsSpawned) Dirty = true;
        }
    }

    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        private T _value;

        /// <summary>
        /// This stub ignores both permissions: once the object is spawned only the server may write
        /// and every client receives every value, whereas Netcode for GameObjects lets an Owner
        /// write permission give the owner writes and an Owner read permission keep the value from
        /// other clients.
        /// </summary>
        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value) || !CanWrite()) return;
                var previous = _value;
                _value = value;
                MarkDirty();
                OnValueChanged?.Invoke(previous, value);
            }
        }

        internal override JsonNode Write() => JsonSerializer.SerializeToNode(_value);

        internal override void Read(JsonNode node, bool notify)
        {
            var previous = _value;
            _value = node.Deserialize<T>();
            if (notify && !EqualityComparer<T>.Default.Equals(previous, _value)) OnValueChanged?.Invoke(previous, _value);
        }
    }

    public struct NetworkListEvent<T>
    {
        public enum EventType { Add, Insert, Remove, RemoveAt, Value, Clear, Full }
        public EventType Type;
        public T Value;
        public int Index;
    }

    public class NetworkList<T> : NetworkVariableBase, IEnumerable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);
        public event OnListChangedDelegate OnListChanged;
        private List<T> _list = new();

        public int Count => _list.Count;
        /// <summary>
        /// This indexer is read-only in this stub, and NetworkList here has no Insert, while
        /// Netcode for GameObjects' NetworkList lets the server set an item by index and insert at
        /// a position.
        /// </summary>
        public T this[int index] => _list[index];
        public bool Contains(T item) => _list.Contains(item);
        public int IndexOf(T item) => _list.IndexOf(item);
        public void Add(T item) => Change(() => _list.Add(item), NetworkListEvent<T>.EventType.Add, item, _list.Count);
        public void RemoveAt(int index) => Change(() => _list.RemoveAt(index), NetworkListEvent<T>.EventType.RemoveAt, default, index);
        public bool Remove(T item) => IndexOf(item) is var i and >= 0 && Change(() => _list.RemoveAt(i), NetworkListEvent<T>.EventType.Remove, item, i);
        public void Clear() => Change(() => _list.Clear(), NetworkListEvent<T>.EventType.Clear, default, 0);
        public IEnumerator<T> GetEnumerator() => _list.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private bool Change(Action change, NetworkListEvent<T>.EventType type, T value, int index)
        {
            if (!CanWrite()) return false;
            change();
            MarkDirty();
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Value = value, Index = index });
            return true;
        }

        internal override JsonNode Write() => JsonSerializer.SerializeToNode(_list);

        internal override void Read(JsonNode node, bool notify)
        {
            _list = node.Deserialize<List<T>>() ?? new List<T>();
            // Clients here always receive the whole list and get one Full event per change, so the
            // event carries no value or index, while Netcode for GameObjects sends clients each
            // Add, Remove, RemoveAt or Clear as its own event with that type.
            if (notify) OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Full });
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute { }

    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }
    public struct ClientRpcParams { public ClientRpcSendParams Send; }

    /// <summary>
    /// Where a [ServerRpc] or [ClientRpc] call goes. The weaver puts a call to Intercept at the top of
    /// each such method: a call made where its body doesn't belong is sent instead of run.
    /// </summary>
    public static class RpcDispatch
    {
        private static (object Behaviour, string Method) _direct;

        public static bool Intercept(object behaviour, string method, object[] args)
        {
            if (_direct.Behaviour == behaviour && _direct.Method == method)
            {
                _direct = default;
                return false;
            }

            var target = (NetworkBehaviour)behaviour;
            var info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || !target.IsSpawned)
            {
                Debug.LogError($"{method} was called on an object that is not spawned.");
                return true;
            }

            var parameters = info.GetParameters();
            var message = new JsonObject
            {
                ["t"] = "rpc", ["obj"] = target.NetworkObject.NetworkObjectId,
                ["b"] = target.NetworkObject.Behaviours.IndexOf(target), ["m"] = method,
                ["a"] = new JsonArray(parameters.Select((p, i) => p.ParameterType == typeof(ServerRpcParams) || p.ParameterType == typeof(ClientRpcParams)
                    ? null : JsonSerializer.SerializeToNode(args[i], p.ParameterType)).ToArray())
            };

            var serverRpc = info.GetCustomAttribute<ServerRpcAttribute>();
            if (serverRpc != null)
            {
                if (!manager.IsServer)
                {
                    manager.SendToServer(message);
                    return true;
                }

                if (!serverRpc.RequireOwnership || target.OwnerClientId == manager.LocalClientId) return false;
                Debug.LogError($"Only the owner can invoke {method}.");
                return true;
            }

            if (!manager.IsServer)
            {
                Debug.LogError($"Only the server can invoke the ClientRpc {method}.");
                return true;
            }

            var sendParams = args.OfType<ClientRpcParams>().FirstOrDefault();
            var targets = sendParams.Send.TargetClientIds ?? manager.ConnectedClientsIds;
            manager.SendToClients(message, targets.Where(id => id != manager.LocalClientId));
            return !targets.Contains(manager.LocalClientId);
        }

        internal static void Receive(NetworkObject target, JsonObject message, ulong sender)
        {
            var behaviour = target.Behaviours[message["b"]!.GetValue<int>()];
            var method = (string)message["m"];
            var info = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
            var serverRpc = info.GetCustomAttribute<ServerRpcAttribute>();
            if (serverRpc is { RequireOwnership: true } && target.OwnerClientId != sender)
            {
                Debug.LogError($"Only the owner can invoke {method}.");
                return;
            }

            var values = message["a"]!.AsArray();
            var args = info.GetParameters().Select((p, i) =>
                p.ParameterType == typeof(ServerRpcParams) ? new ServerRpcParams { Receive = { SenderClientId = sender } }
                : p.ParameterType == typeof(ClientRpcParams) ? new ClientRpcParams()
                : values[i].Deserialize(p.ParameterType)).ToArray();
            _direct = (behaviour, method);
            try
            {
                info.Invoke(behaviour, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            finally
            {
                _direct = default;
            }
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// This stub only stores the relay data, which NetworkManager here reads for the address and
    /// port to listen on or connect to over TCP, while the real UnityTransport uses that data to
    /// reach peers through the relay service.
    /// </summary>
    public class UnityTransport : MonoBehaviour
    {
        public Unity.Services.Relay.Models.RelayServerData? RelayData { get; private set; }
        public void SetRelayServerData(Unity.Services.Relay.Models.RelayServerData data) => RelayData = data;
    }
}
