/*
 * Times a card game, shows the end screen and reports the results to a web API. Update adds frame
 * time until the game is over. Once the static IsGameEnded flag is true, Update starts a single
 * GameEnded coroutine, which builds a user list from the bots or the networked players, shows the
 * end screen and posts mode, time and users as JSON. BackToMenu resets shared table state before
 * loading the main menu, because static fields survive a scene load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DB.Login;
using Game_Table.Bots;
using Game_Table.Player;
using Game_Table.Controllers;
using Game_Table.Deck;
using Newtonsoft.Json;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public enum GameMode
{
    Bots,
    MultiplayerHost,
    MultiplayerClient,
}

public static class GameModeConfig
{
    /// <summary>
    /// Static; read when a game ends to choose between bot and multiplayer results.
    /// </summary>
    public static GameMode Mode = GameMode.Bots;
    public static Game_Table.Enums.AIStrategy BotDifficulty = Game_Table.Enums.AIStrategy.Easy;
    public static string JoinCode;
}

namespace DB.SendGameData
{
    public class GameController: MonoBehaviour
    {
        [SerializeField] private String apiGameRoute;
        [SerializeField] private List<BotPlayer> botPlayers;
        [SerializeField] private List<GameObject> objectsToHide;
        [SerializeField] private GameObject endGameScreen;
        [SerializeField] private TextMeshProUGUI playerPlace;
        [SerializeField] private TextMeshProUGUI gameTime;
        private float _gameTime;
        /// <summary>
        /// Update polls it every frame, and ResetTableState sets it back to false.
        /// </summary>
        public static bool IsGameEnded {get; set;}
        
        /// <summary>
        /// _isCoroutineStarted stops GameEnded from starting again on every frame while IsGameEnded
        /// stays true; _isGameOver stops the timer and lets ShowEndGameScreen run only once.
        /// </summary>
        private bool _isCoroutineStarted;
        private bool _isGameOver;

        /// <summary>
        /// Only the first call takes effect, and it overwrites _gameTime with the given seconds;
        /// later calls, including the one from GameEnded, are ignored.
        /// </summary>
        public void ShowEndGameScreen(int place, float gameTimeSeconds)
        {
            if (_isGameOver)
            {
                return;
            }

            _isGameOver = true;
            _gameTime = gameTimeSeconds;

            foreach (var o in objectsToHide)
            {
                o.SetActive(false);
            }
            
            playerPlace.text = $"Вы заняли {place} место";
            // Minutes rounded to two places, so 150 seconds gives 2.5.
            gameTime.text = $"Время игры {Math.Round(gameTimeSeconds / 60, 2)} мин";
            endGameScreen.SetActive(true);
        }

        public void BackToMenu()
        {
            ResetStaticValues();
            SceneManager.LoadScene("MainMenu");
        }

        private void ResetStaticValues()
        {
            ResetTableState();
        }

        /// <summary>
        /// Puts shared state back to a fresh game. It clears the end flag, the place and the
        /// discard pile, then resets the Deck, searching inactive objects too, or rebuilds the
        /// static deck list if no Deck exists. It also resets the player deck, the deck checker and
        /// each active bot.
        /// </summary>
        public static void ResetTableState()
        {
            IsGameEnded = false;

            PlayerDeck.PlayerPlace = null;
            PlaceController.LastPlace = 1;
            DiscardedController.DiscardedCards.Clear();

            var deck = Object.FindFirstObjectByType<Deck>(FindObjectsInactive.Include);
            if (deck != null)
            {
                deck.ResetToInitialState();
            }
            else
            {
                Deck.DeckList = Deck.CreateDeck();
            }

            var playerDeck = Object.FindFirstObjectByType<PlayerDeck>(FindObjectsInactive.Include);
            if (playerDeck != null)
            {
                playerDeck.ResetToInitialState();
            }

            var checkPlayerDeck = Object.FindFirstObjectByType<CheckPlayerDeck>(FindObjectsInactive.Include);
            if (checkPlayerDeck != null)
            {
                checkPlayerDeck.ResetToInitialState();
            }

            foreach (var botPlayer in Object.FindObjectsByType<BotPlayer>(FindObjectsSortMode.None))
            {
                if (botPlayer == null)
                {
                    continue;
                }

                botPlayer.ResetToInitialState();
            }
        }

        private IEnumerator GameEnded()
        {
            // Bots mode reports the local user and the bots; both multiplayer modes report the
            // networked players.
            var users = GameModeConfig.Mode == GameMode.Bots
                ? BuildBotUsers()
                : BuildMultiplayerUsers();
            var gameModeId = GameModeConfig.Mode == GameMode.Bots ? 3 : 2;

            var game = new
            {
                mode = gameModeId,
                game_time = _gameTime,
                users
            };

            // A missing place is shown as 0.
            ShowEndGameScreen(PlayerDeck.PlayerPlace ?? 0, _gameTime);

            // Nothing is posted when the list is empty, for example in a bot game with no
            // logged-in user and no bots assigned.
            if (users.Count == 0)
            {
                yield break;
            }
            
            var jsonData = JsonConvert.SerializeObject(game);

            using var request = new UnityWebRequest(apiGameRoute, "POST");
            var bodyRaw = Encoding.UTF8.GetBytes(jsonData);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Unity-Token", "YOUR_UNITY_TOKEN");

            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                print("Server response: " + request.downloadHandler.text);
            }
            else
            {
                Debug.LogError("Server response: " + request.error);
            }
        }

        /// <summary>
        /// The local player is added only when logged in with a positive id. Bots take the fixed
        /// ids in list order, at most four of them, and every rating uses the five-player table
        /// whatever the entry count.
        /// </summary>
        private List<object> BuildBotUsers()
        {
            var users = new List<object>();
            if (HasValidLocalProfile())
            {
                users.Add(new
                {
                    id = LoginController.User.Id,
                    place = PlayerDeck.PlayerPlace,
                    grade = CalculateRating(PlayerDeck.PlayerPlace, 5)
                });
            }

            var botUserIds = new[] { 3, 4, 5, 6 };

            for (var i = 0; i < botPlayers.Count && i < botUserIds.Length; i++)
            {
                users.Add(new
                {
                    id = botUserIds[i],
                    place = botPlayers[i].BotPlace,
                    grade = CalculateRating(botPlayers[i].BotPlace, 5)
                });
            }

            return users;
        }

        /// <summary>
        /// Sorts by finishing place with unfinished players (place 0 or less) last, breaks ties by
        /// seat, then drops anyone without a positive user id. Ratings use the remaining count, so
        /// three players with ids out of four use the three-player table.
        /// </summary>
        private static List<object> BuildMultiplayerUsers()
        {
            var sortedPlayers = Object.FindObjectsByType<NetworkPlayerState>(FindObjectsSortMode.None)
                .Where(playerState => playerState != null)
                .OrderBy(playerState => playerState.FinishingPlace.Value <= 0 ? int.MaxValue : playerState.FinishingPlace.Value)
                .ThenBy(playerState => playerState.SeatIndex.Value)
                .Select(playerState => new
                {
                    PlayerState = playerState,
                    UserId = GetPlayerId(playerState),
                    Place = GetPlayerPlace(playerState)
                })
                .Where(player => player.UserId > 0)
                .ToList();

            var usersCount = sortedPlayers.Count;
            var users = new List<object>(usersCount);

            foreach (var player in sortedPlayers)
            {
                users.Add(new
                {
                    id = player.UserId,
                    place = player.Place,
                    grade = CalculateRating(player.Place, usersCount)
                });
            }

            return users;
        }

        private static bool HasValidLocalProfile()
        {
            return LoginController.User != null && LoginController.User.Id > 0;
        }

        /// <summary>
        /// Prefers the networked id. Only the owner's own state falls back to the logged-in user;
        /// any other player gets 0 and is dropped.
        /// </summary>
        private static int GetPlayerId(NetworkPlayerState playerState)
        {
            if (playerState.UserId.Value > 0)
            {
                return playerState.UserId.Value;
            }

            return playerState.IsOwner && LoginController.User != null ? LoginController.User.Id : 0;
        }

        /// <summary>
        /// An unfinished owner falls back to the local PlayerPlace, which may be null; other
        /// unfinished players get 0.
        /// </summary>
        private static int? GetPlayerPlace(NetworkPlayerState playerState)
        {
            if (playerState.FinishingPlace.Value > 0)
            {
                return playerState.FinishingPlace.Value;
            }

            return playerState.IsOwner ? PlayerDeck.PlayerPlace : 0;
        }

        /// <summary>
        /// Points by place and player count: in a four-player game, places 1 to 4 give 30, 15, -15
        /// and -25. Any unlisted place, including null or 0, gets -25, and player counts outside 2
        /// to 5 give 0.
        /// </summary>
        private static int CalculateRating(int? place, int usersCount)
        {
            return usersCount switch
            {
                2 => place == 1 ? 30 : -25,
                3 => place switch
                {
                    1 => 30,
                    2 => 15,
                    _ => -25
                },
                4 => place switch
                {
                    1 => 30,
                    2 => 15,
                    3 => -15,
                    _ => -25
                },
                5 => place switch
                {
                    1 => 30,
                    2 => 15,
                    3 => 5,
                    4 => -15,
                    _ => -25
                },
                _ => 0
            };
        }

        private void Update()
        {
            if (IsGameEnded)
            {
                if (_isCoroutineStarted)
                {
                    return;
                }

                StartCoroutine(GameEnded());
                _isCoroutineStarted = true;
            }
            else if (!_isGameOver)
            {
                // Time advances only before the end, so the value sent to the server stays fixed
                // once IsGameEnded is set.
                _gameTime += Time.deltaTime;
            }
        }
    }
}
