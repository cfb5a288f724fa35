/*
 * Lets a card be dragged with the mouse and then glide back. A press first offers the card to the
 * deck's pending discard pick. If the deck does not take it, the press snapshots the deck's
 * spawned cards, enlarges the card and records the grab offset. On release, every snapshot card
 * whose collider contains the pointer gets an OnCardMoved call with this card's data. The card
 * then glides back to StartPosition over 0.2 seconds at its original scale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Game_Table.Player;
using UnityEngine;
using UnityEngine.UI;

namespace Game_Table.Cards
{
    [RequireComponent(typeof(BoxCollider2D))]
    [RequireComponent(typeof(Image))]
    public class CardMovement : MonoBehaviour
    {
        public PlayerDeck PlayerDeck { get; set; }
        public Image MagnifierImage { get; set; }
        public Image CardImage { get; set; }
        public Vector3 StartPosition { get; set; }
        /// <summary>
        /// True from a drag's press until MoveBack finishes.
        /// </summary>
        public bool IsReturningToStart { get; private set; }
        public Card CardData { get; set; }

        /// <summary>
        /// Static, so subscribers hear drops from every card; the arguments are the dragged card's
        /// data and the card it was dropped on.
        /// </summary>
        public static Action<Card, GameObject> OnCardMoved;

        private Vector3 _dragOffset;
        private Coroutine _moveCoroutine;
        private GameObject[] _cards;

        private void OnMouseDown()
        {
            if (PlayerDeck && PlayerDeck.TryHandlePendingDiscardSelection(gameObject))
            {
                return;
            }

            transform.SetAsLastSibling();

            if (!PlayerDeck) return;

            IsReturningToStart = true;

            var cards = PlayerDeck.GetSpawnedCards();
            // Copying into an array lets OnCardMoved handlers change the deck's list without
            // disturbing the loop in OnMouseUp.
            _cards = new GameObject[cards.Count];
            for (var i = 0; i < cards.Count; i++)
            {
                _cards[i] = cards[i];
            }

            // The offset keeps the grabbed point under the pointer instead of snapping the card's
            // centre to it.
            _dragOffset = transform.position - GetMousePosition(transform.position);
            transform.SetAsLastSibling();
            MagnifierImage.transform.SetAsLastSibling();
            // The division in OnMouseUp undoes this: scaling by 1.1 and then dividing by 1.1
            // restores the original scale.
            transform.localScale *= 1.1f;
        }

        private void OnMouseDrag()
        {
            transform.position = GetMousePosition(transform.position) + _dragOffset;
        }

        private void OnMouseUp()
        {
            // Only a press that OnMouseDown turned into a drag filled _cards; a press taken by a
            // discard pick, or with no deck, has nothing to drop. A drop over several cards raises
            // OnCardMoved once per card.
            if (_cards == null) return;

            foreach (var obj in _cards)
            {
                if (!obj || obj == gameObject) continue;

                // The pointer is projected at each target's own depth, so the overlap test uses
                // that card's plane.
                var pos = GetMousePosition(obj.transform.position);
                var col = obj.GetComponent<BoxCollider2D>();
                if (col && col.OverlapPoint(pos))
                {
                    OnCardMoved?.Invoke(CardData, obj);
                }
            }

            // Stopping an earlier return keeps two glides from fighting over the position.
            if (_moveCoroutine != null)
            {
                StopCoroutine(_moveCoroutine);
            }

            _moveCoroutine = StartCoroutine(MoveBack(0.2f));
            transform.localScale /= 1.1f;
            _cards = null;
        }

        private IEnumerator MoveBack(float duration)
        {
            var start = transform.position;
            var elapsed = 0f;

            while (elapsed < duration)
            {
                // The fraction elapsed/duration runs from 0 toward 1. At 60 frames a second, a 0.2
                // second glide takes about 12 frames. The loop ends before the fraction reaches 1,
                // so the assignment after it lands the card exactly.
                transform.position = Vector3.Lerp(start, StartPosition, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }

            transform.position = StartPosition;
            IsReturningToStart = false;
        }

        private static Vector3 GetMousePosition(Vector3 objectPosition)
        {
            // With no main camera, the screen position in pixels is returned unconverted.
            if (!Camera.main)
            {
                return Input.mousePosition;
            }

            var mousePos = Input.mousePosition;

            // ScreenToWorldPoint reads z as the distance from the camera, so the object's screen
            // depth puts the point on its plane; z is then flattened to 0.
            mousePos.z = Camera.main.WorldToScreenPoint(objectPosition).z;

            var worldPos = Camera.main.ScreenToWorldPoint(mousePos);
            worldPos.z = 0f;

            return worldPos;
        }
    }
}
