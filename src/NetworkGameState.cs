using Unity.Netcode;

/// <summary>
/// The table's shared state in an online room: whether the match has started, how many players
/// are connected and whose turn it is.
/// </summary>
public class NetworkGameState : NetworkBehaviour
{
    public static NetworkGameState Instance { get; private set; }

    public NetworkVariable<bool> MatchStarted = new();
    public NetworkVariable<int> PlayerCount = new();
    public NetworkVariable<int> CurrentTurnSeat = new(-1);

    public bool IsMatchStarted => MatchStarted.Value;
    public int ConnectedPlayerCount => PlayerCount.Value;

    private void Awake()
    {
        Instance = this;
    }
}
