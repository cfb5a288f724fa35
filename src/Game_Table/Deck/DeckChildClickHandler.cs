/*
 * Forwards a mouse press on this object's collider to the nearest parent Deck, which raises
 * Deck.OnCardClicked.
 */
using UnityEngine;

namespace Game_Table.Deck
{
    [RequireComponent(typeof(BoxCollider2D))]
    public class DeckChildClickHandler : MonoBehaviour
    {
        private Deck _parentDeck;

        private void Start()
        {
            _parentDeck = GetComponentInParent<Deck>();
        }

        private void OnMouseDown()
        {
           _parentDeck?.TriggerClick();
        }
    }
}
