/*
 * Shows one card in a UI row and moves it through hover, focus and use animations. The card has
 * its own override-sorting Canvas, whose order rises from 20 at rest to 30 on hover, 40 during
 * auto-use and 45 while focused. A click raises OnCardClicked. The caller runs the use coroutines:
 * PlayAutoUseAnimation goes to the center, pauses, moves to the slot and deactivates the card.
 * FocusForUse enlarges the card and then ReturnFromFocus or ConsumeAfterFocus ends it. The flags
 * _isAnimatingUse, _isFocusedForUse and _interactionEnabled decide which mouse events and collider
 * states apply. SetLayout gives the resting position that hover and return use.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game_Table.Cards.Shtukovins
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(BoxCollider2D))]
    [RequireComponent(typeof(Canvas))]
    public class SHCardView : MonoBehaviour
    {
        private const float HoverAnimationDuration = 0.15f;
        private const float AutoUseCenterDuration = 0.3f;
        private const float AutoUsePauseDuration = 1f;
        private const float AutoUseConsumeDuration = 0.35f;
        /// <summary>
        /// Raised with the clicked card; a focused card still raises it when interaction is
        /// disabled.
        /// </summary>
        public static event Action<SHCardView> OnCardClicked;

        public Image shWrapper;
        public Image shImage;
        public TextMeshProUGUI shName;
        public TextMeshProUGUI description;

        private RectTransform _rectTransform;
        private BoxCollider2D _boxCollider;
        private Canvas _canvas;
        private Coroutine _hoverCoroutine;
        private Vector2 _baseAnchoredPosition;
        /// <summary>
        /// Distance the card rises above its base position on hover.
        /// </summary>
        private float _hoverOffset;
        private bool _isAnimatingUse;
        private const float FocusedScale = 2.3f;
        private const int DefaultSortingOrder = 20;
        private const int HoverSortingOrder = 30;
        private const int AutoUseSortingOrder = 40;
        private const int FocusedUseSortingOrder = 45;
        private bool _isFocusedForUse;
        private bool _interactionEnabled = true;
        /// <summary>
        /// Layout saved by FocusForUse and used by ReturnFromFocus and ConsumeAfterFocus.
        /// </summary>
        private RectTransform _originalParent;
        private int _originalSiblingIndex;
        private Vector3 _originalScale;
        private Vector3 _originalWorldPosition;

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
            _boxCollider = GetComponent<BoxCollider2D>();
            _canvas = GetComponent<Canvas>();
            _canvas.overrideSorting = true;
            _canvas.sortingOrder = DefaultSortingOrder;
            RefreshCollider();
        }

        private void OnEnable()
        {
            RefreshCollider();
        }

        /// <summary>
        /// Stores the resting position and hover lift and stops a running hover so it cannot finish
        /// at the old spot. The card is not moved here; it reaches the new base on the next hover
        /// exit or return.
        /// </summary>
        public void SetLayout(Vector2 anchoredPosition, float hoverOffset)
        {
            _baseAnchoredPosition = anchoredPosition;
            _hoverOffset = hoverOffset;

            if (_hoverCoroutine != null)
                StopCoroutine(_hoverCoroutine);

            RefreshCollider();
        }

        private void OnMouseEnter()
        {
            if (_isAnimatingUse || _isFocusedForUse || !_interactionEnabled)
                return;

            // The last sibling and sorting order 30 draw the hovered card above its neighbours.
            transform.SetAsLastSibling();
            _canvas.sortingOrder = HoverSortingOrder;
            AnimateHover(_baseAnchoredPosition + Vector2.up * _hoverOffset);
        }

        private void OnMouseExit()
        {
            if (_isAnimatingUse || _isFocusedForUse || !_interactionEnabled)
                return;

            _canvas.sortingOrder = DefaultSortingOrder;
            AnimateHover(_baseAnchoredPosition);
        }

        private void OnMouseDown()
        {
            // This reads as _isAnimatingUse || (!_interactionEnabled && !_isFocusedForUse), so a
            // focused card stays clickable while interaction is off.
            if (_isAnimatingUse || !_interactionEnabled && !_isFocusedForUse)
                return;

            OnCardClicked?.Invoke(this);
        }

        /// <summary>
        /// Takes about 0.3 s to grow to the center, a 1 s pause and 0.35 s to shrink into the slot,
        /// 1.65 s in all. The callback runs before the card is deactivated.
        /// </summary>
        public IEnumerator PlayAutoUseAnimation(Canvas rootCanvas, RectTransform targetSlot, Action onReachedUseSlot)
        {
            if (!rootCanvas)
                yield break;

            _isAnimatingUse = true;
            _boxCollider.enabled = false;

            if (_hoverCoroutine != null)
                StopCoroutine(_hoverCoroutine);

            _canvas.sortingOrder = AutoUseSortingOrder;

            var rootRect = rootCanvas.transform as RectTransform;
            // worldPositionStays true keeps the card where it is on screen while it leaves the row
            // for the root canvas.
            _rectTransform.SetParent(rootRect, true);
            _rectTransform.SetAsLastSibling();

            var startScale = _rectTransform.localScale;
            var focusedScale = new Vector3(FocusedScale, FocusedScale, startScale.z);
            var centerPosition = GetAnchoredPosition(rootRect, rootRect.position, rootCanvas.worldCamera);
            // Without a target slot the card shrinks back in place at the center.
            var slotPosition = targetSlot
                ? GetAnchoredPosition(rootRect, targetSlot.position, rootCanvas.worldCamera)
                : centerPosition;

            yield return AnimateTo(centerPosition, focusedScale, AutoUseCenterDuration);
            yield return new WaitForSeconds(AutoUsePauseDuration);
            yield return AnimateTo(slotPosition, startScale, AutoUseConsumeDuration);

            onReachedUseSlot?.Invoke();
            gameObject.SetActive(false);
        }

        public IEnumerator FocusForUse(Canvas rootCanvas, RectTransform targetRect = null)
        {
            if (!rootCanvas)
                yield break;

            _isAnimatingUse = true;
            _boxCollider.enabled = false;

            if (_hoverCoroutine != null)
                StopCoroutine(_hoverCoroutine);

            _canvas.sortingOrder = FocusedUseSortingOrder;

            var rootRect = rootCanvas.transform as RectTransform;
            // Parent, sibling index, scale and world position are saved before reparenting;
            // ReturnFromFocus needs them to put the card back.
            _originalParent = _rectTransform.parent as RectTransform;
            _originalSiblingIndex = _rectTransform.GetSiblingIndex();
            _originalScale = _rectTransform.localScale;
            _originalWorldPosition = _rectTransform.position;

            _rectTransform.SetParent(rootRect, true);
            _rectTransform.SetAsLastSibling();

            var focusedScale = new Vector3(FocusedScale, FocusedScale, _originalScale.z);
            var centerPosition = targetRect
                ? targetRect.position
                : rootRect.position;
            var anchoredPosition = GetAnchoredPosition(rootRect, centerPosition, rootCanvas.worldCamera);

            yield return AnimateTo(anchoredPosition, focusedScale, AutoUseCenterDuration);

            // The collider is enabled again at the end so the focused card can take the click that
            // confirms or cancels.
            _isFocusedForUse = true;
            _isAnimatingUse = false;
            _boxCollider.enabled = true;
        }

        public IEnumerator ReturnFromFocus(Canvas rootCanvas)
        {
            // Does nothing unless FocusForUse has finished.
            if (!rootCanvas || !_isFocusedForUse)
                yield break;

            _isAnimatingUse = true;
            _boxCollider.enabled = false;

            var rootRect = rootCanvas.transform as RectTransform;
            // The saved world position is projected into root space so the card animates back to
            // where it left the row.
            var originalAnchoredPosition = GetAnchoredPosition(rootRect, _originalWorldPosition, rootCanvas.worldCamera);

            yield return AnimateTo(originalAnchoredPosition, _originalScale, AutoUseCenterDuration);

            if (_originalParent)
            {
                _rectTransform.SetParent(_originalParent, true);
                _rectTransform.SetSiblingIndex(_originalSiblingIndex);
            }

            // After reparenting the card snaps to the layout position from SetLayout, not to the
            // local position it had before focus.
            _rectTransform.anchoredPosition = _baseAnchoredPosition;
            _rectTransform.localScale = _originalScale;
            _canvas.sortingOrder = DefaultSortingOrder;
            _isFocusedForUse = false;
            _isAnimatingUse = false;
            _boxCollider.enabled = _interactionEnabled;
        }

        public void SetInteractionEnabled(bool isEnabled)
        {
            _interactionEnabled = isEnabled;

            if (!_interactionEnabled && _hoverCoroutine != null)
            {
                StopCoroutine(_hoverCoroutine);
                _hoverCoroutine = null;
            }

            // A card focused or in a use animation sits under the root canvas, where the layout
            // position means nothing; it keeps its place and sorting.
            if (!_interactionEnabled && !_isFocusedForUse && !_isAnimatingUse)
            {
                _canvas.sortingOrder = DefaultSortingOrder;
                _rectTransform.anchoredPosition = _baseAnchoredPosition;
            }

            // The collider stays off during a use animation even when interaction is enabled.
            _boxCollider.enabled = _interactionEnabled && !_isAnimatingUse;
        }

        /// <summary>
        /// Works after FocusForUse, shrinking the card to the scale saved there; without a slot the
        /// card shrinks where it stands. It waits 1 s, animates for 0.35 s, then runs the callback
        /// and deactivates the card.
        /// </summary>
        public IEnumerator ConsumeAfterFocus(Canvas rootCanvas, RectTransform targetSlot, Action onReachedUseSlot)
        {
            if (!rootCanvas)
                yield break;

            var rootRect = rootCanvas.transform as RectTransform;
            var startScale = _originalScale;
            var slotPosition = targetSlot
                ? GetAnchoredPosition(rootRect, targetSlot.position, rootCanvas.worldCamera)
                : _rectTransform.anchoredPosition;

            yield return new WaitForSeconds(AutoUsePauseDuration);
            yield return AnimateTo(slotPosition, startScale, AutoUseConsumeDuration);

            onReachedUseSlot?.Invoke();
            gameObject.SetActive(false);
        }

        private void AnimateHover(Vector2 targetPosition)
        {
            if (_hoverCoroutine != null)
                StopCoroutine(_hoverCoroutine);

            _hoverCoroutine = StartCoroutine(AnimateAnchoredPosition(targetPosition, HoverAnimationDuration));
        }

        private IEnumerator AnimateAnchoredPosition(Vector2 targetPosition, float duration)
        {
            var startPosition = _rectTransform.anchoredPosition;
            var elapsed = 0f;

            while (elapsed < duration)
            {
                _rectTransform.anchoredPosition = Vector2.Lerp(startPosition, targetPosition, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }

            _rectTransform.anchoredPosition = targetPosition;
            // Clearing the handle marks that no hover is running.
            _hoverCoroutine = null;
        }

        /// <summary>
        /// Position and scale share one t, so both reach their targets on the same frame and are
        /// then set exactly.
        /// </summary>
        private IEnumerator AnimateTo(Vector2 targetPosition, Vector3 targetScale, float duration)
        {
            var startPosition = _rectTransform.anchoredPosition;
            var startScale = _rectTransform.localScale;
            var elapsed = 0f;

            while (elapsed < duration)
            {
                var t = elapsed / duration;
                _rectTransform.anchoredPosition = Vector2.Lerp(startPosition, targetPosition, t);
                _rectTransform.localScale = Vector3.Lerp(startScale, targetScale, t);
                elapsed += Time.deltaTime;
                yield return null;
            }

            _rectTransform.anchoredPosition = targetPosition;
            _rectTransform.localScale = targetScale;
        }

        /// <summary>
        /// Converts a world point to the root rect's local space through screen space, using the
        /// canvas camera both ways.
        /// </summary>
        private static Vector2 GetAnchoredPosition(RectTransform rootRect, Vector3 worldPosition, Camera worldCamera)
        {
            var screenPoint = RectTransformUtility.WorldToScreenPoint(worldCamera, worldPosition);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, screenPoint, worldCamera, out var localPoint);
            return localPoint;
        }

        /// <summary>
        /// Fits the collider to the current rect size, centered on the pivot.
        /// </summary>
        private void RefreshCollider()
        {
            if (_rectTransform == null || _boxCollider == null)
                return;

            _boxCollider.size = _rectTransform.rect.size;
            _boxCollider.offset = Vector2.zero;
        }
    }
}
