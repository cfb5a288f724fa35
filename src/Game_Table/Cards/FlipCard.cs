/*
 * Turns a card over and zooms it in for a closer look. Flip answers deck events: after a per-card
 * Timer delay it starts FlipCoroutine, which rotates the card's parent about Y and swaps the
 * sprite and event texts partway through. The card whose Timer reaches the threshold then passes
 * the deck's two incorrect cards to OnFlipEnded. A mouse click runs ShowCardInfo, which flips the
 * card and starts MoveScale. MoveScale scales the card to 3× toward the canvas center and back,
 * while ShowCardInfo switches the other cards' colliders off and on. The fields _isFront,
 * _isZoomed and _isShowingInfo carry state between these coroutines and must stay in step.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Game_Table.Deck;
using Game_Table.Player;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game_Table.Cards
{
    /// <summary>
    /// The BoxCollider2D on this object is the magnifier area: OnMouseDown needs it to receive
    /// clicks, and ShowCardInfo switches it together with every other card's.
    /// </summary>
    [RequireComponent(typeof(BoxCollider2D))]
    public class FlipCard : MonoBehaviour
    {
        /// <summary>
        /// Delay in milliseconds that Flip waits before rotating; it is also compared with
        /// (PlayerDeck.CheckNonNull - 1) * 800 to pick the card that reports incorrect cards.
        /// </summary>
        public int Timer { get; set; }
        public DeckState DeckState { get; set; }
        public CheckPlayerDeck CheckPlayerDeck { get; set; }
        public ShowInvalidCards ShowInvalidCards { get; set;}
        public PlayerDeck PlayerDeck { get; set; }
        public TextMeshProUGUI EventName { get; set; }
        public TextMeshProUGUI EventDate { get; set; }
        public TextMeshProUGUI EventDesc { get; set; }
        public Deck.Deck Deck { get; set; }
        /// <summary>
        /// Raised with the first and second incorrect cards. Only a card whose Timer reaches the
        /// threshold raises it, and only if at least one of the two cards is set; ShowInvalidCards
        /// listens to it.
        /// </summary>
        public static Action<GameObject, GameObject> OnFlipEnded;
        /// <summary>
        /// _isFront says which face shows and sets the angle range of the next rotation;
        /// _isFlipping stays true while FlipCoroutine runs and makes Flip return early.
        /// </summary>
        private bool _isFront = true, _isFlipping;
        /// <summary>
        /// Handles to the running flip and zoom coroutines, kept so a new run can stop the old one
        /// first.
        /// </summary>
        private Coroutine _cardFlip, _moveScale;
        /// <summary>
        /// Layout saved on a zoom-in from rest and restored when the card zooms back out.
        /// </summary>
        private Vector3 _originalScale;
        private Vector2 _originalPos;
        private bool _isZoomed; 
        private int _originalSiblingIndex;
        private bool _isShowingInfo;
        private CardMovement _cardMovement;
        private RectTransform _rect; 
        private Canvas _rootCanvas;
        private RectTransform _canvasRect;
        /// <summary>
        /// This card's own magnifier collider, compared by reference in ShowCardInfo so it stays
        /// enabled while the other cards' are off.
        /// </summary>
        private BoxCollider2D _currentMagnifierCollider;
        /// <summary>
        /// Canvas on the card root, found or added on the first zoom-in; its override sorting draws
        /// the zoomed card above the others.
        /// </summary>
        private Canvas _focusCanvas;
        /// <summary>
        /// Raised with the card root and true when a zoom-in starts, and with false when a zoom-out
        /// ends.
        /// </summary>
        public static Action<GameObject, bool> OnFocusStateChanged;

        private void Awake()
        {
            // Awake has no null checks, so a CardMovement must sit on this object or a parent, and
            // a Canvas above its RectTransform.
            _cardMovement = GetComponentInParent<CardMovement>();
            _rect = _cardMovement.GetComponent<RectTransform>();
            _rootCanvas = _rect.GetComponentInParent<Canvas>().rootCanvas;
            _canvasRect = _rootCanvas.GetComponent<RectTransform>();
            _currentMagnifierCollider = GetComponent<BoxCollider2D>();
        }

        private async void Flip()
        {
            try
            {
                // !this uses Unity's overloaded equality, which is true once the component has
                // been destroyed.
                if (_isFlipping || !this || !DeckState || !DeckState.IsDeckAlive)
                    return;
                var cardObject = GetComponentInParent<CardMovement>();
                if (!cardObject || !cardObject.gameObject)
                    return;
                var imageCard = cardObject.CardImage;
                if (!imageCard) return;
                var frontImageCard = cardObject.CardData.FrontImage;
                var backImageCard = cardObject.CardData.BackImage;

                if (!frontImageCard || !backImageCard)
                    return;

                if (_cardFlip != null)
                    StopCoroutine(_cardFlip);

                // CancelFlip only stops coroutines and cannot end this await, so the card and the
                // deck are checked again after it.
                await Task.Delay(Timer);
                
                if (!this || !DeckState.IsDeckAlive)
                    return;
                // The parent transform is rotated, so the whole card turns and not just this
                // magnifier object.
                _cardFlip = StartCoroutine(FlipCoroutine(transform.parent, imageCard, frontImageCard, backImageCard));
                
                // Example: with CheckNonNull 5 the threshold is 4 * 800 = 3200, so only cards with
                // Timer 3200 or more go on to report the incorrect cards.
                if (Timer < (PlayerDeck.CheckNonNull - 1)  * 800)
                    return;
                var firstIncorrectCard = CheckPlayerDeck.FirstIncorrectCard;
                var secondIncorrectCard = CheckPlayerDeck.SecondIncorrectCard;
                
                ShowInvalidCards.AnimatorIncorrect = true;
                
                // The listener in ShowInvalidCards still needs both cards; one set card is enough
                // to raise the event here.
                if (firstIncorrectCard || secondIncorrectCard)
                {
                    OnFlipEnded?.Invoke(firstIncorrectCard, secondIncorrectCard);
                }
            }
            catch (Exception e)
            {
                // Exceptions from the checks, the delay or starting the coroutine are logged, and
                // the card keeps its state.
                Debug.LogError(e);
            }
        }

        private void OnMouseDown()
        {
            // Unity calls this on a click inside this object's BoxCollider2D.
            ShowCardInfo();
        }

        private void ShowCardInfo()
        {
            // Unlike Flip, nothing here is null-checked: a missing CardMovement or CardData
            // throws.
            var cardObject = GetComponentInParent<CardMovement>();
            var imageCard = cardObject.CardImage;
            var frontImageCard = cardObject.CardData.FrontImage;
            var backImageCard = cardObject.CardData.BackImage;
            
            if (_cardFlip != null)
            {
                StopCoroutine(_cardFlip);
                // A flip stopped before its edge-on swap still shows its starting side, so it
                // counts as turned and the next flip turns it back.
                if (_isFlipping && transform.parent.rotation.eulerAngles.y < 90f)
                    _isFront = !_isFront;
            }
            // isShowInfo true makes RotateCard leave EventDate as it is and switch only the name
            // and description.
            _cardFlip = StartCoroutine(FlipCoroutine(transform.parent, imageCard, frontImageCard, backImageCard, true));
            
            // A run stopped midway never reached its toggle of _isZoomed, so it is toggled here and
            // the next run goes back the other way.
            if (_moveScale != null)
            {
                StopCoroutine(_moveScale);
                _isZoomed = !_isZoomed;
            }
            // The zoom starts together with the flip, so the card turns and grows at once.
            _moveScale = StartCoroutine(MoveScale());
            // While zooming in (_isShowingInfo false) every other card's collider is disabled so
            // only this card's magnifier stays clickable; the next click (_isShowingInfo true)
            // enables them all again.
            foreach (var playerCard in PlayerDeck.GetSpawnedCards().Where(playerCard => playerCard))
            {
                var collider = playerCard.GetComponent<BoxCollider2D>();
                if (collider)
                    collider.enabled = _isShowingInfo;

                // includeInactive true also finds magnifiers on inactive children.
                var magnifier = playerCard.GetComponentInChildren<FlipCard>(true);
                if (!magnifier)
                    continue;

                var magnifierCollider = magnifier.GetComponent<BoxCollider2D>();
                if (magnifierCollider)
                    magnifierCollider.enabled = _isShowingInfo || magnifierCollider == _currentMagnifierCollider;
            }
            
            // The Deck object is shown again when a zoom-out starts; MoveScale hides it after a
            // zoom-in ends.
            if (_isShowingInfo)
                Deck.gameObject.SetActive(true);

            // _isShowingInfo alternates on every click, in step with _isZoomed, which a stopped
            // MoveScale run toggles above.
            _isShowingInfo = !_isShowingInfo;
        }

        /// <summary>
        /// Animates the card root over 0.3 s, either to 3× scale at the root canvas center or back
        /// to the saved layout. It decides the direction from _isZoomed and toggles that flag only
        /// when it finishes.
        /// </summary>
        private IEnumerator MoveScale()
        {
            var cardObject = _cardMovement ? _cardMovement.gameObject : null;
            // The original layout is saved only on a zoom-in from rest, so zoom-out returns to
            // where the card stood before the first click. _moveScale still names a stopped run
            // here, whose layout is midway.
            if (!_isZoomed)
            {
                if (_moveScale == null)
                {
                    _originalScale = _rect.localScale;
                    _originalPos = _rect.anchoredPosition;
                    _originalSiblingIndex = _rect.GetSiblingIndex();
                }

                // The last sibling draws over its siblings; the focus canvas with sorting order 60
                // also puts the card above other canvases.
                _rect.SetAsLastSibling();
                EnsureFocusCanvas();
                _focusCanvas.overrideSorting = true;
                _focusCanvas.sortingOrder = 60;
                AttentionOverlay.Show();
                OnFocusStateChanged?.Invoke(cardObject, true);
            }

            // Example: a card at scale (1,1,1) zooms in to (3,3,3) and back out to (1,1,1).
            var targetScale = _isZoomed
                ? _originalScale
                : Vector3.one * 3f;

            // The root canvas position is projected to the screen and then into the card parent's
            // local space, which gives the point the card moves to on zoom-in.
            Vector2 canvasPos = RectTransformUtility.WorldToScreenPoint(
                _rootCanvas.worldCamera,
                _canvasRect.position);

            Vector2 targetPos;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _rect.parent as RectTransform,
                canvasPos,
                _rootCanvas.worldCamera,
                out targetPos);

            // On zoom-out the projected center is ignored and the card goes back to its saved
            // position.
            if (_isZoomed)
            {
                targetPos = _originalPos;
            }

            Vector3 startScale = _rect.localScale;
            Vector2 startPos = _rect.anchoredPosition;

            float duration = 0.3f;
            float elapsed = 0f;

            // t stays below 1 inside the loop, so the exact target is set after it.
            while (elapsed < duration)
            {
                float t = elapsed / duration;

                _rect.localScale = Vector3.Lerp(startScale, targetScale, t);
                _rect.anchoredPosition = Vector2.Lerp(startPos, targetPos, t);

                elapsed += Time.deltaTime;
                yield return null;
            }

            _rect.localScale = targetScale;
            _rect.anchoredPosition = targetPos;

            if (_isZoomed)
            {
                // The sibling index is restored only at the end, so the card stays on top while it
                // shrinks.
                _rect.SetSiblingIndex(_originalSiblingIndex);
                if (_focusCanvas)
                {
                    // The focus canvas is kept for the next zoom; only its override sorting is
                    // turned off.
                    _focusCanvas.overrideSorting = false;
                }
                AttentionOverlay.Hide();
                OnFocusStateChanged?.Invoke(cardObject, false);
            }

            _isZoomed = !_isZoomed;
            _moveScale = null;
            // _isShowingInfo was already flipped by ShowCardInfo, so here true means this run was
            // a zoom-in.
            if (_isShowingInfo)
                Deck.gameObject.SetActive(false);
        }

        /// <summary>
        /// Wraps RotateCard so _isFlipping is true for the whole rotation; a flip stopped from
        /// outside leaves the flag as it was.
        /// </summary>
        private IEnumerator FlipCoroutine(Transform cardTransform, Image image, Sprite front, Sprite back, bool isShowInfo = false)
        {
            _isFlipping = true;
            yield return RotateCard(cardTransform, image, front, back, isShowInfo);
            _isFlipping = false;
        }

        private IEnumerator RotateCard(Transform cardTransform, Image image, Sprite front, Sprite back, bool isShowInfo)
        {
            const float duration = 0.3f;
            // Front up the card turns from 0 to 180 degrees, back up from 180 to 360.
            var startRotation = _isFront ? 0f : 180f;
            var endRotation = _isFront ? 180f : 360f;

            var flipped = false;
            var elapsedTime = 0f;

            while (elapsedTime < duration)
            {
                // The value is the Y angle passed to Quaternion.Euler.
                var zRotation = Mathf.Lerp(startRotation, endRotation, elapsedTime / duration);
                cardTransform.rotation = Quaternion.Euler(0, zRotation, 0);

                // The face swaps once, on the first frame whose angle reaches 90. Example: going
                // from 0 to 180 over 0.3 s, that is after about 0.15 s.
                if (!flipped && zRotation >= 90f)
                {
                    _isFront = !_isFront;
                    image.sprite = _isFront ? front : back;

                    // The front shows EventName; the back shows EventDate and EventDesc.
                    EventName.gameObject.SetActive(_isFront);
                    if (!isShowInfo)
                        EventDate.gameObject.SetActive(!_isFront);
                    EventDesc.gameObject.SetActive(!_isFront);

                    flipped = true;
                }

                elapsedTime += Time.deltaTime;
                yield return null;
            }

            // The rotation ends on 0 or 180, so a card turned from 180 to 360 is stored at 0 and
            // its next flip starts from there.
            cardTransform.rotation = Quaternion.Euler(0, _isFront ? 0f : 180f, 0f);
        }

        private void OnEnable()
        {
            // Flip runs both when the player deck is ready and after it is checked; OnDisable
            // removes the same three handlers, so a disabled card ignores these events.
            CheckPlayerDeck.OnPlayerDeckReady += Flip;
            CheckPlayerDeck.OnPlayerDeckChecked += Flip;
            CheckPlayerDeck.OnDeckDestroyed += CancelFlip;
        }
        private void OnDisable()
        {
            CheckPlayerDeck.OnPlayerDeckReady -= Flip;
            CheckPlayerDeck.OnPlayerDeckChecked -= Flip;
            CheckPlayerDeck.OnDeckDestroyed -= CancelFlip;
        }

        /// <summary>
        /// Stops a running flip and clears _isFlipping so a later Flip is not blocked; the card
        /// keeps whatever angle it had reached.
        /// </summary>
        private void CancelFlip()
        {
            if (_cardFlip != null)
            {
                StopCoroutine(_cardFlip);
                _cardFlip = null;
            }

            _isFlipping = false;
        }

        /// <summary>
        /// Reuses a Canvas already on the card root or adds one, so repeated zooms never add a
        /// second.
        /// </summary>
        private void EnsureFocusCanvas()
        {
            if (_focusCanvas)
                return;

            _focusCanvas = _rect.GetComponent<Canvas>();
            if (!_focusCanvas)
                _focusCanvas = _rect.gameObject.AddComponent<Canvas>();
        }
    }
}
