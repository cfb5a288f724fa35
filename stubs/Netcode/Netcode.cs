// Stand-in for Unity's Netcode for GameObjects: the members that the scripts call, enough to build.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public event Action OnTransportFailure;
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public ulong LocalClientId { get; private set; }

        private void Awake() => Singleton = this;
        public bool StartHost() => false;
        public bool StartClient() => false;
        public void Shutdown() => IsListening = false;
        internal void RaiseTransportFailure() => OnTransportFailure?.Invoke();
    }

    public class NetworkObject : MonoBehaviour { }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public bool IsOwner { get; internal set; }
        public bool IsServer { get; internal set; }
        public bool IsClient { get; internal set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsSpawned { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        private T _value;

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
                if (Equals(_value, value)) return;
                var previous = _value;
                _value = value;
                OnValueChanged?.Invoke(previous, value);
            }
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
    public struct ClientRpcSendParams { public ulong[] TargetClientIds; }
    public struct ClientRpcParams { public ClientRpcSendParams Send; }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : MonoBehaviour
    {
        public Unity.Services.Relay.Models.RelayServerData RelayData { get; private set; }
        public void SetRelayServerData(Unity.Services.Relay.Models.RelayServerData data) => RelayData = data;
    }
}
