/*
 * Manages the local player's hand as a seven-slot Card array paired with a list of spawned card
 * GameObjects kept in the same order. In bot games a click on the draw pile takes the top card
 * from the shared deck list, spawns a card view, lets ResistorPlacementController lay out the
 * hand, and passes the turn. In network games a click only raises OnNetworkDrawRequested, and the
 * resulting hand arrives later through SyncHandFromNetwork or ReplaceHand. Drags raised through
 * CardMovement.OnCardMoved swap two slots and animate both objects. Discards go through
 * TryRemoveCard or TryRemoveLastCards, record the removed Card data in
 * DiscardedController.DiscardedCards, and may first wait for the player to pick a card through a
 * TaskCompletionSource or a network callback.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Game_Table.Cards;
using Game_Table.Cards.Shtukovins;
using Game_Table.Controllers;
using Game_Table.Deck;
using Game_Table.Enums;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace Game_Table.Player
{
    public class PlayerDeck : MonoBehaviour
    {
        /// <summary>
        /// Compared case-sensitively against the GameObject name. Only an object with exactly this
        /// name subscribes to draw and move events; any other instance disables itself in Awake.
        /// </summary>
        private const string PrimaryPlayerDeckObjectName = "PlayerDeck";

        /// <summary>
        /// Filled from index 0 using the count of non-null entries, and every removal rebuilds it
        /// compacted, so occupied slots are expected to be contiguous at the front.
        /// </summary>
        public Card[] PlayerCurrentDeck { get; set; } = new Card[7];

        [SerializeField] private Deck.Deck deck;
        [SerializeField] private Sprite arrow;
        [SerializeField] private Sprite square;
        [SerializeField] private DeckState deckState;
        [SerializeField] private CheckPlayerDeck checkPlayerDeck;
        [SerializeField] private RuntimeAnimatorController animController;
        [SerializeField] private CardView cardPrefab;

        /// <summary>
        /// Number of held cards just before a draw. CardTaken uses it as the slot for the new card
        /// and ReceivedCard as the flip-timer multiplier.
        /// </summary>
        private int _cardsAdded;
        /// <summary>
        /// _moveCoroutine keeps only the most recent reflow animation, while the other two hold the
        /// pair of animations started by a card swap.
        /// </summary>
        private Coroutine _moveCoroutine,
            _card1Routine,
            _card2Routine;
        private Vector3 _cardLocalScale;
        /// <summary>
        /// Parallel to PlayerCurrentDeck by index. It can hold null placeholders from
        /// RefreshSpawnedCards and destroyed objects, which is why most readers filter with Unity's
        /// implicit bool check.
        /// </summary>
        private readonly List<GameObject> _spawnedCards = new();
        private ResistorPlacementController _resistorPlacementController;
        private ShowInvalidCards _showInvalidCards;
        private Canvas Canvas => GetComponentInChildren<Canvas>();
        /// <summary>
        /// Colliders under the draw pile; SetDeckInteractionEnabled toggles them to allow or block
        /// clicks on the deck.
        /// </summary>
        private BoxCollider2D[] DeckCards => deck.GetComponentsInChildren<BoxCollider2D>();
        public Vector3 PlayerDeckStartPosition { get; private set; }
        /// <summary>
        /// Hand size cap for local draws. With no extra cards from ShtukovinaEffects this is 5, so
        /// a sixth draw is refused even though the array has 7 slots.
        /// </summary>
        public static int CanAdd => 5 + ShtukovinaEffects.AdditionalCardsToAssemble;
        public int CardCount => PlayerCurrentDeck.Count(card => card != null);
        /// <summary>
        /// Held-card count kept by hand rather than computed. ReceivedCard reads it to spot an
        /// empty hand, and WaitForDiscardSelectionAsync reads it to skip waiting when nothing can
        /// be discarded.
        /// </summary>
        public int CheckNonNull { get; set; }
        public List<GameObject> GetSpawnedCards() => _spawnedCards;
        public void CardTakenTrigger() => CardTaken();

        public static int? PlayerPlace;
        /// <summary>
        /// Completed with true by TryHandlePendingDiscardSelection. It is cancelled when the
        /// component is disabled, when the deck is reset, or when a new wait replaces it.
        /// </summary>
        private TaskCompletionSource<bool> _pendingDiscardSelection;
        /// <summary>
        /// One-shot callback for network discards. When set, it takes priority over the local
        /// pending selection.
        /// </summary>
        private System.Action<GameObject> _pendingNetworkDiscardSelection;
        public System.Action OnNetworkDrawRequested;

        private bool IsPrimaryPlayerDeckObject =>
            string.Equals(gameObject.name, PrimaryPlayerDeckObjectName, System.StringComparison.Ordinal);
        /// <summary>
        /// Every mode except Bots counts as networked.
        /// </summary>
        private static bool IsNetworkGame => GameModeConfig.Mode != GameMode.Bots;

        private void Awake()
        {
            // Disabling in Awake stops OnEnable from running on non-primary copies; OnEnable and
            // OnDisable repeat the name check as a second guard.
            if (IsPrimaryPlayerDeckObject)
            {
                return;
            }

            enabled = false;
            Debug.LogWarning(
                $"PlayerDeck on '{gameObject.name}' is disabled. Only 'PlayerDeck' should control player card draws.");
        }

        private void OnEnable()
        {
            if (!IsPrimaryPlayerDeckObject)
            {
                return;
            }

            // These are static events, so they must be removed in OnDisable. Otherwise a disabled
            // or destroyed deck would keep receiving callbacks.
            Deck.Deck.OnCardClicked += CardTaken;
            CardMovement.OnCardMoved += ChangePlayerDeck;
            // Turn changes toggle deck interaction only in bot mode. The TurnController instance
            // is checked once, at enable time.
            if (!IsNetworkGame && TurnController.Instance)
            {
                TurnController.Instance.OnTurnChanged += OnTurnChanged;
            }
        }

        private void OnDisable()
        {
            if (!IsPrimaryPlayerDeckObject)
            {
                return;
            }

            Deck.Deck.OnCardClicked -= CardTaken;
            CardMovement.OnCardMoved -= ChangePlayerDeck;
            // Cancelling lets any code awaiting the discard task finish with a cancellation
            // instead of waiting forever.
            _pendingDiscardSelection?.TrySetCanceled();
            _pendingDiscardSelection = null;
            if (!IsNetworkGame && TurnController.Instance)
            {
                TurnController.Instance.OnTurnChanged -= OnTurnChanged;
            }
        }

        private void OnTurnChanged(TurnOwner currentTurn)
        {
            // On the player's turn the draw-pile colliders are enabled; on any other turn owner
            // they are disabled.
            TakePlayerAction(currentTurn == TurnOwner.Player);
        }

        private void TakePlayerAction(bool isPlayerTurn)
        {
            SetDeckInteractionEnabled(isPlayerTurn);
        }

        /// <summary>
        /// Runs on a deck click or through CardTakenTrigger. A draw that passes every check ends by
        /// passing the turn, while every early return leaves the turn unchanged.
        /// </summary>
        private void CardTaken()
        {
            if (IsNetworkGame)
            {
                // Network draws are only forwarded while the network manager is listening and the
                // match has started. The hand itself changes later, when the new hand comes back
                // through SyncHandFromNetwork.
                if (NetworkManager.Singleton == null ||
                    !NetworkManager.Singleton.IsListening ||
                    NetworkGameState.Instance == null ||
                    !NetworkGameState.Instance.IsMatchStarted)
                {
                    return;
                }

                OnNetworkDrawRequested?.Invoke();
                return;
            }

            if (DB.SendGameData.GameController.IsGameEnded)
            {
                return;
            }

            // Counting non-null slots gives both the hand size and the next free slot. For
            // example, cards in slots 0 to 2 give 3, so the new card goes into slot 3.
            _cardsAdded = 0;
            foreach (var card in PlayerCurrentDeck)
            {
                if (card != null) _cardsAdded++;
            }

            // Refuses the draw when the hand is at the CanAdd cap or the pile is empty.
            if (_cardsAdded >= CanAdd || Deck.Deck.DeckList.Count <= 0)
            {
                return;
            }

            // Index 0 is the top of the pile. After removing it, the pile's face sprite shows the
            // new top card, or nothing when the pile is empty.
            var cardOnBack = Deck.Deck.DeckList[0];
            PlayerCurrentDeck[_cardsAdded] = cardOnBack;
            Deck.Deck.DeckList.RemoveAt(0);
            if (deck.firstCard != null)
            {
                deck.firstCard.sprite = Deck.Deck.DeckList.Count > 0 ? Deck.Deck.DeckList[0].FrontImage : null;
            }

            // Zeroing first makes the empty-hand check in ReceivedCard depend only on the
            // deck-alive flag. CheckNonNullPlayerDeck then recounts from the array.
            CheckNonNull = 0;
            ReceivedCard(cardOnBack);
            ShtukovinaEffects.ClearPlayerTakeCardRequirement();
            RefreshSpawnedCards();
            _resistorPlacementController?.TrimToCardCount(CardCount);
            CheckNonNullPlayerDeck();

            TurnController.Instance.NextTurn();
        }

        private void ChangePlayerDeck(Card card, GameObject movedCard)
        {
            // card is the card at the drop target and movedCard is the dragged object. Both are
            // located in the array with IndexOf, and either one missing aborts the swap.
            var movedCardData = movedCard.GetComponent<CardMovement>()?.CardData;

            if (card == null || movedCardData == null)
            {
                Debug.LogWarning("Одна из карт пуста (card или movedCardData). Пропуск изменения.");
                return;
            }

            // Find the indices of both cards
            var cardIndex1 = System.Array.IndexOf(PlayerCurrentDeck, card);
            var cardIndex2 = System.Array.IndexOf(PlayerCurrentDeck, movedCardData);

            if (cardIndex1 == -1 || cardIndex2 == -1)
            {
                Debug.LogWarning($"Карта не найдена в _playerDeck: cardIndex1={cardIndex1}, cardIndex2={cardIndex2}");
                return;
            }

            // Swap the cards in PlayerDeck array
            var tempCard = PlayerCurrentDeck[cardIndex1];
            PlayerCurrentDeck[cardIndex1] = PlayerCurrentDeck[cardIndex2];
            PlayerCurrentDeck[cardIndex2] = tempCard;

            // The same indices are used for the object list, which relies on RefreshSpawnedCards
            // having kept it in array order.
            var obj1 = _spawnedCards[cardIndex1];
            var obj2 = _spawnedCards[cardIndex2];

            if (!obj1 || !obj2)
            {
                Debug.LogWarning("Один из объектов карты не найден в _spawnedCards.");
                return;
            }

            var cardMovement1 = obj1.GetComponent<CardMovement>();
            var cardMovement2 = obj2.GetComponent<CardMovement>();
            var flipCard1 = obj1.GetComponentInChildren<FlipCard>();
            var flipCard2 = obj2.GetComponentInChildren<FlipCard>();

            // Any earlier swap animation is stopped first, so at most one coroutine per role
            // drives a card's position.
            if (_card1Routine != null)
            {
                StopCoroutine(_card1Routine);
            }
            // Each object glides over 0.3 seconds to the other's StartPosition. The StartPositions
            // are then exchanged so that a later drag release returns each card to its new slot,
            // and the flip timers follow the cards.
            _card1Routine = StartCoroutine(MoveToPlayerDeck(obj1.transform, cardMovement2.StartPosition, 0.3f));
            if (_card2Routine != null)
            {
                StopCoroutine(_card2Routine);
            }
            _card2Routine = StartCoroutine(MoveToPlayerDeck(obj2.transform, cardMovement1.StartPosition, 0.3f));
            (cardMovement1.StartPosition, cardMovement2.StartPosition) =
                (cardMovement2.StartPosition, cardMovement1.StartPosition);

            (flipCard1.Timer, flipCard2.Timer) = (flipCard2.Timer, flipCard1.Timer);

            // Re-sorts the object list to match the swapped array, then updates the placement
            // controller's gaps.
            RefreshSpawnedCards();
            _resistorPlacementController?.RefreshSpaces();
        }

        /// <summary>
        /// Spawns the view at the pile's face position with timer _cardsAdded * 800, so a fourth
        /// card (_cardsAdded 3) starts at 2400. UpdateFlipTimers then reassigns timers by list
        /// index, and ReflowSpawnedCards animates every card into its slot.
        /// </summary>
        private void ReceivedCard(Card card)
        {
            if (CheckNonNull == 0 && !deckState.IsDeckAlive)
            {
                deckState.IsDeckAlive = true;
            }

            var receivedCard = CreateCardView(card, deck.firstCardPosition, _cardsAdded * 800);
            if (receivedCard == null)
            {
                return;
            }

            _spawnedCards.Add(receivedCard.gameObject);
            _resistorPlacementController?.RegisterCard(receivedCard.gameObject);
            UpdateFlipTimers();
            ReflowSpawnedCards();
        }

        /// <summary>
        /// Rebuilds the object list in array order by matching card Id and taking the first match;
        /// empty slots get a null placeholder. For example, 4 cards in 7 slots yield 4 objects and
        /// 3 nulls.
        /// </summary>
        private void RefreshSpawnedCards()
        {
            var orderedCards = new List<GameObject>();

            foreach (var deckCard in PlayerCurrentDeck)
            {
                if (deckCard == null)
                {
                    orderedCards.Add(null);
                    continue;
                }

                var spawnedCard = _spawnedCards.FirstOrDefault(obj =>
                    obj && obj.TryGetComponent<CardMovement>(out var movement) &&
                    movement.CardData != null && movement.CardData.Id == deckCard.Id);
                if (spawnedCard != null)
                {
                    orderedCards.Add(spawnedCard);
                }
            }

            // If any held card has no matching object, the count falls short of the array length
            // and the existing list is kept unchanged.
            if (orderedCards.Count != PlayerCurrentDeck.Length)
            {
                return;
            }

            _spawnedCards.Clear();
            _spawnedCards.AddRange(orderedCards);
            UpdateFlipTimers();
        }

        /// <summary>
        /// Moves the object by linear interpolation over the given seconds, then snaps to the exact
        /// target. cardMovement.StartPosition is updated only when the animation runs to the end,
        /// so a stopped coroutine leaves the old drag-return point.
        /// </summary>
        private static IEnumerator MoveToPlayerDeck(Transform objTransform, Vector3 targetPosition, float duration,
            CardMovement cardMovement = null)
        {
            var startPosition = objTransform.position;
            var elapsedTime = 0f;
            while (elapsedTime < duration)
            {
                objTransform.position = Vector3.Lerp(startPosition, targetPosition, elapsedTime / duration);
                elapsedTime += Time.deltaTime;
                yield return null;
            }

            objTransform.position = targetPosition;
            if (cardMovement)
            {
                cardMovement.StartPosition = targetPosition;
            }
        }

        private void Start()
        {
            // Falls back to unit scale when the pile has no face image.
            _cardLocalScale = deck.firstCard != null ? deck.firstCard.transform.localScale : Vector3.one;
            PlayerDeckStartPosition = transform.position;
            _showInvalidCards = GetComponent<ShowInvalidCards>();
            _resistorPlacementController = GetComponent<ResistorPlacementController>();
            // Adds a ResistorPlacementController when none is attached, so layout calls after
            // Start have a controller to work with.
            if (!_resistorPlacementController)
            {
                _resistorPlacementController = gameObject.AddComponent<ResistorPlacementController>();
            }
        }

        /// <summary>
        /// Adds to the current value without resetting it, so the caller must zero CheckNonNull
        /// first, as CardTaken does.
        /// </summary>
        private void CheckNonNullPlayerDeck()
        {
            foreach (var card in PlayerCurrentDeck)
            {
                if (card != null) CheckNonNull++;
            }
        }

        /// <summary>
        /// Assigns each object a timer of its list index times 800, counting null placeholders. For
        /// example, the third entry gets 1600.
        /// </summary>
        private void UpdateFlipTimers()
        {
            for (var i = 0; i < _spawnedCards.Count; i++)
            {
                var cardObject = _spawnedCards[i];
                if (!cardObject)
                {
                    continue;
                }

                var flipCard = cardObject.GetComponentInChildren<FlipCard>();
                if (flipCard)
                {
                    flipCard.Timer = i * 800;
                }
            }
        }

        /// <summary>
        /// Discards the last count cards from the end of the hand, or changes nothing and returns
        /// false when count is not positive or fewer cards or live objects exist than requested.
        /// The last card is paired with the last live object, which assumes both compacted lists
        /// are in the same order. For example, with 5 cards and count 2, slots 4 and 3 go to the
        /// discard pile and 3 cards remain.
        /// </summary>
        public bool TryRemoveLastCards(int count)
        {
            if (count <= 0)
            {
                return false;
            }

            var currentCards = PlayerCurrentDeck.Where(card => card != null).ToList();
            var spawnedCards = _spawnedCards.Where(card => card).ToList();
            if (currentCards.Count < count || spawnedCards.Count < count)
            {
                return false;
            }

            for (var i = 0; i < count; i++)
            {
                var index = currentCards.Count - 1;
                DiscardedController.DiscardedCards.Add(currentCards[index]);
                currentCards.RemoveAt(index);

                var cardObject = spawnedCards[index];
                spawnedCards.RemoveAt(index);
                _resistorPlacementController?.UnregisterCard(cardObject);
                Destroy(cardObject);
            }

            // A fresh array is filled from the front, keeping occupied slots contiguous.
            PlayerCurrentDeck = new Card[7];
            for (var i = 0; i < currentCards.Count; i++)
            {
                PlayerCurrentDeck[i] = currentCards[i];
            }

            _spawnedCards.Clear();
            _spawnedCards.AddRange(spawnedCards);
            CheckNonNull = currentCards.Count;
            _resistorPlacementController?.TrimToCardCount(currentCards.Count);
            ReflowSpawnedCards();
            UpdateFlipTimers();
            return true;
        }

        /// <summary>
        /// The object's position among live objects is used as the index into the non-null cards,
        /// so removing the second live object removes the second card. Returns false with no change
        /// when the object is missing, has no card data, or is not in this hand.
        /// </summary>
        public bool TryRemoveCard(GameObject cardObject)
        {
            if (!cardObject)
            {
                return false;
            }

            var movement = cardObject.GetComponent<CardMovement>();
            if (!movement || movement.CardData == null)
            {
                return false;
            }

            var spawnedCards = _spawnedCards.Where(card => card).ToList();
            var index = spawnedCards.IndexOf(cardObject);
            if (index < 0)
            {
                return false;
            }

            DiscardedController.DiscardedCards.Add(movement.CardData);
            _resistorPlacementController?.UnregisterCard(cardObject);
            Destroy(cardObject);
            _spawnedCards.Remove(cardObject);

            var currentCards = PlayerCurrentDeck.Where(card => card != null).ToList();
            currentCards.RemoveAt(index);
            PlayerCurrentDeck = new Card[7];
            for (var i = 0; i < currentCards.Count; i++)
            {
                PlayerCurrentDeck[i] = currentCards[i];
            }

            CheckNonNull = currentCards.Count;
            // The controller learns which index was removed before it is trimmed to the new card
            // count.
            _resistorPlacementController?.HandleCardRemoved(index);
            _resistorPlacementController?.TrimToCardCount(currentCards.Count);
            ReflowSpawnedCards();
            UpdateFlipTimers();
            return true;
        }

        /// <summary>
        /// Targets come from the placement controller by index and total count; without a
        /// controller every card goes to the deck's start position. Only the last coroutine started
        /// is kept for stopping on the next reflow.
        /// </summary>
        public void ReflowSpawnedCards()
        {
            if (_moveCoroutine != null)
            {
                StopCoroutine(_moveCoroutine);
            }

            var orderedCards = GetOrderedSpawnedCards();
            for (var i = 0; i < orderedCards.Count; i++)
            {
                var cardObject = orderedCards[i];
                if (!cardObject)
                {
                    continue;
                }

                var targetPosition = _resistorPlacementController
                    ? _resistorPlacementController.GetCardPosition(i, orderedCards.Count)
                    : PlayerDeckStartPosition;
                var movement = cardObject.GetComponent<CardMovement>();
                _moveCoroutine = StartCoroutine(MoveToPlayerDeck(cardObject.transform, targetPosition,
                    0.3f, movement));
            }

            _resistorPlacementController?.RefreshSpaces();
        }

        /// <summary>
        /// Incoming cards are cleaned of nulls and capped at 7. Exactly one card appended after
        /// matching Ids is shown as a normal draw; anything else rebuilds the hand. For example,
        /// local A,B with incoming A,B,C appends C, while incoming A,C is a full replace.
        /// </summary>
        public void SyncHandFromNetwork(IReadOnlyList<Card> cards)
        {
            var incomingCards = (cards ?? System.Array.Empty<Card>()).Where(card => card != null)
                .Take(PlayerCurrentDeck.Length).ToList();
            var currentCards = PlayerCurrentDeck.Where(card => card != null).ToList();

            if (IsSimpleAppend(currentCards, incomingCards))
            {
                var addedCard = incomingCards[^1];
                // The slot right after the existing cards, matching the last incoming card.
                PlayerCurrentDeck[currentCards.Count] = addedCard;
                // Counted after ReceivedCard, which marks the pile alive when the hand was empty.
                ReceivedCard(addedCard);
                CheckNonNull = incomingCards.Count;
                ShtukovinaEffects.ClearPlayerTakeCardRequirement();
                RefreshSpawnedCards();
                _resistorPlacementController?.TrimToCardCount(CheckNonNull);
                return;
            }

            ReplaceHand(incomingCards);
        }

        /// <summary>
        /// Stops all animations, destroys every card object, and clears placed resistors before
        /// spawning fresh views. New views appear directly at their slot positions, with no reflow
        /// animation.
        /// </summary>
        public void ReplaceHand(IReadOnlyList<Card> cards)
        {
            if (_moveCoroutine != null)
            {
                StopCoroutine(_moveCoroutine);
            }

            if (_card1Routine != null)
            {
                StopCoroutine(_card1Routine);
            }
            if (_card2Routine != null)
            {
                StopCoroutine(_card2Routine);
            }

            foreach (var cardObject in _spawnedCards.Where(card => card).ToList())
            {
                _resistorPlacementController?.UnregisterCard(cardObject);
                Destroy(cardObject);
            }

            _spawnedCards.Clear();
            ClearPlacedResistors();
            PlayerCurrentDeck = new Card[7];
            CheckNonNull = 0;

            var incomingCards = (cards ?? System.Array.Empty<Card>()).Where(card => card != null)
                .Take(PlayerCurrentDeck.Length).ToList();

            for (var i = 0; i < incomingCards.Count; i++)
            {
                var spawnPosition = _resistorPlacementController
                    ? _resistorPlacementController.GetCardPosition(i, incomingCards.Count)
                    : PlayerDeckStartPosition;
                // Staggers flip timers by slot, as UpdateFlipTimers does.
                var cardView = CreateCardView(incomingCards[i], spawnPosition, i * 800);
                if (!cardView)
                {
                    continue;
                }

                // Setting StartPosition sends a later drag release back to this slot.
                cardView.cardMovement.StartPosition = spawnPosition;
                _spawnedCards.Add(cardView.gameObject);

                PlayerCurrentDeck[i] = incomingCards[i];
                _resistorPlacementController?.RegisterCard(cardView.gameObject);
            }

            CheckNonNull = incomingCards.Count;
            UpdateFlipTimers();
            _resistorPlacementController?.TrimToCardCount(CheckNonNull);
            _resistorPlacementController?.RefreshSpaces();
        }

        /// <summary>
        /// Returns true when the click was used for a discard selection. The network callback is
        /// cleared before it is called, so the callback can set a new one. In the local case a
        /// failed removal still consumes the click but keeps the wait open for another try.
        /// </summary>
        public bool TryHandlePendingDiscardSelection(GameObject cardObject)
        {
            if (_pendingNetworkDiscardSelection != null && cardObject != null)
            {
                var selectionCallback = _pendingNetworkDiscardSelection;
                _pendingNetworkDiscardSelection = null;
                selectionCallback(cardObject);
                return true;
            }

            if (_pendingDiscardSelection == null || cardObject == null)
            {
                return false;
            }

            if (!TryRemoveCard(cardObject))
            {
                return true;
            }

            _pendingDiscardSelection.TrySetResult(true);
            _pendingDiscardSelection = null;
            return true;
        }

        /// <summary>
        /// Finishes at once when the hand is empty. A wait already in progress is cancelled before
        /// the new one starts.
        /// </summary>
        public Task WaitForDiscardSelectionAsync()
        {
            if (CheckNonNull <= 0)
            {
                return Task.CompletedTask;
            }

            _pendingDiscardSelection?.TrySetCanceled();
            _pendingDiscardSelection = new TaskCompletionSource<bool>();
            return _pendingDiscardSelection.Task;
        }

        /// <summary>
        /// Records every live card's data as discarded, then destroys the objects and clears the
        /// hand and placed resistors.
        /// </summary>
        public void DiscardAllCards()
        {
            var cards = _spawnedCards.Where(card => card).ToList();
            foreach (var cardObject in cards)
            {
                if (cardObject.TryGetComponent<CardMovement>(out var movement) && movement.CardData != null)
                {
                    DiscardedController.DiscardedCards.Add(movement.CardData);
                }

                _resistorPlacementController?.UnregisterCard(cardObject);
                Destroy(cardObject);
            }

            _spawnedCards.Clear();
            PlayerCurrentDeck = new Card[7];
            CheckNonNull = 0;
            ClearPlacedResistors();
        }

        /// <summary>
        /// Returns a new list of live objects in hand order, with placeholders and destroyed
        /// objects left out.
        /// </summary>
        public IReadOnlyList<GameObject> GetOrderedSpawnedCards()
        {
            return _spawnedCards.Where(spawnedCard => spawnedCard).ToList();
        }

        public bool IsChronologyIgnoredAt(int gapIndex)
        {
            // False when there is no placement controller; otherwise true when that gap holds a
            // placed resistor.
            return _resistorPlacementController && _resistorPlacementController.IsGapOccupied(gapIndex);
        }

        public ResistorPlacementController GetResistorPlacementController()
        {
            return _resistorPlacementController;
        }

        public void ClearPlacedResistors()
        {
            _resistorPlacementController?.ClearAll();
        }

        /// <summary>
        /// Returns the deck to its pre-game state: animations stopped, both kinds of pending
        /// selection dropped, hand cleared without recording discards, and the pile marked not
        /// alive.
        /// </summary>
        public void ResetToInitialState()
        {
            if (_moveCoroutine != null)
            {
                StopCoroutine(_moveCoroutine);
            }

            if (_card1Routine != null)
            {
                StopCoroutine(_card1Routine);
            }
            if (_card2Routine != null)
            {
                StopCoroutine(_card2Routine);
            }

            _pendingDiscardSelection?.TrySetCanceled();
            _pendingDiscardSelection = null;
            _pendingNetworkDiscardSelection = null;
            ClearVisualHandOnly();
            PlayerCurrentDeck = new Card[7];
            CheckNonNull = 0;
            if (deckState != null)
            {
                // The next card received into an empty hand sets this flag back to true in
                // ReceivedCard.
                deckState.IsDeckAlive = false;
            }
            ShtukovinaEffects.ClearPlayerTakeCardRequirement();
        }

        public void SetDeckInteractionEnabled(bool isEnabled)
        {
            foreach (var deckCard in DeckCards)
            {
                deckCard.enabled = isEnabled;
            }
        }

        /// <summary>
        /// Image clones fly to the target while the real cards are destroyed at once. Unlike
        /// DiscardAllCards, this records nothing in the discard list.
        /// </summary>
        public void AnimateDiscardAllCardsTo(Vector3 targetPosition, float duration = 0.35f)
        {
            var cards = _spawnedCards.Where(card => card).ToList();
            foreach (var cardObject in cards)
            {
                var clone = CreateDiscardClone(cardObject);
                if (clone != null)
                {
                    StartCoroutine(AnimateDiscardClone(clone.transform, targetPosition, duration));
                }
            }

            ClearVisualHandOnly();
        }

        /// <summary>
        /// Clears objects, array, count and placement state without adding anything to the discard
        /// pile.
        /// </summary>
        public void ClearVisualHandOnly()
        {
            var cards = _spawnedCards.Where(card => card).ToList();
            foreach (var cardObject in cards)
            {
                _resistorPlacementController?.UnregisterCard(cardObject);
                Destroy(cardObject);
            }

            _spawnedCards.Clear();
            PlayerCurrentDeck = new Card[7];
            CheckNonNull = 0;
            ClearPlacedResistors();
            _resistorPlacementController?.TrimToCardCount(0);
            _resistorPlacementController?.RefreshSpaces();
        }

        /// <summary>
        /// True only when the incoming list is one longer and every existing card matches by Id at
        /// the same index; a null on either side counts as a mismatch.
        /// </summary>
        private static bool IsSimpleAppend(IReadOnlyList<Card> currentCards, IReadOnlyList<Card> incomingCards)
        {
            if (incomingCards.Count != currentCards.Count + 1)
            {
                return false;
            }

            for (var i = 0; i < currentCards.Count; i++)
            {
                if (currentCards[i] == null || incomingCards[i] == null || currentCards[i].Id != incomingCards[i].Id)
                {
                    return false;
                }
            }

            return true;
        }

        public void BeginNetworkDiscardSelection(System.Action<GameObject> onCardSelected)
        {
            _pendingNetworkDiscardSelection = onCardSelected;
        }

        public void CancelNetworkDiscardSelection()
        {
            _pendingNetworkDiscardSelection = null;
        }

        /// <summary>
        /// Returns null when the object is gone, has no CardMovement, or carries no card data.
        /// </summary>
        public int? GetCardId(GameObject cardObject)
        {
            if (!cardObject || !cardObject.TryGetComponent<CardMovement>(out var movement) || movement.CardData == null)
            {
                return null;
            }

            return movement.CardData.Id;
        }

        public bool AnimateDiscardCardTo(GameObject cardObject, Vector3 targetPosition, float duration = 0.35f)
        {
            if (!cardObject)
            {
                return false;
            }

            // The clone is made before removal because TryRemoveCard destroys the source. If
            // removal fails the clone is destroyed too, and false is returned.
            var clone = CreateDiscardClone(cardObject);
            var removed = TryRemoveCard(cardObject);
            if (!removed)
            {
                if (clone)
                {
                    Destroy(clone);
                }

                return false;
            }

            if (clone != null)
            {
                StartCoroutine(AnimateDiscardClone(clone.transform, targetPosition, duration));
            }

            return true;
        }

        /// <summary>
        /// Builds an image-only copy of a card on the root canvas, drawn last so it sits on top.
        /// raycastTarget is off so the copy does not catch clicks. Returns null when the source has
        /// no sprite or no canvas is found.
        /// </summary>
        private GameObject CreateDiscardClone(GameObject sourceCardObject)
        {
            if (!sourceCardObject)
            {
                return null;
            }

            var sourceImage = sourceCardObject.GetComponent<UnityEngine.UI.Image>();
            var sourceRect = sourceCardObject.GetComponent<RectTransform>();
            if (!sourceImage || !sourceImage.sprite)
            {
                return null;
            }

            // Uses the root of the active child canvas first, then searches inactive children as
            // well.
            var targetCanvas = Canvas ? Canvas.rootCanvas : GetComponentInChildren<Canvas>(true)?.rootCanvas;
            if (!targetCanvas)
            {
                return null;
            }

            var cloneObject = new GameObject("Discard Clone",
                typeof(RectTransform),
                typeof(UnityEngine.UI.Image));
            var cloneRect = cloneObject.GetComponent<RectTransform>();
            cloneRect.SetParent(targetCanvas.transform, false);
            cloneRect.position = sourceCardObject.transform.position;
            cloneRect.rotation = sourceCardObject.transform.rotation;

            if (sourceRect != null)
            {
                cloneRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, sourceRect.rect.width);
                cloneRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, sourceRect.rect.height);

                var canvasScale = targetCanvas.transform.lossyScale;
                // Dividing the source's world scale by the canvas's world scale gives a local
                // scale with the same on-screen size. For example, source 0.5 on a canvas at 0.25
                // gives 2; a zero canvas axis falls back to 1.
                cloneRect.localScale = new Vector3(
                    canvasScale.x != 0f ? sourceRect.lossyScale.x / canvasScale.x : 1f,
                    canvasScale.y != 0f ? sourceRect.lossyScale.y / canvasScale.y : 1f,
                    1f);
            }
            else
            {
                // Without a RectTransform, the deck's standard card size is used and the world
                // scale is copied directly as local scale.
                cloneRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Deck.Deck.CardVisualSize.x);
                cloneRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Deck.Deck.CardVisualSize.y);
                cloneRect.localScale = sourceCardObject.transform.lossyScale;
            }

            cloneObject.transform.SetAsLastSibling();
            var image = cloneObject.GetComponent<UnityEngine.UI.Image>();
            image.sprite = sourceImage.sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            return cloneObject;
        }

        /// <summary>
        /// Linear move to the target over the given seconds, then the clone is destroyed, so each
        /// clone lives only for its animation.
        /// </summary>
        private static IEnumerator AnimateDiscardClone(Transform cloneTransform, Vector3 targetPosition, float duration)
        {
            var startPosition = cloneTransform.position;
            var elapsed = 0f;
            while (elapsed < duration)
            {
                cloneTransform.position = Vector3.Lerp(startPosition, targetPosition, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }

            cloneTransform.position = targetPosition;
            if (cloneTransform)
            {
                Destroy(cloneTransform.gameObject);
            }
        }

        private CardView CreateCardView(Card card, Vector3 startPosition, int flipTimer)
        {
            var targetCanvas = Canvas ? Canvas : GetComponentInChildren<Canvas>(true);
            // The serialized prefab wins; otherwise the prefab is loaded from Resources.
            var prefab = cardPrefab ? cardPrefab : Resources.Load<CardView>("Player Card");
            if (!targetCanvas || !prefab || card == null)
            {
                Debug.LogError("PlayerDeck.CreateCardView: missing Canvas, card prefab, or card data.");
                return null;
            }

            var cardView = Instantiate(prefab, targetCanvas.transform);
            // References are resolved before validation. A prefab that still lacks any required
            // part is destroyed and null is returned, so callers must handle null.
            cardView.EnsureReferences();

            deck.ApplyCardSize(cardView.GetComponent<RectTransform>());

            if (!cardView.cardImage || !cardView.cardMovement || !cardView.flipCard ||
                !cardView.eventName || !cardView.eventDate || !cardView.eventDesc)
            {
                Debug.LogError("PlayerDeck.CreateCardView: CardView prefab has missing references.");
                Destroy(cardView.gameObject);
                return null;
            }

            cardView.transform.position = startPosition;
            cardView.cardImage.sprite = card.FrontImage;
            cardView.eventName.text = card.GetEventData().Title;
            cardView.eventDate.text = card.GetEventData().DisplayDate;
            cardView.eventDesc.text = card.GetEventData().Description;

            // Gives the flip and drag components everything they use: this deck, the pile, text
            // fields, deck state, checkers and the starting timer.
            cardView.flipCard.PlayerDeck = this;
            cardView.flipCard.Deck = deck;
            cardView.flipCard.EventName = cardView.eventName;
            cardView.flipCard.EventDate = cardView.eventDate;
            cardView.flipCard.EventDesc = cardView.eventDesc;
            cardView.flipCard.DeckState = deckState;
            cardView.flipCard.CheckPlayerDeck = checkPlayerDeck;
            cardView.flipCard.ShowInvalidCards = _showInvalidCards;
            cardView.flipCard.Timer = flipTimer;

            cardView.cardMovement.PlayerDeck = this;
            cardView.cardMovement.CardData = card;
            cardView.cardMovement.CardImage = cardView.cardImage;
            cardView.cardMovement.MagnifierImage = cardView.magnifierImage;
            cardView.cardMovement.StartPosition = startPosition;

            // Description length picks the font size. Up to 120 characters turns auto-sizing on,
            // 130 gets 16, 200 gets 14 and 300 gets 12. Only the shortest band changes
            // auto-sizing; the others keep the prefab's setting.
            switch (cardView.eventDesc.text.Length)
            {
                case <= 120:
                    cardView.eventDesc.enableAutoSizing = true;
                    break;
                case <= 146:
                    cardView.eventDesc.fontSize = 16;
                    break;
                case <= 212:
                    cardView.eventDesc.fontSize = 14;
                    break;
                default:
                    cardView.eventDesc.fontSize = 12;
                    break;
            }

            return cardView;
        }
    }
}
