/*
 * Starts a networked session through Unity Relay according to GameModeConfig.Mode. Bots mode does
 * nothing, host mode creates an allocation and shows its join code, and client mode joins by code.
 * Start initializes Unity Services and signs in anonymously before either path. Failures are
 * logged and load the MainMenu scene.
 */
using System;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

public class RelayConnectionManager : MonoBehaviour
{
    /// <summary>
    /// Looked up by name in Start and switched on when joining by code fails.
    /// </summary>
    private GameObject _nonExistentCode;
    
    [SerializeField] private TMP_Text roomCodeText;
    [SerializeField] private string connectionType = "dtls";
    [SerializeField] private int maxPlayers = 5;

    async void Start()
    {
        _nonExistentCode = GameObject.Find("Non existent code");
        // Bots mode returns before subscribing or signing in, so nothing networked starts.
        if (GameModeConfig.Mode == GameMode.Bots)
            return;

        try
        {
            if (NetworkManager.Singleton != null)
                NetworkManager.Singleton.OnTransportFailure += HandleTransportFailure;

            // Services must be initialized and signed in before any Relay call.
            await UnityServices.InitializeAsync();

            if (!AuthenticationService.Instance.IsSignedIn)
                await AuthenticationService.Instance.SignInAnonymouslyAsync();

            if (GameModeConfig.Mode == GameMode.MultiplayerHost)
            {
                // The host takes one of the seats, so with maxPlayers 5 the allocation allows 4
                // remote connections.
                var roomCode = await StartHostWithRelayAsync(maxPlayers - 1);
                if (roomCodeText != null)
                    roomCodeText.text = roomCode;
            }
            else if (GameModeConfig.Mode == GameMode.MultiplayerClient)
            {
                await StartClientWithRelayAsync(GameModeConfig.JoinCode);
            }
        }
        catch (Exception exception)
        {
            Debug.LogError("Relay initialization failed: " + exception.Message);
            ReturnToMainMenu();
        }
    }

    public async Task<string> StartHostWithRelayAsync(int maxConnections)
    {
        try
        {
            var allocation = await RelayService.Instance.CreateAllocationAsync(maxConnections);

            // The relay data is set on the transport before StartHost so the host starts on this
            // allocation.
            var transport = NetworkManager.Singleton.GetComponent<UnityTransport>();
            transport.SetRelayServerData(AllocationUtils.ToRelayServerData(allocation, connectionType));

            // This code is what clients pass to StartClientWithRelayAsync.
            var joinCode = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);

            if (NetworkManager.Singleton.StartHost())
                return joinCode;

            Debug.LogError("Failed to start Relay host.");
            ReturnToMainMenu();
            // Null is returned after the scene load has been requested, and Start still writes it
            // to the label.
            return null;
        }
        catch (Exception exception)
        {
            Debug.LogError("Failed to create Relay host: " + exception.Message);
            ReturnToMainMenu();
            return null;
        }
    }

    public async Task<bool> StartClientWithRelayAsync(string joinCode)
    {
        // Empty or whitespace codes are rejected before any Relay request.
        if (string.IsNullOrWhiteSpace(joinCode))
        {
            Debug.LogError("Room code is empty.");
            ReturnToMainMenu();
            return false;
        }

        try
        {
            var allocation = await RelayService.Instance.JoinAllocationAsync(joinCode);

            var transport = NetworkManager.Singleton.GetComponent<UnityTransport>();
            transport.SetRelayServerData(AllocationUtils.ToRelayServerData(allocation, connectionType));

            if (NetworkManager.Singleton.StartClient())
                return true;

            Debug.LogError("Failed to start Relay client.");
        }
        catch (Exception exception)
        {
            // Any exception here, an unknown code included, shows the not-found object before the
            // shared return to the menu below.
            _nonExistentCode.SetActive(true);
            Debug.LogError($"Room '{joinCode}' was not found or is unavailable: {exception.Message}");
        }

        ReturnToMainMenu();
        return false;
    }

    private void OnDestroy()
    {
        if (NetworkManager.Singleton != null)
            NetworkManager.Singleton.OnTransportFailure -= HandleTransportFailure;
    }

    /// <summary>
    /// The session is abandoned on a transport failure rather than retried.
    /// </summary>
    private void HandleTransportFailure()
    {
        Debug.LogError("Relay transport failure detected. The current allocation is no longer valid and the session must be recreated.");
        ReturnToMainMenu();
    }

    /// <summary>
    /// Loads by scene name, which must be in the build's scene list.
    /// </summary>
    private static void ReturnToMainMenu()
    {
        SceneManager.LoadScene("MainMenu");
    }
}
