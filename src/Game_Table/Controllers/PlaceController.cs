/*
 * Hands out finishing places in order as the player or the bots finish, counting up from
 * LastPlace. When the player finishes, they take the current place and the game ends at once. When
 * a bot finishes, it takes the current place, and once the counter reaches 5 the player is given
 * place 5 and the game ends.
 */
using Game_Table.Bots;
using Game_Table.Player;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DB.SendGameData;
using UnityEngine;

namespace Game_Table.Controllers
{
    public class PlaceController : MonoBehaviour
    {
        [SerializeField] private List<BotPlayer> botPlayers;
        /// <summary>
        /// Static, so it is shared by all instances and outlives this component.
        /// </summary>
        public static int LastPlace = 1;
        public static Action<int> OnPlayerWon;

        private Task PlayerWin(int currentTurn, bool isPlayer)
        {
            if (isPlayer)
            {
                PlayerDeck.PlayerPlace = LastPlace;
                OnPlayerWon?.Invoke(LastPlace);

                if (LastPlace < 5)
                {
                    LastPlace++;
                }

                GameController.IsGameEnded = true;
            }
            else
            {
                // currentTurn is used directly as the index into botPlayers.
                botPlayers[currentTurn].BotPlace = LastPlace;

                if (LastPlace < 5)
                {
                    LastPlace++;
                }

                // For example, with LastPlace at 4 the bot gets 4, the counter becomes 5, and the
                // player is placed 5th.
                if (LastPlace == 5)
                {
                    PlayerDeck.PlayerPlace = LastPlace;
                    OnPlayerWon?.Invoke(LastPlace);
                    GameController.IsGameEnded = true;
                }
            }

            // Returns a completed Task to match the event signature; nothing is awaited.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Pairing += here with -= in OnDisable keeps a disabled controller from being called.
        /// </summary>
        private void OnEnable()
        {
            CheckBotDeck.OnEnemyWon += PlayerWin;
            CheckPlayerDeck.OnPlayerWon += PlayerWin;
        }

        private void OnDisable()
        {
            CheckBotDeck.OnEnemyWon -= PlayerWin;
            CheckPlayerDeck.OnPlayerWon -= PlayerWin;
        }
    }
}
