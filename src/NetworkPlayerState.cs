using System.Linq;
using Unity.Netcode;

/// <summary>
/// One player's state in an online room, on the player object beside PlayerDeckNetworkBridge.
/// </summary>
public class NetworkPlayerState : NetworkBehaviour
{
    public NetworkVariable<int> SeatIndex = new(-1);
    public NetworkVariable<int> UserId = new();
    public NetworkVariable<bool> IsLobbyReady = new();
    public NetworkVariable<int> FinishingPlace = new();

    public bool IsCurrentTurn => NetworkGameState.Instance != null &&
                                 NetworkGameState.Instance.CurrentTurnSeat.Value == SeatIndex.Value;

    public static NetworkPlayerState FindLocalOwnedState()
    {
        return FindObjectsByType<NetworkPlayerState>(UnityEngine.FindObjectsSortMode.None)
            .FirstOrDefault(playerState => playerState.IsOwner);
    }

    [ServerRpc]
    public void SetLobbyReadyServerRpc() { }

    [ServerRpc]
    public void RequestTakeCardServerRpc() { }

    [ServerRpc]
    public void RequestAdvanceTurnServerRpc() { }

    [ServerRpc]
    public void NotifyDeckCheckAnimationServerRpc() { }

    [ServerRpc]
    public void RequestSuccessfulDeckCheckServerRpc() { }

    [ServerRpc]
    public void RequestFailedDeckCheckServerRpc() { }

    [ServerRpc]
    public void RequestPlayerVictoryServerRpc() { }

    [ServerRpc]
    public void UpdateActiveCpuCountServerRpc(int cpuCount) { }

    [ServerRpc]
    public void UpdatePersistentShtukovinsServerRpc(bool hasInductorCoil, bool hasTeslaCoil) { }
}
