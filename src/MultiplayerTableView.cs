/*
 * Runs the lobby part of the multiplayer table: it lights enemy seat indicators for other seated
 * players and manages the local ready button. OnEnable finds the button and its Ready Stroke child
 * if they are unassigned, adds the click listener once, and refreshes the UI. RefreshLobbyUiState
 * reads NetworkGameState and the local NetworkPlayerState, and it calls RefreshPlayerIndicators. A
 * click sends SetLobbyReadyServerRpc and refreshes, and OnDisable removes the listener.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class MultiplayerTableView : MonoBehaviour
{
    private const string ReadyStrokeName = "Ready Stroke";

    [SerializeField] private RemoteEnemyHandView[] enemyViews;
    [SerializeField] private Button readyButton;

    private GameObject _readyStroke;
    /// <summary>
    /// Keeps the click listener from being added twice across enable cycles, or removed when it was
    /// never added.
    /// </summary>
    private bool _isReadyButtonSubscribed;

    private void OnEnable()
    {
        EnsureReadyButtonReferences();
        SubscribeReadyButton();
        RefreshLobbyUiState();
    }

    private void OnDisable()
    {
        UnsubscribeReadyButton();
    }

    public RemoteEnemyHandView GetEnemyViewForRelativeSeat(int relativeSeatIndex)
    {
        // Returns null for a missing array or an index outside it, so callers must check for null.
        if (enemyViews == null || relativeSeatIndex < 0 || relativeSeatIndex >= enemyViews.Length)
        {
            return null;
        }

        return enemyViews[relativeSeatIndex];
    }

    public void RefreshPlayerIndicators()
    {
        var isMatchStarted = NetworkGameState.Instance != null && NetworkGameState.Instance.IsMatchStarted;

        if (enemyViews == null)
        {
            return;
        }

        foreach (var enemyView in enemyViews)
        {
            if (enemyView == null)
            {
                continue;
            }

            // Every view is cleared first, so any early return below leaves all seats shown as
            // disconnected and not ready. This is what happens once the match starts.
            enemyView.SetConnectionState(false);
            enemyView.SetReadyState(false);
        }

        if (isMatchStarted)
        {
            return;
        }

        var localPlayerState = NetworkPlayerState.FindLocalOwnedState();
        if (localPlayerState == null || localPlayerState.SeatIndex.Value < 0)
        {
            return;
        }

        // Players with a negative seat index are left out of both the views and the count.
        var connectedPlayers = FindObjectsByType<NetworkPlayerState>(FindObjectsSortMode.None)
            .Where(playerState => playerState != null && playerState.SeatIndex.Value >= 0)
            .ToArray();

        var connectedPlayerCount = connectedPlayers.Length;
        if (connectedPlayerCount <= 1)
        {
            return;
        }

        foreach (var playerState in connectedPlayers)
        {
            // The local player has no enemy view.
            if (playerState.IsOwner)
            {
                continue;
            }

            // Maps an absolute seat to an enemy view slot, where 0 is the seat right after the
            // local one. The modulus is the seated count, so seats are taken as numbered 0 to
            // count-1. With 4 players and local seat 1, seat 2 gives (2-1-1+4)%4 = 0, seat 3 gives
            // 1, and seat 0 gives 2.
            var relativeSeatIndex =
                (playerState.SeatIndex.Value - localPlayerState.SeatIndex.Value - 1 + connectedPlayerCount) %
                connectedPlayerCount;

            var enemyView = GetEnemyViewForRelativeSeat(relativeSeatIndex);
            if (enemyView == null)
            {
                continue;
            }

            enemyView.SetConnectionState(true);
            enemyView.SetReadyState(playerState.IsLobbyReady.Value);
        }
    }

    public void RefreshLobbyUiState()
    {
        EnsureReadyButtonReferences();
        RefreshPlayerIndicators();

        if (readyButton == null)
        {
            return;
        }

        var gameState = NetworkGameState.Instance;
        var localPlayerState = NetworkPlayerState.FindLocalOwnedState();

        var isMatchStarted = gameState != null && gameState.IsMatchStarted;
        var canStartMatch = gameState != null && gameState.ConnectedPlayerCount > 1;
        var isLocalPlayerReady = localPlayerState != null && localPlayerState.IsLobbyReady.Value;

        readyButton.gameObject.SetActive(!isMatchStarted);
        // The button can be pressed only before the match, with more than one connected player,
        // and while the local player is not yet ready.
        readyButton.interactable = !isMatchStarted && canStartMatch && !isLocalPlayerReady;

        if (_readyStroke != null)
        {
            _readyStroke.SetActive(!isMatchStarted && isLocalPlayerReady);
        }
    }

    private void OnReadyButtonClicked()
    {
        var gameState = NetworkGameState.Instance;
        var localPlayerState = NetworkPlayerState.FindLocalOwnedState();

        // Repeats the conditions that set interactable, so a click is ignored whenever they no
        // longer hold.
        if (gameState == null || localPlayerState == null || gameState.IsMatchStarted || gameState.ConnectedPlayerCount <= 1 || localPlayerState.IsLobbyReady.Value)
        {
            return;
        }

        localPlayerState.SetLobbyReadyServerRpc();
        RefreshLobbyUiState();
    }

    private void EnsureReadyButtonReferences()
    {
        if (readyButton == null)
        {
            // Fallback search, including inactive objects, for a Button named "Button" that has a
            // Ready Stroke descendant. It yields null if no button matches.
            readyButton = FindObjectsByType<Button>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .FirstOrDefault(button =>
                    button != null &&
                    button.name == "Button" &&
                    FindChildByName(button.transform, ReadyStrokeName) != null);
        }

        if (_readyStroke == null && readyButton != null)
        {
            _readyStroke = FindChildByName(readyButton.transform, ReadyStrokeName);
        }
    }

    private void SubscribeReadyButton()
    {
        if (readyButton == null || _isReadyButtonSubscribed)
        {
            return;
        }

        readyButton.onClick.AddListener(OnReadyButtonClicked);
        _isReadyButtonSubscribed = true;
    }

    private void UnsubscribeReadyButton()
    {
        if (readyButton == null || !_isReadyButtonSubscribed)
        {
            return;
        }

        readyButton.onClick.RemoveListener(OnReadyButtonClicked);
        _isReadyButtonSubscribed = false;
    }

    private static GameObject FindChildByName(Transform root, string childName)
    {
        if (root == null)
        {
            return null;
        }

        // Passing true includes inactive children, and the root itself is in the result, so a root
        // named childName is returned.
        var childTransforms = root.GetComponentsInChildren<Transform>(true);
        foreach (var childTransform in childTransforms)
        {
            if (childTransform == null)
            {
                continue;
            }

            if (childTransform.name == childName)
            {
                return childTransform.gameObject;
            }
        }

        return null;
    }
}
