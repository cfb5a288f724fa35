/*
 * Runs the local bot-mode turn loop; in any other GameMode each public entry point returns at
 * once. The first turn goes to the player after a short wait for references. After that, NextTurn
 * cycles the owner, refills an empty draw pile from the discards and calls HandleTurnStarted. Only
 * the player's turn is timed: a 60-second timer starts, and on expiry the player either draws, if
 * allowed, or hands the deck to CheckPlayerDeck. A player with an empty hand is resolved at once
 * in the same way, but with a different flag. _turnToken lets a stale timeout coroutine see that a
 * newer timer has replaced it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game_Table.Cards;
using Game_Table.Deck;
using Game_Table.Enums;
using Game_Table.Player;
using UnityEngine;
using UnityEngine.UI;

namespace Game_Table.Controllers
{
    public class TurnController : MonoBehaviour
    {
        [SerializeField] private GameObject discarded;
        [SerializeField] private Deck.Deck deck;
        [SerializeField] private PlayerDeck playerDeck;
        [SerializeField] private CirculatTimer turnTimer;
        [SerializeField] private CheckPlayerDeck checkPlayerDeck;
        [SerializeField] private GameObject urTurnText;
        /// <summary>
        /// Static and exposed through GetCurrentTurn, so it is shared across instances.
        /// </summary>
        private static TurnOwner _currentTurnOwner;
        private Coroutine _turnTimeoutCoroutine;
        private int _turnToken;

        /// <summary>
        /// Set in Awake; the last instance to wake wins.
        /// </summary>
        public static TurnController Instance { get; private set; }
        public event Action<TurnOwner> OnTurnChanged;

        private const float TurnDuration = 60f;

        private static bool IsNetworkGame => GameModeConfig.Mode != GameMode.Bots;

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            if (IsNetworkGame)
            {
                return;
            }

            StartCoroutine(InitializeLocalTurn());
        }

        private IEnumerator InitializeLocalTurn()
        {
            // Waits at most 30 frames for the references and the deck to exist, then starts the
            // player's turn whether or not they appeared.
            for (var attempt = 0; attempt < 30; attempt++)
            {
                if (playerDeck != null && checkPlayerDeck != null && Deck.Deck.DeckList != null)
                {
                    break;
                }

                yield return null;
            }

            _currentTurnOwner = TurnOwner.Player;
            OnTurnChanged?.Invoke(_currentTurnOwner);
            HandleTurnStarted();
        }

        public void NextTurn()
        {
            if (IsNetworkGame)
            {
                return;
            }

            StopTurnTimer();
            var turnValues = Enum.GetValues(typeof(TurnOwner));
            // Steps to the next TurnOwner value as an integer and wraps to 0 after the last; for
            // values 0..3, 3 becomes 0.
            _currentTurnOwner = (TurnOwner)(((int)_currentTurnOwner + 1) % turnValues.Length);

            // An empty draw pile is refilled from the shuffled discards before the next owner
            // acts; if the discards are empty too, the pile stays empty.
            if (Deck.Deck.DeckList.Count == 0)
            {
                var refreshedDeck = DiscardedController.RefreshDeck();
                if (refreshedDeck.Count > 0)
                {
                    // The discard pile's object is hidden because its cards have moved back into
                    // the deck.
                    discarded.SetActive(false);
                    Deck.Deck.DeckList.AddRange(refreshedDeck);

                    var card = Deck.Deck.DeckList.First();
                    // Re-enables the stack images that Deck.Update hid as the count fell.
                    foreach (var unused in deck.Cards)
                    {
                        unused.enabled = true;
                    }

                    if (deck.firstCard != null)
                    {
                        // Moves the top-card image back to the spot Deck recorded in Start and
                        // shows the new top card's front.
                        deck.firstCard.transform.position = deck.firstCardPosition;
                        deck.firstCard.sprite = card.FrontImage;
                    }
                }
            }

            OnTurnChanged?.Invoke(_currentTurnOwner);
            HandleTurnStarted();
            UpdateTurnIndicator();
        }

        public static TurnOwner GetCurrentTurn()
        {
            return _currentTurnOwner;
        }

        public void StopCurrentTurnTimer()
        {
            StopTurnTimer();
        }

        private void HandleTurnStarted()
        {
            if (IsNetworkGame)
            {
                return;
            }

            // Turns other than the player's are never timed.
            if (_currentTurnOwner != TurnOwner.Player)
            {
                StopTurnTimer();
                UpdateTurnIndicator();
                return;
            }

            if (playerDeck == null || checkPlayerDeck == null)
            {
                StopTurnTimer();
                UpdateTurnIndicator();
                return;
            }

            // An empty hand skips the timer and is resolved straight away.
            if (playerDeck.CardCount == 0)
            {
                AutoResolvePlayerTurn(playerDeck, checkPlayerDeck);
                UpdateTurnIndicator();
                return;
            }

            StartTurnTimer();
            UpdateTurnIndicator();
        }

        private void StartTurnTimer()
        {
            if (turnTimer == null)
            {
                turnTimer = FindFirstObjectByType<CirculatTimer>(FindObjectsInactive.Include);
            }

            if (turnTimer == null)
            {
                return;
            }

            turnTimer.gameObject.SetActive(true);
            turnTimer.StartTimer(TurnDuration);

            if (_turnTimeoutCoroutine != null)
            {
                StopCoroutine(_turnTimeoutCoroutine);
            }

            // Each start increments the token and passes the new value to the coroutine, which
            // compares it with the current token after the wait.
            _turnToken++;
            var currentToken = _turnToken;
            _turnTimeoutCoroutine = StartCoroutine(TurnTimeoutRoutine(currentToken));
        }

        private void StopTurnTimer()
        {
            if (_turnTimeoutCoroutine != null)
            {
                StopCoroutine(_turnTimeoutCoroutine);
                _turnTimeoutCoroutine = null;
            }

            if (turnTimer != null)
            {
                turnTimer.StopTimer();
                turnTimer.gameObject.SetActive(false);
            }
        }

        private void UpdateTurnIndicator()
        {
            if (urTurnText != null)
            {
                urTurnText.SetActive(!IsNetworkGame && _currentTurnOwner == TurnOwner.Player);
            }
        }

        private IEnumerator TurnTimeoutRoutine(int token)
        {
            yield return new WaitForSeconds(TurnDuration);

            // If the timer restarted or the turn passed to someone else during the wait, the token
            // is stale or the owner is wrong, so the routine does nothing.
            if (token != _turnToken || _currentTurnOwner != TurnOwner.Player)
            {
                yield break;
            }

            ResolveTimeoutForPlayer();
        }

        private void ResolveTimeoutForPlayer()
        {
            StopTurnTimer();

            if (playerDeck == null || checkPlayerDeck == null)
            {
                return;
            }

            // Drawing needs a non-empty pile and a hand smaller than PlayerDeck.CanAdd; otherwise
            // CheckPlayerDeck gets DeckReady(false).
            if (CanDrawCard() && playerDeck.CardCount < PlayerDeck.CanAdd)
            {
                playerDeck.CardTakenTrigger();
                return;
            }

            checkPlayerDeck.DeckReady(false);
        }

        private void AutoResolvePlayerTurn(PlayerDeck playerDeck, CheckPlayerDeck checkPlayerDeck)
        {
            StopTurnTimer();

            if (CanDrawCard() && playerDeck.CardCount < PlayerDeck.CanAdd)
            {
                playerDeck.CardTakenTrigger();
                return;
            }

            // Unlike the timeout path, an empty hand that cannot draw passes true.
            checkPlayerDeck.DeckReady(true);
        }

        private static bool CanDrawCard()
        {
            // A null list and an empty list both mean no card can be drawn.
            return Deck.Deck.DeckList != null && Deck.Deck.DeckList.Count > 0;
        }
    }
}
