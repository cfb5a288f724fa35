/*
 * Shows and hit-tests one resistor space, which acts either as a card's gap preview or as a placed
 * resistor, and reports mouse events to its ResistorPlacementController. Preview spaces forward
 * hover and click, while placed ones forward only clicks, which start a move. The show methods
 * switch the collider, root image and child images between hidden, preview and placed looks.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Game_Table.Player
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(BoxCollider2D))]
    [RequireComponent(typeof(Image))]
    public class ResistorSpaceView : MonoBehaviour
    {
        private RectTransform _rectTransform;
        private BoxCollider2D _boxCollider;
        private Image _rootImage;
        private Image[] _childImages;
        private ResistorPlacementController _owner;
        private SpaceMode _mode = SpaceMode.Preview;
        private Vector3 _localOffsetFromCard;

        public GameObject CardOwner { get; private set; }
        public int GapIndex { get; private set; }
        public Vector3 LocalOffsetFromCard => _localOffsetFromCard;

        private void Awake()
        {
            EnsureReferences();
        }

        private void OnEnable()
        {
            EnsureReferences();
            RefreshCollider();
        }

        public void InitializeAsPreview(ResistorPlacementController owner, GameObject cardOwner)
        {
            EnsureReferences();
            _owner = owner;
            CardOwner = cardOwner;
            _mode = SpaceMode.Preview;
            // Captured before the controller moves the space in world space, so it stays the
            // original offset from the card.
            _localOffsetFromCard = transform.localPosition;
            SetHidden();
        }

        public void InitializeAsPlaced(ResistorPlacementController owner, int gapIndex)
        {
            EnsureReferences();
            _owner = owner;
            CardOwner = null;
            _mode = SpaceMode.Placed;
            GapIndex = gapIndex;
            ShowPlaced();
        }

        public void SetGapIndex(int gapIndex)
        {
            GapIndex = gapIndex;
        }

        public void ShowPreview(bool isHovered)
        {
            EnsureReferences();
            // Placed resistors ignore this; a preview shows images only while hovered but keeps
            // its collider on so hovering is detected.
            if (_mode != SpaceMode.Preview)
            {
                return;
            }

            gameObject.SetActive(true);
            _boxCollider.enabled = true;
            SetRootImageEnabled(isHovered);
            SetChildImagesEnabled(isHovered);
        }

        public void ShowPlaced()
        {
            EnsureReferences();
            gameObject.SetActive(true);
            // Only placed resistors get a collider here; the root image is off and the child
            // images are on.
            _boxCollider.enabled = _mode == SpaceMode.Placed;
            SetRootImageEnabled(false);
            SetChildImagesEnabled(true);
        }

        public void SetHidden()
        {
            EnsureReferences();
            // The object stays active but with collider and images off, so it is invisible and
            // gets no mouse events.
            gameObject.SetActive(true);
            _boxCollider.enabled = false;
            SetRootImageEnabled(false);
            SetChildImagesEnabled(false);
        }

        private void OnMouseEnter()
        {
            if (_mode == SpaceMode.Preview)
            {
                _owner?.HandlePreviewEnter(this);
            }
        }

        private void OnMouseExit()
        {
            if (_mode == SpaceMode.Preview)
            {
                _owner?.HandlePreviewExit(this);
            }
        }

        /// <summary>
        /// A click on a preview commits placement; a click on a placed resistor starts moving it.
        /// </summary>
        private void OnMouseDown()
        {
            if (_mode == SpaceMode.Preview)
            {
                _owner?.HandlePreviewClick(this);
                return;
            }

            _owner?.HandlePlacedClick(this);
        }

        private void SetRootImageEnabled(bool isEnabled)
        {
            if (_rootImage)
            {
                _rootImage.enabled = isEnabled;
            }
        }

        private void SetChildImagesEnabled(bool isEnabled)
        {
            if (_childImages == null)
            {
                return;
            }

            foreach (var image in _childImages)
            {
                if (image)
                {
                    image.enabled = isEnabled;
                }
            }
        }

        /// <summary>
        /// Sizes the collider to the rect and centres it, each time the object is enabled.
        /// </summary>
        private void RefreshCollider()
        {
            if (!_rectTransform || !_boxCollider)
            {
                return;
            }

            _boxCollider.size = _rectTransform.rect.size;
            _boxCollider.offset = Vector2.zero;
        }

        /// <summary>
        /// Every public entry calls this first, so references are filled on first use; child images
        /// include inactive children, exclude the root image, and are searched again while none
        /// were found.
        /// </summary>
        private void EnsureReferences()
        {
            _rectTransform ??= GetComponent<RectTransform>();
            _boxCollider ??= GetComponent<BoxCollider2D>();
            _rootImage ??= GetComponent<Image>();
            if (_childImages == null || _childImages.Length == 0)
            {
                _childImages = GetComponentsInChildren<Image>(true)
                    .Where(image => image && image != _rootImage)
                    .ToArray();
            }
        }

        private enum SpaceMode
        {
            Preview,
            Placed
        }
    }
}
