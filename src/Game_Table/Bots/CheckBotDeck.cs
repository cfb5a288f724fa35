/*
 * Judges a bot's hand when BotPlayer raises OnDeckFulled: cards in non-decreasing Date order
 * report a win through OnEnemyWon, otherwise the bot flies to the discard pile and loses its whole
 * hand. The handler is attached in OnEnable and removed in OnDisable, and the turn index it
 * receives selects the bot in botPlayers.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Game_Table.Controllers;
using Game_Table.Enums;
using UnityEngine;
using UnityEngine.Serialization;
using Card = Game_Table.Cards.Card;

namespace Game_Table.Bots
{
    public class CheckBotDeck : MonoBehaviour
    {
        /// <summary>
        /// Indexed by the turn index from OnDeckFulled, so the list order must follow TurnOwner
        /// values minus one.
        /// </summary>
        [SerializeField][FormerlySerializedAs("botPlayer")] private List<BotPlayer> botPlayers;
        
        [SerializeField] private GameObject discarded;
        
        private TurnOwner _currentTurnOwner;
        private bool _isIncorrectChronology;
        private Coroutine _coroutine;

        public static System.Func<int, bool, Task> OnEnemyWon;

        // Проверяет, что карты в руке идут по возрастанию даты получения
        private async Task CheckDeck(int currentTurn, List<Card> hand, SpriteRenderer[] cards)
        {
            _isIncorrectChronology = false;

            // Compares each adjacent pair; with fewer than two cards the loop does not run and the
            // hand counts as ordered. E.g. dates 1, 3, 2 fail at the pair (3, 2).
            for (var i = 0; i < hand.Count - 1; i++)
            {
                // Если дата предыдущей карты больше даты следующей - нарушение очерёдности
                if (hand[i].Date <= hand[i + 1].Date)
                {
                    continue;
                }

                _isIncorrectChronology = true;
                break;
            }

            if (!_isIncorrectChronology)
            {
                // Not awaited, so the calling turn carries on without waiting for the win handler.
                OnEnemyWon?.Invoke(currentTurn, false);
                return;
            }
            
            if (_coroutine != null)
            {
                StopCoroutine(_coroutine);
            }

            // Only one discard flight runs; an earlier one stops where it is.
            _coroutine = StartCoroutine(MoveToDiscarded(0.3f, currentTurn, hand, cards));

            // 400 ms is longer than the 0.3 s flight, so the pile appears after the flight has had
            // its time.
            await Task.Delay(400);
            
            discarded.SetActive(true);
        }

        // Плавно перемещает бота к позиции сброса и очищает карты
        IEnumerator MoveToDiscarded(float duration, int currentTurn, List<Card> hand, SpriteRenderer[] cards)
        {
            Vector3 startPosition = botPlayers[currentTurn].transform.position;
            Vector3 targetPosition = discarded.transform.position;
            var elapsed = 0f;

            while (elapsed < duration)
            {
                botPlayers[currentTurn].transform.position = Vector3.Lerp(startPosition, targetPosition, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Cards reach the discard list only after the flight; null entries are skipped.
            foreach (Card card in hand.Where(card => card != null))
            {
                DiscardedController.DiscardedCards.Add(card);
            }

            foreach (var cardRenderer in cards)
            {
                cardRenderer.enabled = false;
            }

            // Empties the bot's hand and returns it to where the flight began; the slot renderers
            // stay hidden but keep their sprites.
            botPlayers[currentTurn].Hand.Clear();
            botPlayers[currentTurn].transform.position = startPosition;
        }

        private void OnEnable()
        {
            BotPlayer.OnDeckFulled += CheckDeck;
        }

        private void OnDisable()
        {
            BotPlayer.OnDeckFulled -= CheckDeck;
        }
    }
}
