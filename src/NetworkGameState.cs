using System.Collections.Generic;
using System.Linq;
using Game_Table.Deck;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// The table's shared state in an online room, an in-scene network object. Everyone sees whether the
/// match has started, how many players are seated (in a match, how many it started with) and whose
/// turn it is; the server alone keeps the draw pile and the discards, as event ids.
/// </summary>
public class NetworkGameState : NetworkBehaviour
{
    public static NetworkGameState Instance { get; private set; }

    public NetworkVariable<bool> MatchStarted = new();
    public NetworkVariable<int> PlayerCount = new();
    public NetworkVariable<int> CurrentTurnSeat = new(-1);

    private readonly List<int> _drawPile = new();
    private readonly List<int> _discards = new();
    private readonly HashSet<NetworkPlayerState> _pendingPicks = new();
    private int _nextPlace = 1;
    private static bool _isTableRefreshPending;

    public bool IsMatchStarted => MatchStarted.Value;
    public int ConnectedPlayerCount => PlayerCount.Value;
    public bool IsWaitingForPicks => _pendingPicks.Count > 0;

    /// <summary>
    /// The seated players in seat order. Objects being destroyed stay findable until the end of the
    /// frame, so the table is refreshed on the frame after a change.
    /// </summary>
    private static List<NetworkPlayerState> Players => FindObjectsByType<NetworkPlayerState>(FindObjectsSortMode.None)
        .Where(player => player.IsSpawned && player.SeatIndex.Value >= 0)
        .OrderBy(player => player.SeatIndex.Value)
        .ToList();

    private void Awake()
    {
        Instance = this;
    }

    public override void OnNetworkSpawn()
    {
        MatchStarted.OnValueChanged += (_, _) => RequestTableRefresh();
        PlayerCount.OnValueChanged += (_, _) => RequestTableRefresh();
        if (IsServer)
        {
            NetworkManager.OnClientDisconnectCallback += _ => HandlePlayerLeft();
        }

        RequestTableRefresh();
    }

    public static void RequestTableRefresh() => _isTableRefreshPending = true;

    private void Update()
    {
        if (!_isTableRefreshPending)
        {
            return;
        }

        _isTableRefreshPending = false;
        var tableView = FindFirstObjectByType<MultiplayerTableView>();
        if (tableView != null)
        {
            tableView.RefreshLobbyUiState();
        }
    }

    // ---- server ----

    /// <summary>A player who joins the lobby takes the next seat; one who joins a running match only watches.</summary>
    public void Seat(NetworkPlayerState player)
    {
        if (!IsMatchStarted)
        {
            player.SeatIndex.Value = Players.Count(other => other != player);
            PlayerCount.Value = Players.Count;
        }
    }

    private void HandlePlayerLeft()
    {
        var players = Players.Where(player => player).ToList();
        if (!IsMatchStarted)
        {
            // Seats are renumbered in joining order, so they stay 0 to n-1.
            for (var i = 0; i < players.Count; i++)
            {
                players[i].SeatIndex.Value = i;
            }

            PlayerCount.Value = players.Count;
            return;
        }

        var wasWaitingForPicks = _pendingPicks.Count > 0;
        _pendingPicks.RemoveWhere(player => !players.Contains(player));
        var unplaced = players.Where(player => player.FinishingPlace.Value == 0).ToList();
        if (unplaced.Count == 1)
        {
            unplaced[0].FinishingPlace.Value = _nextPlace++;
        }

        if (players.All(player => player.SeatIndex.Value != CurrentTurnSeat.Value) || wasWaitingForPicks && _pendingPicks.Count == 0)
        {
            AdvanceTurn();
        }
    }

    /// <summary>When every seated player is ready, and there are two or more, the match starts with a fresh pile.</summary>
    public void TryStartMatch()
    {
        var players = Players;
        if (IsMatchStarted || players.Count < 2 || players.Any(player => !player.IsLobbyReady.Value))
        {
            return;
        }

        _drawPile.Clear();
        _drawPile.AddRange(Deck.CreateDeck().Select(card => card.Id));
        _discards.Clear();
        _pendingPicks.Clear();
        _nextPlace = 1;
        MatchStarted.Value = true;
        CurrentTurnSeat.Value = 0;
    }

    /// <summary>Deals the top card, refilling the pile from the shuffled discards when it is empty.</summary>
    public bool Deal(NetworkPlayerState player)
    {
        if (_drawPile.Count == 0)
        {
            for (var i = _discards.Count - 1; i > 0; i--)
            {
                var j = Random.Range(0, i + 1);
                (_discards[i], _discards[j]) = (_discards[j], _discards[i]);
            }

            _drawPile.AddRange(_discards);
            _discards.Clear();
        }

        if (_drawPile.Count == 0)
        {
            return false;
        }

        player.Hand.Add(_drawPile[0]);
        _drawPile.RemoveAt(0);
        return true;
    }

    public void Discard(IEnumerable<int> cardIds) => _discards.AddRange(cardIds);

    /// <summary>The turn passes to the next seat whose player has no place yet.</summary>
    public void AdvanceTurn()
    {
        var seats = Players.Where(player => player.FinishingPlace.Value == 0).Select(player => player.SeatIndex.Value).ToList();
        CurrentTurnSeat.Value = seats.Count == 0 ? -1 : seats.FirstOrDefault(seat => seat > CurrentTurnSeat.Value, seats[0]);
    }

    /// <summary>The next place; when one player is left without a place, they take the last.</summary>
    public void AssignPlace(NetworkPlayerState player)
    {
        player.FinishingPlace.Value = _nextPlace++;
        var unplaced = Players.Where(other => other.FinishingPlace.Value == 0).ToList();
        if (unplaced.Count == 1)
        {
            unplaced[0].FinishingPlace.Value = _nextPlace++;
        }
    }

    public List<NetworkPlayerState> Opponents(NetworkPlayerState player) =>
        Players.Where(other => other != player && other.FinishingPlace.Value == 0).ToList();

    /// <summary>Each opponent with cards picks one to discard; the turn passes once all have picked.</summary>
    public void BeginPicks(NetworkPlayerState checker)
    {
        _pendingPicks.Clear();
        foreach (var opponent in Opponents(checker).Where(opponent => opponent.Hand.Count > 0))
        {
            _pendingPicks.Add(opponent);
            opponent.ChooseDiscardClientRpc(new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = new[] { opponent.OwnerClientId } }
            });
        }

        if (_pendingPicks.Count == 0)
        {
            AdvanceTurn();
        }
    }

    public void PickDone(NetworkPlayerState picker)
    {
        if (_pendingPicks.Remove(picker) && _pendingPicks.Count == 0)
        {
            AdvanceTurn();
        }
    }
}
