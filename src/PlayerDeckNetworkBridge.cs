/*
 * Forwards draw requests raised by the scene's player deck to the server, but only from the
 * locally owned player state. Awake finds the state and the deck and subscribes, and OnDestroy
 * unsubscribes.
 */
using Game_Table.Player;
using UnityEngine;

public class PlayerDeckNetworkBridge : MonoBehaviour
{
    private PlayerDeck playerDeck;
    [SerializeField] NetworkPlayerState networkPlayerState;

    private void Awake()
    {
        if (networkPlayerState == null)
            networkPlayerState = GetComponent<NetworkPlayerState>();

        if (playerDeck == null)
            playerDeck = FindFirstObjectByType<PlayerDeck>(FindObjectsInactive.Exclude);

        // Without a deck nothing is subscribed, so this bridge stays inert.
        if (playerDeck == null)
        {
            Debug.LogWarning("PlayerDeckNetworkBridge: Player Deck not found in scene.");
            return;
        }

        playerDeck.OnNetworkDrawRequested += OnDrawRequested;
    }

    private void OnDestroy()
    {
        if (playerDeck != null)
            playerDeck.OnNetworkDrawRequested -= OnDrawRequested;
    }

    private void OnDrawRequested()
    {
        // If several bridges hear the same deck event, the ownership check keeps all but the local
        // one silent.
        if (networkPlayerState != null && networkPlayerState == NetworkPlayerState.FindLocalOwnedState())
            networkPlayerState.RequestTakeCardServerRpc();
    }
}
