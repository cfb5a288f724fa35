/*
 * Runs the local player's deck check: it compares adjacent card dates, plays timed animations, and
 * then settles the turn. DeckReady is the entry point. It disables the card colliders and finds
 * the first pair of cards that are out of order. On success it applies Shtukovina coil effects and
 * then advances the turn. On failure it runs MoveToDiscarded, which wipes the deck. In network
 * modes the outcome goes to the local NetworkPlayerState server RPCs, and in bot mode to
 * TurnController or the OnPlayerWon event. Update reads the shared _isChecking flag and deck size
 * every frame to decide which buttons to show.
 */
using System;
using System.Threading.Tasks;
using Game_Table.Bots;
using Game_Table.Cards;
using Game_Table.Cards.Shtukovins;
using Game_Table.Controllers;
using Game_Table.Deck;
using Game_Table.Enums;
using UnityEngine;

namespace Game_Table.Player
{
    public class CheckPlayerDeck : MonoBehaviour
    {
        private const string PrimaryPlayerDeckObjectName = "PlayerDeck";

        [SerializeField] PlayerDeck playerDeck;
        [SerializeField] GameObject deckReadyButton;
        [SerializeField] GameObject checkDeckButton;
        [SerializeField] DeckState deckState;
        [SerializeField] GameObject discarded;

        /// <summary>
        /// Set by the chronology scan in DeckReady and read only within that call to pick the
        /// success or failure branch.
        /// </summary>
        private bool _isIncorrectChronology;
        // True from a check's start until its turn is resolved; Update hides both buttons meanwhile.
        private bool _isChecking;
        private Coroutine _moveCoroutine;
        private BoxCollider2D[] _playerCards;
        public GameObject FirstIncorrectCard { get; private set; }
        public GameObject SecondIncorrectCard { get; private set; }

        /// <summary>
        /// Static events, so listeners hear every CheckPlayerDeck instance, but Awake leaves only
        /// the primary deck object enabled.
        /// </summary>
        public static Action OnPlayerDeckChecked;
        public static Action OnPlayerDeckReady;
        /// <summary>
        /// In bot mode it is invoked with (0, true) after an unchecked ready succeeds.
        /// </summary>
        public static Func<int, bool, Task> OnPlayerWon;
        public static Action OnDeckDestroyed;
        
        private bool IsPrimaryPlayerDeckObject =>
            string.Equals(gameObject.name, PrimaryPlayerDeckObjectName, StringComparison.Ordinal);

        /// <summary>
        /// Anything other than Bots counts as a network game, so every online mode routes turn
        /// results through the server RPCs instead of TurnController.
        /// </summary>
        private static bool IsNetworkGame => GameModeConfig.Mode != GameMode.Bots;

        /// <summary>
        /// Any copy of this component on an object not named exactly "PlayerDeck" (ordinal match)
        /// disables itself. That stops its Update from driving the buttons.
        /// </summary>
        private void Awake()
        {
            if (IsPrimaryPlayerDeckObject)
                return;

            enabled = false;
            Debug.LogWarning($"{nameof(CheckPlayerDeck)} on '{gameObject.name}' is disabled. Only '{PrimaryPlayerDeckObjectName}' should control player deck checks.");
        }
        
        /// <summary>
        /// async void, so callers cannot await it. The catch clears _isChecking and logs the error,
        /// so a thrown exception does not leave the buttons hidden. isChecked selects the check
        /// path (next turn on success) or the ready path (victory request on success).
        /// </summary>
        public async void DeckReady(bool isChecked)
        {
            try
            {
                // Runs only on the local player's turn. Returning here leaves _isChecking and the
                // colliders untouched.
                if (!IsPlayerTurn())
                    return;

                _isChecking = true;
                // Only bot mode stops the local timer. Network turns are timed elsewhere.
                if (!IsNetworkGame)
                    TurnController.Instance?.StopCurrentTurnTimer();

                var cards = playerDeck.PlayerCurrentDeck;
                // Disabling every child collider blocks card interaction during the animations.
                // The success path re-enables them, and the failure path destroys their objects.
                var playerCards = playerDeck.GetComponentsInChildren<BoxCollider2D>();
                foreach (var collider in playerCards)
                    collider.enabled = false;

                _isIncorrectChronology = false;
                // Compares each adjacent pair up to CheckNonNull-1. With 4 cards it tests 0-1, 1-2
                // and 2-3, skipping any index the deck marks as chronology-ignored. Equal dates
                // pass, and the scan stops at the first descending pair, recording its two spawned
                // card objects.
                for (int i = 0; i < playerDeck.CheckNonNull - 1; i++)
                {
                    if (playerDeck.IsChronologyIgnoredAt(i))
                        continue;
                    if (cards[i].Date > cards[i + 1].Date)
                    {
                        FirstIncorrectCard = playerDeck.GetSpawnedCards()[i];
                        SecondIncorrectCard = playerDeck.GetSpawnedCards()[i + 1];
                        _isIncorrectChronology = true;
                        break;
                    }
                }

                if (playerDeck.GetSpawnedCards() == null)
                    return;

                if (isChecked)
                    OnPlayerDeckChecked?.Invoke();
                else
                    OnPlayerDeckReady?.Invoke();

                // Any network mode tells the server to show the check animation before the result
                // branch runs.
                if (IsNetworkGame)
                {
                    var networkPlayerState = FindLocalNetworkPlayerState();
                    if (networkPlayerState != null)
                        networkPlayerState.NotifyDeckCheckAnimationServerRpc();
                }

                if (!_isIncorrectChronology)
                {
                    if (isChecked)
                    {
                        // Waits 800 ms per card, so 5 cards give 4000 ms before the second
                        // OnPlayerDeckChecked and another 4000 ms before the coil effects.
                        await Task.Delay(playerDeck.CheckNonNull * 800);
                        OnPlayerDeckChecked?.Invoke();
                        await Task.Delay(playerDeck.CheckNonNull * 800);

                        await ApplyShtukovinaEffectsAfterSuccessfulCheck();

                        // Включаем обратно после полного окончания эффектов Shtukovin на карточках.
                        foreach (var collider in playerCards)
                        {
                            if (collider)
                                collider.enabled = true;
                        }

                        // The turn advances only after the coil effects finish and the colliders
                        // are back on.
                        if (IsNetworkGame)
                        {
                            var networkPlayerState = FindLocalNetworkPlayerState();
                            if (networkPlayerState != null)
                                networkPlayerState.RequestSuccessfulDeckCheckServerRpc();
                        }
                        else
                        {
                            TurnController.Instance.NextTurn();
                        }
                    }
                    else
                    {
                        // A correct ready deck waits 800 ms per card and then claims victory,
                        // through the server or through OnPlayerWon.
                        await Task.Delay(playerDeck.CheckNonNull * 800);
                        if (IsNetworkGame)
                        {
                            var networkPlayerState = FindLocalNetworkPlayerState();
                            if (networkPlayerState != null)
                                networkPlayerState.RequestPlayerVictoryServerRpc();
                        }
                        else
                        {
                            OnPlayerWon?.Invoke(0, true);
                        }
                    }

                    // Cleared here only for the two correct outcomes. The failure branch clears it
                    // either after the server request or at the end of MoveToDiscarded.
                    _isChecking = false;
                }
                else
                {
                    // Failure waits 800 ms for each pair compared plus 3000 ms. With 5 cards that
                    // is 4 × 800 + 3000 = 6200 ms.
                    await Task.Delay((playerDeck.CheckNonNull - 1) * 800 + 3000);

                    if (IsNetworkGame)
                    {
                        // In network mode this only shows the discard pile and leaves the deck
                        // teardown to the server's failed-check handling.
                        SetDiscardedActive(true);
                        var networkPlayerState = FindLocalNetworkPlayerState();
                        if (networkPlayerState != null)
                            networkPlayerState.RequestFailedDeckCheckServerRpc();
                        _isChecking = false;
                    }
                    else
                    {
                        // Stops any running deck animation so two coroutines never move the
                        // transform at once.
                        if (_moveCoroutine != null)
                            StopCoroutine(_moveCoroutine);

                        _moveCoroutine = StartCoroutine(MoveToDiscarded(0.3f));
                    }
                }
            }
            catch (Exception e)
            {
                _isChecking = false;
                Debug.LogError(e);
            }
        }
        
        /// <summary>
        /// Slides the deck 938 units up over the given duration, then empties it for good.
        /// </summary>
        private System.Collections.IEnumerator MoveToDiscarded(float duration)
        {
            // Colliders are collected before the slide because their game objects are destroyed
            // after it.
            var playerCards = playerDeck.GetComponentsInChildren<BoxCollider2D>();

            Vector3 startPosition = playerDeck.transform.position;
            Vector3 targetPosition = new Vector3(
                playerDeck.transform.position.x, 
                startPosition.y + 938f, 
                playerDeck.transform.position.z);

            float elapsed = 0f;
            var spawnedCards = playerDeck.GetSpawnedCards();

            while (elapsed < duration)
            {
                playerDeck.transform.position = Vector3.Lerp(startPosition, targetPosition, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Only non-null slots of the current deck are added to the shared discarded list.
            foreach (var card in playerDeck.PlayerCurrentDeck)
            {
                if (card != null)
                    DiscardedController.DiscardedCards.Add(card);
            }

            foreach (var card in playerCards)
                Destroy(card.gameObject);

            discarded.SetActive(true);
            spawnedCards.Clear();
            playerDeck.CheckNonNull = 0;
            // Resets the deck to a new seven-slot array with a zero count, and its transform
            // returns to the stored start position.
            playerDeck.PlayerCurrentDeck = new Card[7];
            playerDeck.transform.position = playerDeck.PlayerDeckStartPosition;
            playerDeck.ClearPlacedResistors();
            playerDeck.GetComponent<ShtukovinsPlayerDeck>()?.DiscardForFailedCheck();
            // Marks the deck as dead and raises OnDeckDestroyed before the card-taken trigger.
            // _isChecking stays set until here, so the buttons stay hidden for the whole slide.
            deckState.IsDeckAlive = false;
            OnDeckDestroyed?.Invoke();
            _isChecking = false;
            playerDeck.CardTakenTrigger();
        }

        /// <summary>
        /// Recomputed every frame, so the buttons follow turn changes and deck size with no
        /// explicit refresh calls.
        /// </summary>
        void Update()
        {
            var isPlayerTurn = IsPlayerTurn();
            // Checking needs at least three cards and is hidden when the count equals
            // PlayerDeck.CanAdd, where the ready button takes over; a forced card take also hides
            // it. Both stay hidden while a check runs.
            checkDeckButton.SetActive(isPlayerTurn && !_isChecking && !ShtukovinaEffects.ForcePlayerTakeCard && playerDeck.CheckNonNull >= 3
                                                    && playerDeck.CheckNonNull != PlayerDeck.CanAdd);
            // Shown once the count reaches PlayerDeck.CanAdd. A forced card take does not hide
            // this button.
            deckReadyButton.SetActive(isPlayerTurn && !_isChecking &&
                                      playerDeck.CheckNonNull >= PlayerDeck.CanAdd);
        }
        
        public void SetDiscardedActive(bool isActive)
        {
            if (discarded != null)
                discarded.SetActive(isActive);
        }
        
        /// <summary>
        /// Stops the deck animation and clears check state and both incorrect-card references. It
        /// also hides both buttons and the discard pile, checking each reference for null.
        /// </summary>
        public void ResetToInitialState()
        {
            if (_moveCoroutine != null)
                StopCoroutine(_moveCoroutine);

            _isIncorrectChronology = false;
            _isChecking = false;
            FirstIncorrectCard = null;
            SecondIncorrectCard = null;

            if (deckReadyButton != null)
                deckReadyButton.SetActive(false);

            if (checkDeckButton != null)
                checkDeckButton.SetActive(false);

            SetDiscardedActive(false);
        }
        
        /// <summary>
        /// Falls back to the deck's own position when no discard object is assigned.
        /// </summary>
        public Vector3 GetDiscardedPosition()
        {
            if (!discarded)
                return playerDeck.transform.position;

            return discarded.transform.position;
        }
        
        /// <summary>
        /// Replays only the slide to the discard pile. Card data is untouched, and any running deck
        /// animation is cancelled first.
        /// </summary>
        public void PlayDiscardAnimationOnly(float duration = 0.3f)
        {
            if (_moveCoroutine != null)
                StopCoroutine(_moveCoroutine);

            _moveCoroutine = StartCoroutine(AnimateDeckToDiscardedOnly(duration));
        }
        
        /// <summary>
        /// Shows the discard pile, slides the deck up 938 units, and then snaps it back to where it
        /// started.
        /// </summary>
        private System.Collections.IEnumerator AnimateDeckToDiscardedOnly(float duration)
        {
            SetDiscardedActive(true);

            Vector3 startPosition = playerDeck.transform.position;
            Vector3 targetPosition = new Vector3(
                playerDeck.transform.position.x,
                startPosition.y + 938f,
                playerDeck.transform.position.z);

            float elapsed = 0f;

            while (elapsed < duration)
            {
                playerDeck.transform.position = Vector3.Lerp(startPosition, targetPosition, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }

            playerDeck.transform.position = startPosition;
            _moveCoroutine = null;
        }

        /// <summary>
        /// Returns the NetworkPlayerState owned by the local client, or null, which every caller
        /// checks for.
        /// </summary>
        private static NetworkPlayerState FindLocalNetworkPlayerState()
        {
            return NetworkPlayerState.FindLocalOwnedState();
        }

        /// <summary>
        /// In network modes the local state must exist and hold the turn, and the match must have
        /// started. In bot mode TurnController must exist and report TurnOwner.Player.
        /// </summary>
        private bool IsPlayerTurn()
        {
            if (IsNetworkGame)
            {
                var networkPlayerState = FindLocalNetworkPlayerState();
                return networkPlayerState != null &&
                       networkPlayerState.IsCurrentTurn &&
                       NetworkGameState.Instance != null &&
                       NetworkGameState.Instance.IsMatchStarted;
            }

            return TurnController.Instance != null && TurnController.GetCurrentTurn() == TurnOwner.Player;
        }

        /// <summary>
        /// Runs after a successful check. An active Tesla coil takes priority and makes every bot
        /// discard all its cards. Otherwise an active inductor coil makes each bot discard one
        /// random card. Either coil forces the player to take a card, and the bots are animated one
        /// after another.
        /// </summary>
        private async Task ApplyShtukovinaEffectsAfterSuccessfulCheck()
        {
            var shtukovinsDeck = playerDeck.GetComponent<ShtukovinsPlayerDeck>();
            if (!shtukovinsDeck)
                return;

            if (shtukovinsDeck.HasActiveTeslaCoil())
            {
                ShtukovinaEffects.RequirePlayerTakeCard();
                discarded.SetActive(true);

                var bots = FindObjectsByType<BotPlayer>(FindObjectsSortMode.None);
                foreach (var bot in bots)
                    await bot.AnimateDiscardAllCards(discarded);

                return;
            }

            if (shtukovinsDeck.HasActiveInductorCoil())
            {
                ShtukovinaEffects.RequirePlayerTakeCard();
                discarded.SetActive(true);

                var bots = FindObjectsByType<BotPlayer>(FindObjectsSortMode.None);
                foreach (var bot in bots)
                    await bot.AnimateDiscardRandomCard(discarded);
            }
        }
    }
}
