/*
 * Forwards a mouse press on this card's 2D collider to the ShtukovinsDeck above it, which raises
 * its static click event.
 */
using UnityEngine;

namespace Game_Table.Cards.Shtukovins
{
    [RequireComponent(typeof(BoxCollider2D))]
    public class ShtukovinsDeckChildClickHandler : MonoBehaviour
    {
        private ShtukovinsDeck _parentDeck;

        private void Start()
        {
            _parentDeck = GetComponentInParent<ShtukovinsDeck>();
        }

        private void OnMouseDown()
        {
            _parentDeck?.TriggerClick();
        }
    }
}
