/*
 * Manages the local player's hand of up to two shtukovina cards. It draws them from the shared
 * shtukovins deck when that deck is clicked, shows each as an animated card view, auto-uses some
 * on draw, and lets the player click a resistor to place it or a coil to activate it. Shared state
 * is three parallel slot-indexed arrays (card, view object, used flag) plus a list of cards whose
 * effects are active. Draw and card clicks arrive through static events subscribed in OnEnable,
 * and the scene objects looked up in Start supply the hand, deck and display the animations need.
 * After active cards change, the CPU count and coil flags are pushed to the server in network
 * games, and a completed draw advances the turn unless a Transistor was auto-used.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game_Table.Cards.Shtukovins;
using Game_Table.Controllers;
using Game_Table.Enums;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game_Table.Player
{
    public class ShtukovinsPlayerDeck : MonoBehaviour
    {
        /// <summary>
        /// Only the GameObject with exactly this name (ordinal comparison) runs the component;
        /// copies on other objects disable themselves in Awake.
        /// </summary>
        private const string PrimaryPlayerDeckObjectName = "PlayerDeck";
        /// <summary>
        /// Number of hand slots; every slot array is sized by it, and GetCardTargetPosition lays
        /// out slot 0 on the left and any other slot on the right.
        /// </summary>
        private const int MaxShtukovins = 2;
        /// <summary>
        /// Length in seconds of the draw animation; AutoUseShtukovina also waits this long so the
        /// card has arrived before its use animation starts.
        /// </summary>
        private const float SpawnDuration = 0.25f;
        /// <summary>
        /// Hand width used for slot layout when no hand RectTransform is found or its width is not
        /// positive.
        /// </summary>
        private const float FallbackHandWidth = 360f;
        private const float HoverOffset = 250f;

        /// <summary>
        /// View object per slot; HandleCardClicked maps a clicked view back to its slot by
        /// searching this array, so an entry is nulled as soon as its view is destroyed or
        /// detached.
        /// </summary>
        private readonly GameObject[] _spawnedShtukovins = new GameObject[MaxShtukovins];
        /// <summary>
        /// Card per slot; null means free for GetFirstFreeIndex. A used CPU or resistor stays here
        /// with its used flag set, keeping the slot occupied until a discard or reset frees it.
        /// </summary>
        private readonly IShtukovina[] _playerSHDeck = new IShtukovina[MaxShtukovins];
        /// <summary>
        /// True when the card in the same slot has been used; such slots ignore clicks but still
        /// hold their card.
        /// </summary>
        private readonly bool[] _usedShtukovins = new bool[MaxShtukovins];
        /// <summary>
        /// Cards whose effects are currently active (CPU, InductorCoil, TeslaCoil); the server sync
        /// methods and the coil queries read this list.
        /// </summary>
        private readonly List<IShtukovina> _activeShtukovins = new List<IShtukovina>();

        private Canvas _canvas;
        private Transform _handTransform;
        private RectTransform _handRectTransform;
        private ShtukovinsInUseDisplay _inUseDisplay;
        private ShtukovinsDeck _shtukovinsDeck;
        private PlayerDeck _playerDeck;
        private RectTransform _useFocusRect;

        /// <summary>
        /// Slot of the resistor currently focused for placement, or -1 when none; only one resistor
        /// can be focused at a time.
        /// </summary>
        private int _focusedResistorIndex = -1;

        /// <summary>
        /// Exposes the slot array read-only; entries may be null for free slots and may hold used
        /// cards still occupying their slot.
        /// </summary>
        public IReadOnlyList<IShtukovina> PlayerShtukovins => _playerSHDeck;

        private bool IsPrimaryPlayerDeckObject =>
            string.Equals(gameObject.name, PrimaryPlayerDeckObjectName, System.StringComparison.Ordinal);

        /// <summary>
        /// Every mode other than Bots is treated as a network game, which switches turn checks,
        /// turn advancing and server syncing to the networked player state.
        /// </summary>
        private static bool IsNetworkGame => GameModeConfig.Mode != GameMode.Bots;

        private void Awake()
        {
            // Disabling here keeps a stray copy from caching references or acting on the shared
            // static events.
            if (!IsPrimaryPlayerDeckObject)
            {
                enabled = false;
                Debug.LogWarning($"ShtukovinsPlayerDeck on '{gameObject.name}' is disabled. Only '{PrimaryPlayerDeckObjectName}' should control player shtukovins.");
                return;
            }

            // Canvas and PlayerDeck are required by TakeShtukovina; if either is missing, draws
            // only log a warning.
            _canvas = GetComponentInChildren<Canvas>();
            _playerDeck = GetComponent<PlayerDeck>();
        }

        /// <summary>
        /// Scene lookups run in Start, after every object's Awake, so the named scene objects can
        /// be found; each Ensure method logs and leaves its field null when its object is absent.
        /// </summary>
        private void Start()
        {
            EnsureShtukovinsDeckExists();
            EnsureHandExists();
            EnsureInUseDisplayExists();
            EnsureUseFocusExists();
        }

        private void OnEnable()
        {
            // The name check is repeated here because the events are static; only the primary
            // object may subscribe, and OnDisable mirrors it so unsubscribing matches subscribing.
            if (!IsPrimaryPlayerDeckObject)
            {
                return;
            }

            ShtukovinsDeck.OnDeckClicked += TakeShtukovina;
            SHCardView.OnCardClicked += HandleCardClicked;
            CheckPlayerDeck.OnDeckDestroyed += HandlePlayerDeckDestroyed;
        }

        private void OnDisable()
        {
            if (!IsPrimaryPlayerDeckObject)
            {
                return;
            }

            ShtukovinsDeck.OnDeckClicked -= TakeShtukovina;
            SHCardView.OnCardClicked -= HandleCardClicked;
            CheckPlayerDeck.OnDeckDestroyed -= HandlePlayerDeckDestroyed;
        }

        private void EnsureShtukovinsDeckExists()
        {
            GameObject deckObject = GameObject.Find("Shtukovins Deck");
            if (!deckObject)
            {
                Debug.LogWarning("Не найден объект 'Shtukovins Deck' в сцене.");
                return;
            }

            _shtukovinsDeck = deckObject.GetComponent<ShtukovinsDeck>();
            if (!_shtukovinsDeck)
            {
                _shtukovinsDeck = deckObject.AddComponent<ShtukovinsDeck>();
            }

            // Each child collider of the deck gets a click handler, skipping ones that already
            // have it, so repeated calls never stack duplicate handlers.
            BoxCollider2D[] childColliders = deckObject.GetComponentsInChildren<BoxCollider2D>();
            foreach (BoxCollider2D childCollider in childColliders)
            {
                if (!childCollider.TryGetComponent(out ShtukovinsDeckChildClickHandler _))
                {
                    childCollider.gameObject.AddComponent<ShtukovinsDeckChildClickHandler>();
                }
            }
        }

        private void EnsureHandExists()
        {
            // GameObject.Find returns only active objects; when the hand is missing,
            // SpawnShtukovinaView parents new cards to the player's Canvas instead.
            GameObject handObject = GameObject.Find("Shtukovins Hand");
            if (!handObject)
            {
                Debug.LogWarning("Не найден объект 'Shtukovins Hand' в сцене. Будет использован Canvas игрока.");
                return;
            }

            _handTransform = handObject.transform;
            _handRectTransform = handObject.GetComponent<RectTransform>();
            if (!_handRectTransform)
            {
                _handRectTransform = handObject.AddComponent<RectTransform>();
            }
        }

        private void EnsureInUseDisplayExists()
        {
            // FindSceneObject is used rather than GameObject.Find so the display is found even
            // while its object is inactive.
            GameObject inUseObject = FindSceneObject("Shtukovins in Use");
            if (!inUseObject)
            {
                Debug.LogWarning("Не найден объект 'Shtukovins in Use'.");
                return;
            }

            _inUseDisplay = inUseObject.GetComponent<ShtukovinsInUseDisplay>();
            if (!_inUseDisplay)
            {
                _inUseDisplay = inUseObject.AddComponent<ShtukovinsInUseDisplay>();
            }
        }

        private void EnsureUseFocusExists()
        {
            // Already resolved once, so the scene search is not repeated.
            if (_useFocusRect)
            {
                return;
            }

            // When not found, _useFocusRect stays null and is passed as null to FocusForUse.
            GameObject focusObject = FindSceneObject("Shtukovin to Use");
            if (!focusObject)
            {
                Debug.LogWarning("Не найден объект 'Shukovin to Use'. Для резистора будет использован центр Canvas.");
                return;
            }

            _useFocusRect = focusObject.GetComponent<RectTransform>();
            if (!_useFocusRect)
            {
                _useFocusRect = focusObject.AddComponent<RectTransform>();
            }
        }

        /// <summary>
        /// Handles a click on the shared shtukovins deck. Guards run in order: not the local turn
        /// or not ready returns silently or with a warning; a forced card take, an empty player
        /// deck, or both slots full play the deck's blocked animation; an empty shtukovins deck
        /// returns silently. Only a successful draw reaches AdvanceTurn.
        /// </summary>
        private void TakeShtukovina()
        {
            if (!IsLocalPlayersTurn())
            {
                return;
            }

            if (!_playerDeck || !_canvas)
            {
                Debug.LogWarning("ShtukovinsPlayerDeck is not ready to draw a shtukovina.");
                return;
            }

            if (ShtukovinaEffects.ForcePlayerTakeCard)
            {
                _shtukovinsDeck?.PlayBlockedAnimation();
                return;
            }

            if (_playerDeck.CardCount <= 0)
            {
                _shtukovinsDeck?.PlayBlockedAnimation();
                return;
            }

            if (!_shtukovinsDeck || !_shtukovinsDeck.HasCards)
            {
                return;
            }

            int freeIndex = GetFirstFreeIndex();
            if (freeIndex < 0)
            {
                _shtukovinsDeck.PlayBlockedAnimation();
                return;
            }

            // The card is stored in the first free slot and marked unused before its view is
            // spawned, so the view can be recorded against that slot.
            IShtukovina shtukovina = _shtukovinsDeck.TakeTopCard();
            if (shtukovina == null)
            {
                return;
            }

            _playerSHDeck[freeIndex] = shtukovina;
            _usedShtukovins[freeIndex] = false;

            SHCardView spawnedCard = SpawnShtukovinaView(shtukovina, freeIndex);
            // Auto-use needs a spawned view; if the prefab failed to load, the card stays in its
            // slot like a normal draw.
            if (shtukovina.AutoUse && spawnedCard)
            {
                // Non-CPU auto-used cards give up their slot at once, so the next draw can take it
                // while their animation still plays; a CPU keeps its slot and is marked used after
                // the animation.
                if (shtukovina is not CPU)
                {
                    _playerSHDeck[freeIndex] = null;
                    _spawnedShtukovins[freeIndex] = null;
                }

                // The effect applies immediately at draw time, not after the animation.
                shtukovina.Use();
                StartCoroutine(AutoUseShtukovina(spawnedCard, shtukovina, freeIndex));

                // A Transistor skips AdvanceTurn here; after its animation, AutoUseShtukovina
                // calls Transistor.StartAfterAutoUse instead.
                if (shtukovina is Transistor)
                {
                    return;
                }
            }

            AdvanceTurn();
        }

        /// <summary>
        /// Scans slots in order, so with slot 0 free and slot 1 taken this returns 0; returns -1
        /// when both hold a card, used or not.
        /// </summary>
        private int GetFirstFreeIndex()
        {
            for (int i = 0; i < _playerSHDeck.Length; i++)
            {
                if (_playerSHDeck[i] == null)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Creates the card view under the hand (or the Canvas), places it at the deck's first-card
        /// position converted into the parent's local space, and slides it to its slot position.
        /// Returns null without a Canvas or prefab, leaving the slot's view entry unchanged.
        /// </summary>
        private SHCardView SpawnShtukovinaView(IShtukovina shtukovina, int index)
        {
            if (!_canvas)
            {
                return null;
            }

            if (!_handTransform)
            {
                EnsureHandExists();
            }

            SHCardView cardPrefab = Resources.Load<SHCardView>("Shtukovina");
            if (!cardPrefab)
            {
                Debug.LogError("ShtukovinsPlayerDeck: missing 'Shtukovina' prefab in Resources.");
                return null;
            }

            // The hand RectTransform is preferred; without it the Canvas transform serves as both
            // parent and layout space.
            RectTransform parentRect = _handRectTransform ? _handRectTransform : _canvas.transform as RectTransform;
            SHCardView spawnedCard = Instantiate(cardPrefab, parentRect);
            ConfigureView(spawnedCard, shtukovina);

            Vector3 deckWorldPosition = _shtukovinsDeck ? _shtukovinsDeck.FirstCardPosition : transform.position;
            RectTransform spawnedRect = spawnedCard.GetComponent<RectTransform>();
            // The deck sits in world space, so its position is converted into the parent's local
            // space before being used as the starting anchored position.
            Vector3 localDeckPosition = parentRect.InverseTransformPoint(deckWorldPosition);
            Vector2 endPosition = GetCardTargetPosition(index, spawnedRect, parentRect);

            spawnedRect.anchoredPosition = localDeckPosition;
            spawnedCard.transform.rotation = Quaternion.identity;
            StartCoroutine(MoveToPosition(spawnedRect, endPosition, SpawnDuration));

            // The view receives its resting position and the hover offset of 250 at once, while
            // the move coroutine is still running.
            spawnedCard.SetLayout(endPosition, HoverOffset);
            // Recording the view's GameObject lets HandleCardClicked map clicks back to this slot.
            _spawnedShtukovins[index] = spawnedCard.gameObject;
            return spawnedCard;
        }

        /// <summary>
        /// Runs after an auto-used draw: waits for the draw move to finish, plays the use animation
        /// toward a reserved in-use slot for persistent cards, then records the card as active,
        /// syncs with the server and destroys the view.
        /// </summary>
        private IEnumerator AutoUseShtukovina(SHCardView cardView, IShtukovina shtukovina, int index)
        {
            yield return new WaitForSeconds(SpawnDuration);

            if (!_inUseDisplay)
            {
                EnsureInUseDisplayExists();
            }

            RectTransform inUseFocusRect = null;
            System.Action releaseInUseSlot = null;
            // Only CPU and coil cards reserve an in-use slot; for other cards the animation gets a
            // null target and release action.
            if (_inUseDisplay && ShouldMoveToInUse(shtukovina))
            {
                _inUseDisplay.TryReserveSlot(shtukovina.Title, out inUseFocusRect, out releaseInUseSlot);
            }

            yield return cardView.PlayAutoUseAnimation(_canvas.rootCanvas, inUseFocusRect, releaseInUseSlot);

            if (ShouldMoveToInUse(shtukovina))
            {
                _activeShtukovins.Add(shtukovina);
            }

            // Both syncs run for every auto-used card and only send anything in network games.
            SyncCpuCountWithServer();
            SyncPersistentShtukovinsWithServer();

            // A CPU card stays in _playerSHDeck as the record of its slot, marked used. Other cards
            // released their slot when drawn, so a card drawn since keeps it.
            if (shtukovina is CPU)
            {
                _spawnedShtukovins[index] = null;
                _usedShtukovins[index] = true;
            }

            Destroy(cardView.gameObject);

            if (shtukovina is Transistor)
            {
                Transistor.StartAfterAutoUse(_playerDeck);
                yield break;
            }
        }

        /// <summary>
        /// Card clicks act only on the local turn and only for views found in the slot array.
        /// Unused coils are activated, and unused resistors toggle focus: clicking the focused
        /// resistor cancels, while a different resistor is ignored while one is focused or when the
        /// placement controller reports no available gap.
        /// </summary>
        private void HandleCardClicked(SHCardView cardView)
        {
            if (!cardView || !IsLocalPlayersTurn())
            {
                return;
            }

            int spawnedIndex = System.Array.FindIndex(_spawnedShtukovins, spawned => spawned == cardView.gameObject);
            if (spawnedIndex < 0)
            {
                return;
            }

            if (_usedShtukovins[spawnedIndex] || !_playerDeck)
            {
                return;
            }
            if (_playerSHDeck[spawnedIndex] is InductorCoil or TeslaCoil)
            {
                StartCoroutine(ActivatePersistentShtukovina(spawnedIndex, cardView));
                return;
            }

            if (_playerSHDeck[spawnedIndex] is not Resistor)
            {
                return;
            }

            ResistorPlacementController placementController = _playerDeck.GetResistorPlacementController();
            // Checked before the gap test so a focused resistor can always be cancelled, even when
            // no gap remains.
            if (_focusedResistorIndex == spawnedIndex)
            {
                StartCoroutine(CancelResistorUse(spawnedIndex, cardView));
                return;
            }

            if (!placementController || placementController.HasAvailableGap == false)
            {
                return;
            }

            if (_focusedResistorIndex >= 0)
            {
                return;
            }

            StartCoroutine(FocusResistorUse(spawnedIndex, cardView, placementController));
        }

        /// <summary>
        /// Interaction is disabled and the focused index set before the focus animation starts. The
        /// index is then checked again after the animation because a cancel during it resets the
        /// index to -1, and placement must not begin in that case.
        /// </summary>
        private IEnumerator FocusResistorUse(int cardIndex, SHCardView cardView, ResistorPlacementController placementController)
        {
            SetDecksInteractionEnabled(false);
            _focusedResistorIndex = cardIndex;

            yield return cardView.FocusForUse(_canvas.rootCanvas, _useFocusRect);

            if (_focusedResistorIndex != cardIndex)
            {
                yield break;
            }

            // The argument passed to the placement callback is ignored; completing placement uses
            // the slot and view captured here.
            placementController.BeginPlacement(_ =>
            {
                StartCoroutine(CompleteResistorUse(cardIndex, cardView));
            });
        }

        /// <summary>
        /// Cancels any pending placement, animates the card back and re-enables interaction; the
        /// focus index is cleared only if no other resistor has taken focus since.
        /// </summary>
        private IEnumerator CancelResistorUse(int cardIndex, SHCardView cardView)
        {
            _playerDeck?.GetResistorPlacementController()?.CancelPlacement();
            yield return cardView.ReturnFromFocus(_canvas.rootCanvas);
            SetDecksInteractionEnabled(true);

            if (_focusedResistorIndex == cardIndex)
            {
                _focusedResistorIndex = -1;
            }
        }

        /// <summary>
        /// Called when placement finishes: applies the card's effect, returns the view, then marks
        /// the slot used so it stays occupied by the resistor until HandlePlayerDeckDestroyed or a
        /// discard frees it.
        /// </summary>
        private IEnumerator CompleteResistorUse(int cardIndex, SHCardView cardView)
        {
            _playerSHDeck[cardIndex]?.Use();
            yield return cardView.ReturnFromFocus(_canvas.rootCanvas);

            _usedShtukovins[cardIndex] = true;
            _spawnedShtukovins[cardIndex] = null;
            Destroy(cardView.gameObject);
            SetDecksInteractionEnabled(true);
            _focusedResistorIndex = -1;
        }

        /// <summary>
        /// Activates a clicked InductorCoil or TeslaCoil: locks interaction, animates the card into
        /// a reserved in-use slot, then applies its effect after the animation, records it as
        /// active, marks the slot used and syncs with the server.
        /// </summary>
        private IEnumerator ActivatePersistentShtukovina(int cardIndex, SHCardView cardView)
        {
            IShtukovina shtukovina = _playerSHDeck[cardIndex];
            if (shtukovina == null)
            {
                yield break;
            }

            SetDecksInteractionEnabled(false);

            if (!_inUseDisplay)
            {
                EnsureInUseDisplayExists();
            }

            RectTransform inUseFocusRect = null;
            System.Action releaseInUseSlot = null;
            if (_inUseDisplay)
            {
                _inUseDisplay.TryReserveSlot(shtukovina.Title, out inUseFocusRect, out releaseInUseSlot);
            }

            yield return cardView.PlayAutoUseAnimation(_canvas.rootCanvas, inUseFocusRect, releaseInUseSlot);

            shtukovina.Use();
            _activeShtukovins.Add(shtukovina);
            _usedShtukovins[cardIndex] = true;
            SyncCpuCountWithServer();
            SyncPersistentShtukovinsWithServer();
            _spawnedShtukovins[cardIndex] = null;
            Destroy(cardView.gameObject);
            SetDecksInteractionEnabled(true);
        }

        /// <summary>
        /// Resets resistor focus and interaction, then frees every slot holding a used resistor,
        /// destroying any view still attached to it.
        /// </summary>
        private void HandlePlayerDeckDestroyed()
        {
            _focusedResistorIndex = -1;
            SetDecksInteractionEnabled(true);

            for (int i = 0; i < _playerSHDeck.Length; i++)
            {
                if (_usedShtukovins[i] && _playerSHDeck[i] is Resistor)
                {
                    _playerSHDeck[i] = null;
                    _usedShtukovins[i] = false;
                    if (_spawnedShtukovins[i])
                    {
                        Destroy(_spawnedShtukovins[i]);
                        _spawnedShtukovins[i] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the active card at a list index (throws if out of range), unregisters a CPU's
        /// effect, removes the card's title from the in-use display and resyncs with the server.
        /// </summary>
        private void RemoveActiveShtukovina(int index)
        {
            IShtukovina removedShtukovina = _activeShtukovins[index];
            _activeShtukovins.RemoveAt(index);

            if (removedShtukovina is CPU)
            {
                ShtukovinaEffects.UnregisterCpu();
            }

            if (!_inUseDisplay)
            {
                EnsureInUseDisplayExists();
            }

            _inUseDisplay?.RemoveShtukovina(removedShtukovina.Title);
            SyncCpuCountWithServer();
            SyncPersistentShtukovinsWithServer();
        }

        private void ConfigureView(SHCardView shCardView, IShtukovina shtukovina)
        {
            if (_shtukovinsDeck)
            {
                shCardView.shWrapper.sprite = _shtukovinsDeck.FrontSprite;
            }

            shCardView.shName.text = shtukovina.Title;
            shCardView.description.text = shtukovina.Description;
            // The card image is loaded by title from Resources/Images; a missing image leaves the
            // sprite null.
            shCardView.shImage.sprite = Resources.Load<Sprite>($"Images/{shtukovina.Title}");
        }

        /// <summary>
        /// Returns the slot's resting position in the parent's space: the card's edge aligned with
        /// the hand's left edge for slot 0 and its right edge for any other slot. Example: hand
        /// centre x 0, width 360, card width 100 gives left x = 0 − 180 + 50 = −130 and right x =
        /// 130; y is the hand centre's y.
        /// </summary>
        private Vector2 GetCardTargetPosition(int index, RectTransform cardRect, RectTransform parentRect)
        {
            float cardWidth = cardRect.rect.width;
            Vector2 handCenter = Vector2.zero;
            float availableHandWidth = FallbackHandWidth;

            if (_handRectTransform)
            {
                // The hand centre is converted into the parent's space; when the parent is the
                // hand itself this is its own pivot.
                handCenter = parentRect.InverseTransformPoint(_handRectTransform.position);
                availableHandWidth = _handRectTransform.rect.width > 0f ? _handRectTransform.rect.width : FallbackHandWidth;
            }
            else if (_handTransform)
            {
                handCenter = parentRect.InverseTransformPoint(_handTransform.position);
            }

            float leftX = handCenter.x - (availableHandWidth * 0.5f) + (cardWidth * 0.5f);
            float rightX = handCenter.x + (availableHandWidth * 0.5f) - (cardWidth * 0.5f);
            float targetX = index == 0 ? leftX : rightX;

            return new Vector2(targetX, handCenter.y);
        }

        /// <summary>
        /// Interpolates the anchored position by elapsed/duration each frame and snaps to the end
        /// afterwards, so the card finishes exactly in place even if the last frame overshoots the
        /// duration.
        /// </summary>
        private static IEnumerator MoveToPosition(RectTransform target, Vector2 endPosition, float duration)
        {
            Vector2 startPosition = target.anchoredPosition;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                target.anchoredPosition = Vector2.Lerp(startPosition, endPosition, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }

            target.anchoredPosition = endPosition;
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects and assets; the hideFlags
        /// and scene checks keep only objects in a loaded scene, and the first name match wins.
        /// </summary>
        private static GameObject FindSceneObject(string objectName)
        {
            Transform[] allTransforms = Resources.FindObjectsOfTypeAll<Transform>();
            foreach (Transform candidate in allTransforms)
            {
                if (candidate.hideFlags != HideFlags.None)
                {
                    continue;
                }

                if (!candidate.gameObject.scene.IsValid())
                {
                    continue;
                }

                if (candidate.name == objectName)
                {
                    return candidate.gameObject;
                }
            }

            return null;
        }

        private static bool ShouldMoveToInUse(IShtukovina shtukovina)
        {
            return shtukovina is CPU or InductorCoil or TeslaCoil;
        }

        /// <summary>
        /// Toggles the player deck, every collider under the shtukovins deck (blocking draws) and
        /// every spawned card view together, so an animation or placement cannot be interrupted by
        /// other clicks.
        /// </summary>
        private void SetDecksInteractionEnabled(bool isEnabled)
        {
            _playerDeck?.SetDeckInteractionEnabled(isEnabled);

            if (_shtukovinsDeck)
            {
                BoxCollider2D[] deckColliders = _shtukovinsDeck.GetComponentsInChildren<BoxCollider2D>();
                foreach (BoxCollider2D deckCollider in deckColliders)
                {
                    deckCollider.enabled = isEnabled;
                }
            }

            foreach (GameObject spawnedShtukovina in _spawnedShtukovins)
            {
                if (spawnedShtukovina != null && spawnedShtukovina.TryGetComponent(out SHCardView cardView))
                {
                    cardView.SetInteractionEnabled(isEnabled);
                }
            }
        }

        /// <summary>
        /// Bots mode asks the TurnController whether the player owns the current turn; network mode
        /// requires a started match and a local owned player state whose turn it is, and returns
        /// false otherwise.
        /// </summary>
        private bool IsLocalPlayersTurn()
        {
            if (!IsNetworkGame)
            {
                return TurnController.Instance != null &&
                       TurnController.GetCurrentTurn() == TurnOwner.Player;
            }

            if (NetworkGameState.Instance == null || !NetworkGameState.Instance.IsMatchStarted)
            {
                return false;
            }

            NetworkPlayerState localState = NetworkPlayerState.FindLocalOwnedState();
            return localState != null && localState.IsCurrentTurn;
        }

        /// <summary>
        /// In network mode the turn is only requested from the server; nothing happens if no local
        /// owned state is found.
        /// </summary>
        private void AdvanceTurn()
        {
            if (!IsNetworkGame)
            {
                TurnController.Instance?.NextTurn();
                return;
            }

            NetworkPlayerState localState = NetworkPlayerState.FindLocalOwnedState();
            if (localState != null)
            {
                localState.RequestAdvanceTurnServerRpc();
            }
        }

        /// <summary>
        /// Full reset: cancels placement, clears placed resistors, unregisters each active CPU
        /// once, clears the active list and in-use display, destroys all views, empties every slot,
        /// re-enables interaction and syncs the empty state.
        /// </summary>
        public void ClearAllShtukovins()
        {
            _focusedResistorIndex = -1;
            _playerDeck?.GetResistorPlacementController()?.CancelPlacement();
            _playerDeck?.ClearPlacedResistors();

            foreach (IShtukovina shtukovina in _activeShtukovins)
            {
                if (shtukovina is CPU)
                {
                    ShtukovinaEffects.UnregisterCpu();
                }
            }

            _activeShtukovins.Clear();
            _inUseDisplay?.ClearAll();

            for (int i = 0; i < _spawnedShtukovins.Length; i++)
            {
                if (_spawnedShtukovins[i])
                {
                    Destroy(_spawnedShtukovins[i]);
                }
                _spawnedShtukovins[i] = null;
                _playerSHDeck[i] = null;
                _usedShtukovins[i] = false;
            }

            SetDecksInteractionEnabled(true);
            SyncCpuCountWithServer();
            SyncPersistentShtukovinsWithServer();
        }

        public void SetInteractionEnabled(bool isEnabled)
        {
            SetDecksInteractionEnabled(isEnabled);
        }

        public bool HasActiveInductorCoil()
        {
            return _activeShtukovins.Any(shtukovina => shtukovina is InductorCoil);
        }

        public bool HasActiveTeslaCoil()
        {
            return _activeShtukovins.Any(shtukovina => shtukovina is TeslaCoil);
        }

        /// <summary>
        /// Same as DiscardAllShtukovins with includeCpu true.
        /// </summary>
        public void DiscardForFailedCheck()
        {
            ClearHandShtukovins();
            ClearInUseShtukovins(includeCpu: true);
        }

        public void DiscardAllShtukovins(bool includeCpu)
        {
            ClearHandShtukovins();
            ClearInUseShtukovins(includeCpu);
        }

        /// <summary>
        /// Destroys every hand view but frees only slots whose card is unused; used slots keep
        /// their card so ClearInUseShtukovins can decide whether to keep it.
        /// </summary>
        private void ClearHandShtukovins()
        {
            for (int i = 0; i < _spawnedShtukovins.Length; i++)
            {
                if (_spawnedShtukovins[i])
                {
                    Destroy(_spawnedShtukovins[i]);
                }

                _spawnedShtukovins[i] = null;

                if (!_usedShtukovins[i])
                {
                    _playerSHDeck[i] = null;
                }
            }
        }

        /// <summary>
        /// Removes active cards and frees used slots, except CPUs when includeCpu is false, which
        /// stay both in the active list and in their used slots. Each removed CPU is unregistered
        /// and each removed card's title is taken off the in-use display before the server sync.
        /// </summary>
        private void ClearInUseShtukovins(bool includeCpu)
        {
            List<IShtukovina> cpuToKeep = new List<IShtukovina>();
            IShtukovina[] cpuUsedToKeep = new IShtukovina[MaxShtukovins];
            bool[] cpuUsedToKeepFlags = new bool[MaxShtukovins];

            foreach (IShtukovina shtukovina in _activeShtukovins)
            {
                if (shtukovina is CPU && !includeCpu)
                {
                    cpuToKeep.Add(shtukovina);
                    continue;
                }

                if (shtukovina is CPU)
                {
                    ShtukovinaEffects.UnregisterCpu();
                }

                _inUseDisplay?.RemoveShtukovina(shtukovina.Title);
            }

            _activeShtukovins.Clear();
            _activeShtukovins.AddRange(cpuToKeep);

            for (int i = 0; i < _playerSHDeck.Length; i++)
            {
                if (!_usedShtukovins[i])
                {
                    continue;
                }

                if (_playerSHDeck[i] is CPU && !includeCpu)
                {
                    cpuUsedToKeep[i] = _playerSHDeck[i];
                    cpuUsedToKeepFlags[i] = true;
                    continue;
                }

                _playerSHDeck[i] = null;
                _usedShtukovins[i] = false;
            }

            // Writes the kept CPU cards and used flags back into their original slots.
            for (int i = 0; i < cpuUsedToKeep.Length; i++)
            {
                if (cpuUsedToKeep[i] != null)
                {
                    _playerSHDeck[i] = cpuUsedToKeep[i];
                    _usedShtukovins[i] = cpuUsedToKeepFlags[i];
                }
            }

            SyncCpuCountWithServer();
            SyncPersistentShtukovinsWithServer();
        }

        /// <summary>
        /// Sends how many CPU cards are in the active list; for example, one active CPU and one
        /// coil sends 1.
        /// </summary>
        private void SyncCpuCountWithServer()
        {
            if (!IsNetworkGame)
            {
                return;
            }

            NetworkPlayerState localState = NetworkPlayerState.FindLocalOwnedState();
            if (localState == null)
            {
                return;
            }

            int cpuCount = _activeShtukovins.Count(shtukovina => shtukovina is CPU);
            localState.UpdateActiveCpuCountServerRpc(cpuCount);
        }

        /// <summary>
        /// Sends whether an InductorCoil and a TeslaCoil are each active, read from the active
        /// list.
        /// </summary>
        private void SyncPersistentShtukovinsWithServer()
        {
            if (!IsNetworkGame)
            {
                return;
            }

            NetworkPlayerState localState = NetworkPlayerState.FindLocalOwnedState();
            if (localState == null)
            {
                return;
            }

            localState.UpdatePersistentShtukovinsServerRpc(
                HasActiveInductorCoil(),
                HasActiveTeslaCoil());
        }
    }
}
