/*
 * Holds the shared discard pile and turns it back into a draw pile. RefreshDeck copies the pile,
 * shuffles the copy with Fisher–Yates, empties the pile and returns fresh Card objects.
 */
using System.Collections.Generic;
using System.Linq;
using Game_Table.Cards;
using UnityEngine;

namespace Game_Table.Controllers
{
    public abstract class DiscardedController : MonoBehaviour
    {
        public static List<Card> DiscardedCards { get; } = new();

        public static List<Card> RefreshDeck()
        {
            var refreshedDeck = new List<Card>(DiscardedCards);

            var rng = new System.Random();
            for (var i = refreshedDeck.Count - 1; i > 0; i--)
            {
                // j is drawn from 0..i inclusive; for three cards, i=2 picks from 0–2, then i=1
                // picks from 0–1.
                var j = rng.Next(i + 1);
                (refreshedDeck[i], refreshedDeck[j]) = (refreshedDeck[j], refreshedDeck[i]);
            }

            DiscardedCards.Clear();
            // The new Card instances reload their sprites from the same id and event.
            return refreshedDeck.Select(card => new Card(card.Id, card.GetEventData())).ToList();
        }
    }
}
