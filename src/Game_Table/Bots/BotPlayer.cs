/*
 * Drives one computer hand: when TurnController announces this object's turn, the bot reorders its
 * hand by difficulty, draws the top card of the shared Deck.DeckList with a short fly-in
 * animation, then passes the turn on. When the deck is empty or the hand already holds CanAdd
 * cards, it first awaits OnDeckFulled so a subscriber can judge or empty the hand, then tries the
 * draw again. Hand holds the data and the child renderers in _cards show it slot by slot, so each
 * change to Hand is followed by UpdateCardVisuals. Other controllers discard, replace or reset the
 * hand, and discarded cards go to DiscardedController.DiscardedCards.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Game_Table.Cards;
using Game_Table.Controllers;
using Game_Table.Enums;
using UnityEngine;

using Random = UnityEngine.Random;

namespace Game_Table.Bots
{
    public class BotPlayer : MonoBehaviour
    {
        /// <summary>
        /// ClearTransientWrappers finds the temporary draw sprites by this exact name and destroys
        /// them.
        /// </summary>
        private const string WrapperObjectName = "Wrapper";
        private const float DiscardAnimationDuration = 0.35f;

        [SerializeField] private Deck.Deck deck;
        private TurnOwner _myTurn;

        /// <summary>
        /// Slot renderers collected in Awake; slot i shows Hand[i], so a card past the last slot is
        /// held but not shown.
        /// </summary>
        private SpriteRenderer[] _cards;

        /// <summary>
        /// Handle of the running draw flight, kept so a newer draw or a reset can stop it.
        /// </summary>
        private Coroutine _takeCard;
        private bool _isTakingCard;

        /// <summary>
        /// Receives this bot's turn index ((int)TurnOwner minus one, used by CheckBotDeck to index
        /// its bot list), the live Hand and the slot renderers; with several subscribers only the
        /// last one's task is awaited.
        /// </summary>
        public static System.Func<int, List<Card>, SpriteRenderer[], Task> OnDeckFulled;

        public List<Card> Hand { get; private set; } = new();
        /// <summary>
        /// While set, TakeTurn passes the turn straight on without drawing; ResetToInitialState
        /// clears it.
        /// </summary>
        public int? BotPlace;
        
        string BotName => gameObject.name;

        public int CardCount => Hand.Count;

        public int CanAdd => 5;

        public TurnOwner Owner => _myTurn;

        void Awake()
        {
            ClearTransientWrappers();
            // Also returns a renderer on this object itself if it has one.
            _cards = gameObject.GetComponentsInChildren<SpriteRenderer>();
            EnsureCardColliders();

            // Определяем, какой бот в классе
            if (!System.Enum.TryParse(BotName, out _myTurn))
            {
                Debug.LogWarning($"Имя {BotName} не соответствует TurnOwner.");
                // Fallback: a bot whose name matches no TurnOwner member answers Enemy1's turns.
                _myTurn = TurnOwner.Enemy1;
            }
        }

        void Start()
        {
            // Without a TurnController the bot does not subscribe here and takes no turns.
            if (TurnController.Instance == null)
            {
                return;
            }
            // Removing before adding keeps one subscription, since OnEnable runs before Start and
            // may already have subscribed.
            TurnController.Instance.OnTurnChanged -= OnTurnChanged;
            TurnController.Instance.OnTurnChanged += OnTurnChanged;
        }

        /// <summary>
        /// Start subscribes the first time; a bot enabled again after OnDisable subscribes here.
        /// </summary>
        void OnEnable()
        {
            if (TurnController.Instance != null)
            {
                TurnController.Instance.OnTurnChanged -= OnTurnChanged;
                TurnController.Instance.OnTurnChanged += OnTurnChanged;
            }
        }

        void OnDisable()
        {
            if (TurnController.Instance != null)
            {
                TurnController.Instance.OnTurnChanged -= OnTurnChanged;
            }
            ClearTransientWrappers();
        }

        /// <summary>
        /// Each bot receives each turn change; only the one whose parsed TurnOwner matches acts.
        /// </summary>
        private void OnTurnChanged(TurnOwner current)
        {
            if (current != _myTurn)
            {
                return;
            }
            TakeTurn();
        }

        /// <summary>
        /// async void, so the turn event cannot await or observe errors; they are caught and logged
        /// below.
        /// </summary>
        private async void TakeTurn()
        {
            // Guards against a second turn event arriving while an awaited draw is still running.
            // It returns before the try, so the finally below leaves that draw's flag alone.
            if (_isTakingCard)
            {
                return;
            }

            try
            {
                if (BotPlace != null)
                {
                    TurnController.Instance.NextTurn();
                    return;
                }

                _isTakingCard = true;
                // On Hard this leaves the hand in ascending Date order before OnDeckFulled runs,
                // so CheckBotDeck's chronology test passes for it.
                SortHand();

                // E.g. 3 cards and a non-empty deck draws one; 5 cards or an empty deck goes to
                // the else branch.
                if (Deck.Deck.DeckList.Count > 0 && Hand.Count < CanAdd)
                {
                    await TakeOneCard();
                }
                else
                {
                    if (OnDeckFulled != null)
                    {
                        // The subscriber may empty the hand, so the draw condition is tested again
                        // afterwards.
                        await OnDeckFulled((int)_myTurn - 1, Hand, _cards);
                    }

                    if (Deck.Deck.DeckList.Count > 0 && Hand.Count < CanAdd)
                    {
                        await TakeOneCard();
                    }
                }
                // Завершаем ход
                TurnController.Instance.NextTurn();
            }
            catch (System.Exception e)
            {
                Debug.LogError(e);
            }
            finally
            {
                // Runs on each exit past the guard, including the BotPlace return and exceptions,
                // so a failed draw does not leave the bot ignoring turns.
                _isTakingCard = false;
            }
        }

        /// <summary>
        /// Moves the object toward the target by the fraction elapsed/duration each frame; unlike
        /// AnimateDiscardClone it does not set the exact target after the loop.
        /// </summary>
        private IEnumerator TakeCard(Transform objTransform, Vector3 targetPosition, float duration)
        {
            Vector3 startPosition = objTransform.position;
            var elapsedTime = 0f;

            while (elapsedTime < duration)
            {
                objTransform.position = Vector3.Lerp(startPosition, targetPosition, elapsedTime / duration);
                elapsedTime += Time.deltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// Places the flying card as a child at the deck's top card, two sorting orders above it
        /// and scaled by the deck for that sprite; earlier wrappers are destroyed first.
        /// </summary>
        private GameObject SpawnCard(Card card)
        {
            ClearTransientWrappers();

            GameObject wrapper = new GameObject(WrapperObjectName);
            wrapper.transform.SetParent(transform, false);
            wrapper.transform.position = deck.FirstCardWorldPosition;
            wrapper.transform.rotation = Quaternion.identity;

            var spriteRenderer = wrapper.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = card.FrontImage;
            spriteRenderer.sortingOrder = deck.FirstCardSortingOrder + 2;
            spriteRenderer.transform.localScale = deck.GetSpriteScale(card.FrontImage);

            return wrapper;
        }

        /// <summary>
        /// E.g. 2 cards and 5 slots: slots 0–1 get their sprites and colliders on, slots 2–4 get
        /// sprite null, renderer and collider off; a missing collider is added.
        /// </summary>
        private void UpdateCardVisuals()
        {
            for (int i = 0; i < _cards.Length; i++)
            {
                bool hasCard = i < Hand.Count;

                _cards[i].sprite = hasCard ? Hand[i].FrontImage : null;
                _cards[i].enabled = hasCard;

                // Коллайдер для клика (для бота необязательно, но пусть будет)
                var col = _cards[i].GetComponent<BoxCollider2D>();
                if (!col)
                {
                    col = _cards[i].gameObject.AddComponent<BoxCollider2D>();
                }

                col.enabled = hasCard;
            }
        }
        
        /// <summary>
        /// Раскладка руки бота в зависимости от выбранной сложности.
        /// </summary>
        private void SortHand()
        {
            // Easy orders by a random key per card, Hard by Date ascending, both into a new list;
            // any other difficulty keeps the current order.
            Hand = MainMenu.BotDifficulty.BotDifficulty.CurrentDifficulty switch
            {
                AIStrategy.Easy => Hand.OrderBy(_ => Random.value).ToList(),
                AIStrategy.Hard => Hand.OrderBy(card => card.Date).ToList(),
                _ => Hand
            };
        }

        // Логика добавления карты боту
        private async Task TakeOneCard()
        {
            // 1. Берём карту из колоды
            var card = Deck.Deck.DeckList[0];
            // Removed before the first await, so the shared deck list already lacks this card
            // while the bot waits.
            Deck.Deck.DeckList.RemoveAt(0);

            await Task.Delay(300);

            // 2. Обновляем первую карту колоды в центре
            if (deck.firstCard != null)
            {
                // The centre deck shows the new top card, or nothing once the deck is empty.
                deck.firstCard.sprite = Deck.Deck.DeckList.Count > 0 ? Deck.Deck.DeckList[0].FrontImage : null;
            }

            GameObject spawnedCard = null;
            try
            {
                // 3. Создаём временный объект карты
                spawnedCard = SpawnCard(card);
                if (spawnedCard == null)
                {
                    return;
                }
                // Добавляем карту в список бота
                Hand.Add(card);
                // 4. Если предыдущий корутин всё ещё жив, останавливаем
                if (_takeCard != null)
                {
                    // Only one draw flight runs at a time; an older one stops where it is.
                    StopCoroutine(_takeCard);
                }

                // Запускаем анимацию движения карты от колоды к боту
                _takeCard = StartCoroutine(
                    TakeCard(spawnedCard.transform, gameObject.transform.position, 0.3f)
                );

                // Waits as long as the 0.3 s flight before the slot shows the card.
                await Task.Delay(300);

                // Показываем карту у бота (ставим спрайт)
                int newCardIndex = Hand.IndexOf(card);
                // Sets the new card's slot directly; UpdateCardVisuals then refreshes all slots
                // from Hand.
                _cards[newCardIndex].sprite = spawnedCard.GetComponent<SpriteRenderer>().sprite;
                _cards[newCardIndex].enabled = true;

                UpdateCardVisuals();
            }
            finally
            {
                // Destroys the wrapper on every exit, including exceptions, so no flying card is
                // left on the table.
                if (spawnedCard)
                {
                    Destroy(spawnedCard);
                }
            }
        }

        /// <summary>
        /// Убирает с руки бота последние count карт.
        /// </summary>
        public bool TryRemoveLastCards(int count)
        {
            // Removes nothing unless all count cards can go; e.g. count 3 with 2 cards returns
            // false and leaves the hand as it was.
            if (count <= 0 || Hand.Count < count)
            {
                return false;
            }

            // Удаляем с конца руки
            for (int i = 0; i < count; i++)
            {
                // With 4 cards and count 2, indices 3 then 2 go to the discard list, in that
                // order.
                int lastIndex = Hand.Count - 1;
                DiscardedController.DiscardedCards.Add(Hand[lastIndex]);
                Hand.RemoveAt(lastIndex);
            }

            UpdateCardVisuals();
            return true;
        }

        /// <summary>
        /// Убирает одну карту по индексу и складывает её в DiscardedCards.
        /// </summary>
        public bool TryRemoveCardAt(int index)
        {
            if (index < 0 || index >= Hand.Count)
            {
                return false;
            }

            DiscardedController.DiscardedCards.Add(Hand[index]);
            Hand.RemoveAt(index);
            UpdateCardVisuals();
            return true;
        }

        public List<Card> GetHandSnapshot()
        {
            // Copies the list only; the Card objects are the ones the bot holds.
            return new List<Card>(Hand);
        }

        public IReadOnlyList<SpriteRenderer> GetVisibleCardRenderers()
        {
            // Skips destroyed, disabled and empty slots and returns a new list.
            return _cards
                .Where(card => card && card.enabled && card.sprite)
                .ToList();
        }

        public void SetCardVisualsEnabled(bool isEnabled)
        {
            foreach (SpriteRenderer card in _cards.Where(card => card))
            {
                // Empty slots stay hidden whatever isEnabled is, so enabling shows no blank cards.
                if (!card.sprite)
                {
                    continue;
                }

                card.enabled = isEnabled;
                BoxCollider2D collider = card.GetComponent<BoxCollider2D>();
                if (collider)
                {
                    collider.enabled = isEnabled;
                }
            }
        }

        public void ResetToInitialState()
        {
            // Stops a running draw flight; the awaiting TakeOneCard still destroys its wrapper in
            // its finally.
            if (_takeCard != null)
            {
                StopCoroutine(_takeCard);
            }

            _isTakingCard = false;
            BotPlace = null;
            Hand.Clear();
            UpdateCardVisuals();
            ClearTransientWrappers();
        }

        public void ReplaceHand(IReadOnlyList<Card> cards)
        {
            // A null argument gives an empty hand and null cards are dropped; the result is a new
            // list, so later changes to the caller's list do not reach Hand.
            Hand = cards?.Where(card => card != null).ToList() ?? new List<Card>();
            UpdateCardVisuals();
        }

        /// <summary>
        /// Отбрасывает случайную карту с руки и добавляет ее в DiscardedCards.
        /// </summary>
        public bool DiscardRandomCard()
        {
            if (Hand.Count <= 0)
            {
                return false;
            }

            // Integer Random.Range excludes the maximum, so the index runs from 0 to Count−1.
            int randomIndex = Random.Range(0, Hand.Count);
            return TryRemoveCardAt(randomIndex);
        }

        /// <summary>
        /// Случайный сброс одной карты с визуальной анимацией к цели.
        /// </summary>
        public Task AnimateDiscardRandomCard(GameObject discardedObject)
        {
            if (Hand.Count <= 0)
            {
                return Task.CompletedTask;
            }

            int randomIndex = Random.Range(0, Hand.Count);
            return AnimateDiscardCardAt(randomIndex, discardedObject);
        }

        /// <summary>
        /// Отбрасывает все карты с руки и добавляет их в DiscardedCards.
        /// </summary>
        public void DiscardAllCards()
        {
            // Null entries are not added to the discard list but are still removed by Clear.
            foreach (Card card in Hand.Where(card => card != null))
            {
                DiscardedController.DiscardedCards.Add(card);
            }
            Hand.Clear();
            UpdateCardVisuals();
        }

        /// <summary>
        /// Отбрасывает все карты с визуальной анимацией полёта к цели.
        /// </summary>
        public Task AnimateDiscardAllCards(GameObject discardedObject)
        {
            var tasks = new List<Task>();
            // Last to first: each call removes index i, so indices still to come keep their cards
            // and slots, and each clone is taken before its slot is blanked; e.g. 3 cards go as 2,
            // 1, 0. An empty hand yields an already completed task.
            for (int i = Hand.Count - 1; i >= 0; i--)
            {
                tasks.Add(AnimateDiscardCardAt(i, discardedObject));
            }

            return Task.WhenAll(tasks);
        }

        private void EnsureCardColliders()
        {
            foreach (var card in _cards.Where(card => card))
            {
                // Only slots that show a sprite in Awake get a collider here; UpdateCardVisuals
                // adds the others when needed.
                if (!card.GetComponent<BoxCollider2D>() && card.sprite)
                {
                    card.gameObject.AddComponent<BoxCollider2D>();
                }
            }
        }

        private void ClearTransientWrappers()
        {
            // Unity's Destroy takes effect at the end of the frame, so destroying children inside
            // this loop does not disturb it.
            foreach (Transform child in transform)
            {
                if (child && child.name == WrapperObjectName)
                {
                    Destroy(child.gameObject);
                }
            }
        }

        private Task AnimateDiscardCardAt(int index, GameObject discardedObject)
        {
            if (index < 0 || index >= Hand.Count)
            {
                return Task.CompletedTask;
            }

            // Shows the discard target before the clone flies to it.
            if (discardedObject)
            {
                discardedObject.SetActive(true);
            }

            // A hand index past the slot count has no renderer and so gets no clone.
            SpriteRenderer sourceRenderer = index < _cards.Length ? _cards[index] : null;
            // The clone is made before the card is removed, because UpdateCardVisuals below
            // reassigns this slot's sprite.
            GameObject animationClone = CreateDiscardClone(sourceRenderer);

            // The card is discarded at once; only the visual flight is delayed.
            DiscardedController.DiscardedCards.Add(Hand[index]);
            Hand.RemoveAt(index);
            UpdateCardVisuals();

            if (!animationClone)
            {
                return Task.CompletedTask;
            }

            var completion = new TaskCompletionSource<bool>();
            // With no target the clone stays where it is and is destroyed after the duration.
            StartCoroutine(AnimateDiscardClone(animationClone.transform,
                discardedObject ? discardedObject.transform.position : animationClone.transform.position,
                completion));

            // Completes when AnimateDiscardClone finishes and destroys the clone.
            return completion.Task;
        }

        private GameObject CreateDiscardClone(SpriteRenderer sourceRenderer)
        {
            if (!sourceRenderer || !sourceRenderer.sprite)
            {
                return null;
            }

            // The clone has no parent, so it does not move with the bot.
            var clone = new GameObject("Discard Clone")
            {
                transform =
                {
                    position = sourceRenderer.transform.position,
                    rotation = sourceRenderer.transform.rotation,
                    localScale = deck.GetSpriteScale(sourceRenderer.sprite)
                }
            };

            var spriteRenderer = clone.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = sourceRenderer.sprite;
            spriteRenderer.sortingLayerID = sourceRenderer.sortingLayerID;
            // Ten orders above the slot so it draws over the hand in flight.
            spriteRenderer.sortingOrder = sourceRenderer.sortingOrder + 10;
            spriteRenderer.color = sourceRenderer.color;

            return clone;
        }

        private IEnumerator AnimateDiscardClone(Transform cloneTransform, Vector3 targetPosition, TaskCompletionSource<bool> completion)
        {
            Vector3 startPosition = cloneTransform.position;
            float elapsed = 0f;

            while (elapsed < DiscardAnimationDuration)
            {
                cloneTransform.position = Vector3.Lerp(startPosition, targetPosition, elapsed / DiscardAnimationDuration);
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Sets the exact target, since the loop ends before the fraction reaches 1.
            cloneTransform.position = targetPosition;
            Destroy(cloneTransform.gameObject);
            completion.TrySetResult(true);
        }
    }
}
