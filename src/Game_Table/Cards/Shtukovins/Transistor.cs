using System.Threading.Tasks;
using Game_Table.Controllers;
using Game_Table.Player;
using UnityEngine;

namespace Game_Table.Cards.Shtukovins
{
    /// <summary>
    /// Auto-used gadget; after its animation the player discards one hand card of their choice,
    /// and only then does the turn pass.
    /// </summary>
    public class Transistor : IShtukovina
    {
        public string Title => "Транзистор";
        public int Count => 6;
        public string Description => "Срабатывает сразу: выберите одну из своих микросхем и сбросьте её. После этого ход переходит к следующему игроку.";

        public bool AutoUse => true;

        public void Use()
        {
        }

        /// <summary>
        /// async void, started from the auto-use animation; exceptions are only logged. With an empty
        /// hand the wait completes at once and the turn passes.
        /// </summary>
        public static async void StartAfterAutoUse(PlayerDeck playerDeck)
        {
            try
            {
                // Online, the pick is discarded on the server, which then passes the turn.
                if (GameModeConfig.Mode != GameMode.Bots)
                {
                    var localState = NetworkPlayerState.FindLocalOwnedState();
                    if (localState == null)
                    {
                        return;
                    }

                    if (playerDeck.CheckNonNull <= 0)
                    {
                        localState.RequestAdvanceTurnServerRpc();
                        return;
                    }

                    localState.BeginDiscardSelection(localState.DiscardForTransistorServerRpc);
                    return;
                }

                // The click on a hand card completes the wait through
                // PlayerDeck.TryHandlePendingDiscardSelection, which discards the card.
                await playerDeck.WaitForDiscardSelectionAsync();
                playerDeck.GetComponent<CheckPlayerDeck>()?.SetDiscardedActive(true);
                TurnController.Instance?.NextTurn();
            }
            catch (TaskCanceledException)
            {
                // The deck was disabled while waiting; the turn is no longer this player's to pass.
            }
            catch (System.Exception e)
            {
                Debug.LogError(e);
            }
        }
    }
}
