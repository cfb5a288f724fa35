/*
 * Places resistor markers into the gaps between adjacent cards of a PlayerDeck, where gap i sits
 * between the card at ordered index i and the card at i + 1. Each card carries a child preview
 * space that stands for the gap to its right, and placed resistors are separate instances created
 * from a loaded prefab under the deck's canvas. BeginPlacement, or a click on a placed resistor,
 * turns placement mode on, and ResistorSpaceView forwards hover and click events back here. A
 * click on a free preview either creates a resistor or moves the one picked up, then ends the
 * mode. RefreshSpaces recomputes every gap index, visibility and position from the deck's current
 * card order, after each state change and every LateUpdate while anything is shown.
 */
using System.Collections.Generic;
using System.Linq;
using Game_Table.Cards;
using UnityEngine;

namespace Game_Table.Player
{
    public class ResistorPlacementController : MonoBehaviour
    {
        /// <summary>
        /// Preview space of each registered card; cards missing from it are skipped when spaces are
        /// refreshed.
        /// </summary>
        private readonly Dictionary<GameObject, ResistorSpaceView> _previewSpacesByCard = new Dictionary<GameObject, ResistorSpaceView>();
        /// <summary>
        /// Resistors committed to gaps; every pass over this list skips entries that test as null.
        /// </summary>
        private readonly List<ResistorSpaceView> _placedResistors = new List<ResistorSpaceView>();
        private readonly HashSet<GameObject> _focusedCards = new HashSet<GameObject>();

        private PlayerDeck _playerDeck;
        private Canvas _deckCanvas;
        private GameObject _resistorPrefab;
        /// <summary>
        /// Gap under the cursor in placement mode, or -1 for none.
        /// </summary>
        private int _previewGapIndex = -1;
        private bool _isPlacementMode;
        private System.Action<int> _onGapCommitted;
        /// <summary>
        /// Resistor picked up for relocation, or null when a new one is being placed.
        /// </summary>
        private ResistorSpaceView _movingResistor;

        private void Awake()
        {
            _playerDeck = GetComponent<PlayerDeck>();
            _deckCanvas = GetComponentInChildren<Canvas>();
        }

        private void OnEnable()
        {
            FlipCard.OnFocusStateChanged += HandleFocusStateChanged;
        }

        private void OnDisable()
        {
            FlipCard.OnFocusStateChanged -= HandleFocusStateChanged;
        }

        /// <summary>
        /// Runs after the frame's Update calls, so spaces follow cards moved this frame. Refreshing
        /// is skipped when the deck is missing, or when nothing is placed and no placement is
        /// running.
        /// </summary>
        private void LateUpdate()
        {
            if (_placedResistors.Count == 0 && !_isPlacementMode || !_playerDeck)
            {
                return;
            }

            RefreshSpaces();
        }

        /// <summary>
        /// True when at least one of the Count - 1 gaps is free, counting the moving resistor's own
        /// gap as free; with zero or one card there are no gaps, so it is false.
        /// </summary>
        public bool HasAvailableGap
        {
            get
            {
                var orderedCards = _playerDeck.GetOrderedSpawnedCards();
                for (var gapIndex = 0; gapIndex < orderedCards.Count - 1; gapIndex++)
                {
                    if (!IsGapOccupied(gapIndex, _movingResistor))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Counts every placed resistor, including one being moved.
        /// </summary>
        public bool IsGapOccupied(int gapIndex)
        {
            return IsGapOccupied(gapIndex, null);
        }

        /// <summary>
        /// Centres cardCount cards on the deck start position 260 units apart: for 4 cards the x
        /// offsets are (i - 1.5) * 260, giving -390, -130, 130 and 390.
        /// </summary>
        public Vector3 GetCardPosition(int index, int cardCount)
        {
            return new Vector3(
                _playerDeck.PlayerDeckStartPosition.x + ((index - ((cardCount - 1) * 0.5f)) * 260f),
                _playerDeck.PlayerDeckStartPosition.y,
                _playerDeck.PlayerDeckStartPosition.z
            );
        }

        /// <summary>
        /// Ignores null and already registered cards, and cards with no child named Resistor Space;
        /// that child becomes the card's preview and gets a ResistorSpaceView if it lacks one.
        /// </summary>
        public void RegisterCard(GameObject cardObject)
        {
            if (!cardObject || _previewSpacesByCard.ContainsKey(cardObject))
            {
                return;
            }

            var spaceTransform = cardObject.transform.Find("Resistor Space");
            if (!spaceTransform)
            {
                return;
            }

            var previewSpace = spaceTransform.GetComponent<ResistorSpaceView>();
            if (!previewSpace)
            {
                previewSpace = spaceTransform.gameObject.AddComponent<ResistorSpaceView>();
            }

            // Initializing records the space's current local position as its card offset, so it
            // must happen before RefreshSpaces moves the space.
            previewSpace.InitializeAsPreview(this, cardObject);
            _previewSpacesByCard[cardObject] = previewSpace;
            RefreshSpaces();
        }

        public void UnregisterCard(GameObject cardObject)
        {
            if (!cardObject)
            {
                return;
            }

            _previewSpacesByCard.Remove(cardObject);
            RefreshSpaces();
        }

        /// <summary>
        /// onGapCommitted receives the chosen gap once a preview is clicked; CancelPlacement,
        /// ClearAll or a click on a placed resistor drop it uncalled.
        /// </summary>
        public void BeginPlacement(System.Action<int> onGapCommitted)
        {
            _movingResistor = null;
            _isPlacementMode = true;
            _previewGapIndex = -1;
            _onGapCommitted = onGapCommitted;
            RefreshSpaces();
        }

        public void CancelPlacement()
        {
            _isPlacementMode = false;
            _previewGapIndex = -1;
            _onGapCommitted = null;
            _movingResistor = null;
            RefreshSpaces();
        }

        public void HandlePreviewEnter(ResistorSpaceView previewSpace)
        {
            if (!_isPlacementMode || !previewSpace)
            {
                return;
            }

            if (IsGapOccupied(previewSpace.GapIndex, _movingResistor))
            {
                return;
            }

            _previewGapIndex = previewSpace.GapIndex;
            RefreshSpaces();
        }

        public void HandlePreviewExit(ResistorSpaceView previewSpace)
        {
            // Clears the highlight only when leaving the gap currently highlighted, so an exit
            // from an older space cannot erase a newer hover.
            if (!_isPlacementMode || !previewSpace || _previewGapIndex != previewSpace.GapIndex)
            {
                return;
            }

            _previewGapIndex = -1;
            RefreshSpaces();
        }

        public void HandlePreviewClick(ResistorSpaceView previewSpace)
        {
            if (!_isPlacementMode || !previewSpace)
            {
                return;
            }

            var confirmedGapIndex = previewSpace.GapIndex;
            if (IsGapOccupied(confirmedGapIndex, _movingResistor))
            {
                return;
            }

            if (_movingResistor)
            {
                _movingResistor.SetGapIndex(confirmedGapIndex);
                _movingResistor = null;
            }
            else
            {
                // With no prefab or canvas nothing is created, and placement mode stays on.
                if (!CreatePlacedResistor(confirmedGapIndex))
                {
                    return;
                }
            }

            // Placement state and the callback are cleared before the callback runs, so the
            // callback can start a new placement without it being wiped.
            _isPlacementMode = false;
            _previewGapIndex = -1;
            RefreshSpaces();
            var onGapCommitted = _onGapCommitted;
            _onGapCommitted = null;
            onGapCommitted?.Invoke(confirmedGapIndex);
        }

        /// <summary>
        /// Its current gap starts highlighted and stays selectable, and any callback from
        /// BeginPlacement is discarded, so committing a move invokes nothing.
        /// </summary>
        public void HandlePlacedClick(ResistorSpaceView placedResistor)
        {
            if (!placedResistor)
            {
                return;
            }

            _movingResistor = placedResistor;
            _isPlacementMode = true;
            _previewGapIndex = placedResistor.GapIndex;
            _onGapCommitted = null;
            RefreshSpaces();
        }

        /// <summary>
        /// Both gaps touching the removed card, removedIndex - 1 and removedIndex, lose their
        /// resistors, and higher gaps shift down one: removing card 2 of 5 clears gaps 1 and 2 and
        /// moves gap 3 to 2, leaving the new gap 1 empty.
        /// </summary>
        public void HandleCardRemoved(int removedIndex)
        {
            var removedGaps = new List<ResistorSpaceView>();
            foreach (var placedResistor in _placedResistors)
            {
                if (!placedResistor)
                {
                    continue;
                }

                if (placedResistor.GapIndex == removedIndex || placedResistor.GapIndex == removedIndex - 1)
                {
                    removedGaps.Add(placedResistor);
                    continue;
                }

                if (placedResistor.GapIndex > removedIndex)
                {
                    placedResistor.SetGapIndex(placedResistor.GapIndex - 1);
                }
            }

            // Removal waits until here because RemovePlacedResistor edits the list the loop above
            // enumerates.
            foreach (var resistor in removedGaps)
            {
                RemovePlacedResistor(resistor);
            }

            RefreshSpaces();
        }

        public void TrimToCardCount(int cardCount)
        {
            // Valid gaps run from 0 to cardCount - 2, so with 3 cards gap 2 and above are removed;
            // ToList snapshots matches before the list changes.
            foreach (var resistor in _placedResistors.Where(resistor => resistor && resistor.GapIndex >= cardCount - 1).ToList())
            {
                RemovePlacedResistor(resistor);
            }

            RefreshSpaces();
        }

        public void ClearAll()
        {
            foreach (var resistor in _placedResistors.Where(resistor => resistor))
            {
                Destroy(resistor.gameObject);
            }

            _placedResistors.Clear();
            _movingResistor = null;
            _isPlacementMode = false;
            _previewGapIndex = -1;
            _onGapCommitted = null;
            RefreshSpaces();
        }

        /// <summary>
        /// Gap indices are reassigned from the deck's current order on every call, so they stay
        /// right after cards are added, removed or reordered.
        /// </summary>
        public void RefreshSpaces()
        {
            var orderedCards = _playerDeck.GetOrderedSpawnedCards();

            for (var cardIndex = 0; cardIndex < orderedCards.Count; cardIndex++)
            {
                if (!_previewSpacesByCard.TryGetValue(orderedCards[cardIndex], out var previewSpace) || !previewSpace)
                {
                    continue;
                }

                var hasNextCard = cardIndex < orderedCards.Count - 1;
                previewSpace.SetGapIndex(cardIndex);
                previewSpace.transform.position = GetGapWorldPosition(cardIndex);

                if (!hasNextCard)
                {
                    previewSpace.SetHidden();
                }
                else if (_isPlacementMode && !IsGapOccupied(cardIndex, _movingResistor))
                {
                    // Free gaps show as targets with the hovered one highlighted; occupied gaps,
                    // the last card's space and every space outside placement mode stay hidden.
                    previewSpace.ShowPreview(_previewGapIndex == cardIndex);
                }
                else
                {
                    previewSpace.SetHidden();
                }
            }

            foreach (var placedResistor in _placedResistors.Where(resistor => resistor))
            {
                placedResistor.ShowPlaced();
                var worldPosition = GetGapWorldPosition(placedResistor.GapIndex);
                placedResistor.transform.position = worldPosition;
            }
        }

        /// <summary>
        /// ignoredResistor leaves the moving resistor's own gap free, so it can be dropped back
        /// where it was.
        /// </summary>
        private bool IsGapOccupied(int gapIndex, ResistorSpaceView ignoredResistor)
        {
            return _placedResistors.Any(resistor => resistor &&
                                                    resistor != ignoredResistor &&
                                                    resistor.GapIndex == gapIndex);
        }

        private ResistorSpaceView CreatePlacedResistor(int gapIndex)
        {
            EnsurePrefabLoaded();
            if (!_resistorPrefab || !_deckCanvas)
            {
                return null;
            }

            var placedInstance = Instantiate(_resistorPrefab, _deckCanvas.transform);
            var placedResistor = placedInstance.GetComponent<ResistorSpaceView>();
            if (!placedResistor)
            {
                placedResistor = placedInstance.AddComponent<ResistorSpaceView>();
            }

            placedResistor.InitializeAsPlaced(this, gapIndex);
            _placedResistors.Add(placedResistor);
            return placedResistor;
        }

        /// <summary>
        /// Clears _movingResistor first if it is the one removed, so no move continues on a
        /// destroyed object.
        /// </summary>
        private void RemovePlacedResistor(ResistorSpaceView placedResistor)
        {
            if (!placedResistor)
            {
                return;
            }

            if (_movingResistor == placedResistor)
            {
                _movingResistor = null;
            }

            _placedResistors.Remove(placedResistor);
            Destroy(placedResistor.gameObject);
        }

        /// <summary>
        /// Gap position is the left card's position plus its preview's recorded offset scaled by
        /// the card's world scale: offset (130, 40) at scale 0.5 puts it 65 right and 20 up.
        /// </summary>
        private Vector3 GetGapWorldPosition(int gapIndex)
        {
            var orderedCards = _playerDeck.GetOrderedSpawnedCards();
            // Out-of-range gaps, such as -1 or the last card's index, fall back to the deck start
            // position.
            if (gapIndex < 0 || gapIndex >= orderedCards.Count - 1)
            {
                return _playerDeck.PlayerDeckStartPosition;
            }

            var leftCard = orderedCards[gapIndex];
            if (!leftCard)
            {
                return _playerDeck.PlayerDeckStartPosition;
            }

            if (!_previewSpacesByCard.TryGetValue(leftCard, out var previewSpace) || !previewSpace)
            {
                return leftCard.transform.position;
            }

            var cardPosition = leftCard.transform.position;
            var cardMovement = leftCard.GetComponent<CardMovement>();
            if (cardMovement)
            {
                // A focused or returning card is away from its slot, so StartPosition keeps the
                // marker at the slot.
                if (_focusedCards.Contains(leftCard) || cardMovement.IsReturningToStart)
                {
                    cardPosition = cardMovement.StartPosition;
                }
            }

            var cardScale = leftCard.transform.lossyScale;
            var previewOffset = new Vector3(
                previewSpace.LocalOffsetFromCard.x * cardScale.x,
                previewSpace.LocalOffsetFromCard.y * cardScale.y,
                0f
            );

            return cardPosition + previewOffset;
        }

        /// <summary>
        /// Refreshes at once, since LateUpdate may skip refreshing when nothing is placed.
        /// </summary>
        private void HandleFocusStateChanged(GameObject cardObject, bool isFocused)
        {
            if (!cardObject)
            {
                return;
            }

            if (isFocused)
            {
                _focusedCards.Add(cardObject);
            }
            else
            {
                _focusedCards.Remove(cardObject);
            }

            RefreshSpaces();
        }

        /// <summary>
        /// Loads once and caches; while the load yields null it is retried on each call.
        /// </summary>
        private void EnsurePrefabLoaded()
        {
            if (_resistorPrefab)
            {
                return;
            }

            _resistorPrefab = Resources.Load<GameObject>("Resistor Space");
        }
    }
}
