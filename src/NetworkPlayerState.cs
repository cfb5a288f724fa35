using System.Linq;
using DB.Login;
using DB.SendGameData;
using Game_Table.Player;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// One player's state in an online room, on the player object beside PlayerDeckNetworkBridge. The
/// server decides every change; the hand travels as event ids and becomes Cards through
/// CardCatalog.
/// </summary>
public class NetworkPlayerState : NetworkBehaviour
{
    public NetworkVariable<int> SeatIndex = new(-1);
    public NetworkVariable<int> UserId = new();
    public NetworkVariable<bool> IsLobbyReady = new();
    public NetworkVariable<int> FinishingPlace = new();
    public NetworkVariable<int> ActiveCpuCount = new();
    public NetworkVariable<bool> HasInductorCoil = new();
    public NetworkVariable<bool> HasTeslaCoil = new();
    public NetworkList<int> Hand = new();

    private static NetworkGameState Game => NetworkGameState.Instance;

    public bool IsCurrentTurn => Game != null && Game.IsMatchStarted && SeatIndex.Value >= 0 &&
                                 FinishingPlace.Value == 0 && Game.CurrentTurnSeat.Value == SeatIndex.Value;

    private static PlayerDeck LocalPlayerDeck => GameObject.Find("PlayerDeck")?.GetComponent<PlayerDeck>();

    public static NetworkPlayerState FindLocalOwnedState()
    {
        return FindObjectsByType<NetworkPlayerState>(FindObjectsSortMode.None)
            .FirstOrDefault(playerState => playerState.IsOwner);
    }

    public override void OnNetworkSpawn()
    {
        SeatIndex.OnValueChanged += (_, _) =>
        {
            NetworkGameState.RequestTableRefresh();
            SyncHandView();
        };
        IsLobbyReady.OnValueChanged += (_, _) => NetworkGameState.RequestTableRefresh();
        FinishingPlace.OnValueChanged += (_, place) => HandlePlaceTaken(place);
        Hand.OnListChanged += _ => SyncHandView();

        if (IsServer && Game != null)
        {
            Game.Seat(this);
        }

        if (IsOwner)
        {
            SetUserIdServerRpc(LoginController.User?.Id ?? 0);
        }

        NetworkGameState.RequestTableRefresh();
        SyncHandView();
    }

    public override void OnNetworkDespawn()
    {
        if (!IsOwner)
        {
            EnemyView()?.ReplaceHand(null);
        }

        NetworkGameState.RequestTableRefresh();
    }

    /// <summary>A player's game ends when they get their place.</summary>
    private void HandlePlaceTaken(int place)
    {
        if (!IsOwner || place <= 0)
        {
            return;
        }

        PlayerDeck.PlayerPlace = place;
        GameController.IsGameEnded = true;
    }

    private void SyncHandView()
    {
        var cards = CardCatalog.CreateMany(Hand);
        if (IsOwner)
        {
            var playerDeck = LocalPlayerDeck;
            if (playerDeck != null)
            {
                // The hand keeps the order the player laid it out in; new cards go last.
                var laidOut = playerDeck.PlayerCurrentDeck.Where(card => card != null).Select(card => card.Id).ToList();
                playerDeck.SyncHandFromNetwork(cards.OrderBy(card => laidOut.IndexOf(card.Id) is var i and >= 0 ? i : int.MaxValue).ToList());
            }

            return;
        }

        var enemyView = EnemyView();
        if (enemyView != null)
        {
            enemyView.SyncHand(cards);
        }
    }

    /// <summary>This player's hand on the local screen: seats counted on from the local player's.</summary>
    private RemoteEnemyHandView EnemyView()
    {
        var local = FindLocalOwnedState();
        var count = Game != null ? Game.ConnectedPlayerCount : 0;
        var tableView = FindFirstObjectByType<MultiplayerTableView>();
        if (local == null || tableView == null || local.SeatIndex.Value < 0 || SeatIndex.Value < 0 || count <= 1)
        {
            return null;
        }

        return tableView.GetEnemyViewForRelativeSeat((SeatIndex.Value - local.SeatIndex.Value - 1 + count) % count);
    }

    [ServerRpc]
    private void SetUserIdServerRpc(int userId)
    {
        UserId.Value = userId;
    }

    [ServerRpc]
    public void SetLobbyReadyServerRpc()
    {
        if (Game.IsMatchStarted || SeatIndex.Value < 0)
        {
            return;
        }

        IsLobbyReady.Value = true;
        Game.TryStartMatch();
    }

    /// <summary>Deals a card while the hand is below its limit, as PlayerDeck.CanAdd reckons it, then passes the turn.</summary>
    [ServerRpc]
    public void RequestTakeCardServerRpc()
    {
        if (!IsCurrentTurn || Game.IsWaitingForPicks || Hand.Count >= 5 + Mathf.Min(ActiveCpuCount.Value, 2))
        {
            return;
        }

        if (Game.Deal(this))
        {
            Game.AdvanceTurn();
        }
    }

    [ServerRpc]
    public void RequestAdvanceTurnServerRpc()
    {
        if (IsCurrentTurn && !Game.IsWaitingForPicks)
        {
            Game.AdvanceTurn();
        }
    }

    [ServerRpc]
    public void NotifyDeckCheckAnimationServerRpc()
    {
        PlayDeckCheckClientRpc();
    }

    [ClientRpc]
    private void PlayDeckCheckClientRpc()
    {
        if (!IsOwner)
        {
            EnemyView()?.AnimateDeckCheck();
        }
    }

    /// <summary>
    /// The turn passes after the check's effects: with a Tesla coil in use every opponent discards
    /// all cards; else, with an inductor coil, each picks one card to discard.
    /// </summary>
    [ServerRpc]
    public void RequestSuccessfulDeckCheckServerRpc()
    {
        if (!IsCurrentTurn)
        {
            return;
        }

        if (HasTeslaCoil.Value)
        {
            foreach (var opponent in Game.Opponents(this))
            {
                opponent.HandDiscardedClientRpc(false);
                Game.Discard(opponent.Hand);
                opponent.Hand.Clear();
            }
        }
        else if (HasInductorCoil.Value)
        {
            Game.BeginPicks(this);
            return;
        }

        Game.AdvanceTurn();
    }

    /// <summary>The hand goes to the discards, one new card is dealt, and the turn passes.</summary>
    [ServerRpc]
    public void RequestFailedDeckCheckServerRpc()
    {
        if (!IsCurrentTurn)
        {
            return;
        }

        HandDiscardedClientRpc(true);
        Game.Discard(Hand);
        Hand.Clear();
        Game.Deal(this);
        Game.AdvanceTurn();
    }

    [ServerRpc]
    public void RequestPlayerVictoryServerRpc()
    {
        if (!IsCurrentTurn)
        {
            return;
        }

        Game.AssignPlace(this);
        Game.AdvanceTurn();
    }

    [ServerRpc]
    public void UpdateActiveCpuCountServerRpc(int cpuCount)
    {
        ActiveCpuCount.Value = cpuCount;
    }

    [ServerRpc]
    public void UpdatePersistentShtukovinsServerRpc(bool hasInductorCoil, bool hasTeslaCoil)
    {
        HasInductorCoil.Value = hasInductorCoil;
        HasTeslaCoil.Value = hasTeslaCoil;
    }

    /// <summary>
    /// The owner plays the discard as offline, dropping its gadgets after a failed check; the others
    /// see this player's cards fly to the discard pile.
    /// </summary>
    [ClientRpc]
    private void HandDiscardedClientRpc(bool failedCheck)
    {
        var playerDeck = LocalPlayerDeck;
        var checkPlayerDeck = playerDeck != null ? playerDeck.GetComponent<CheckPlayerDeck>() : null;
        if (checkPlayerDeck == null)
        {
            return;
        }

        checkPlayerDeck.SetDiscardedActive(true);
        if (!IsOwner)
        {
            EnemyView()?.AnimateDiscardAllCardsTo(checkPlayerDeck.GetDiscardedPosition());
        }
        else if (failedCheck)
        {
            checkPlayerDeck.PlayDiscardAnimationOnly();
            playerDeck.GetComponent<ShtukovinsPlayerDeck>()?.DiscardForFailedCheck();
        }
        else
        {
            playerDeck.AnimateDiscardAllCardsTo(checkPlayerDeck.GetDiscardedPosition());
        }
    }

    /// <summary>The owner picks one hand card with a click; it flies to the discard pile and the server discards it.</summary>
    [ClientRpc]
    public void ChooseDiscardClientRpc(ClientRpcParams clientRpcParams = default)
    {
        BeginDiscardSelection(DiscardPickedCardServerRpc);
    }

    /// <summary>The player's next click on a hand card discards it, on the server too.</summary>
    public void BeginDiscardSelection(System.Action<int> sendToServer)
    {
        var playerDeck = LocalPlayerDeck;
        if (playerDeck == null)
        {
            return;
        }

        playerDeck.BeginNetworkDiscardSelection(cardObject =>
        {
            var cardId = playerDeck.GetCardId(cardObject);
            if (cardId == null)
            {
                return;
            }

            playerDeck.AnimateDiscardCardTo(cardObject, playerDeck.GetComponent<CheckPlayerDeck>().GetDiscardedPosition());
            sendToServer(cardId.Value);
        });
    }

    [ServerRpc]
    private void DiscardPickedCardServerRpc(int cardId)
    {
        if (Hand.Remove(cardId))
        {
            Game.Discard(new[] { cardId });
            Game.PickDone(this);
        }
    }

    /// <summary>The Transistor's pick is discarded on the server, which then passes the turn.</summary>
    [ServerRpc]
    public void DiscardForTransistorServerRpc(int cardId)
    {
        if (!IsCurrentTurn)
        {
            return;
        }

        if (Hand.Remove(cardId))
        {
            Game.Discard(new[] { cardId });
        }

        Game.AdvanceTurn();
    }
}
