/*
 * Displays another player's hand in a fixed row of sprite slots and animates its changes. SyncHand
 * either flies a single drawn card from the deck or hard-replaces the hand. _handVersion lets
 * replace, clear and newer draws cancel a draw still waiting on its animation. Discards send
 * temporary sprite clones to a target point, the deck check flips each visible card in turn, and
 * the logo and ready-stroke children are found lazily and toggled for connection and ready state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Game_Table.Cards;
using Game_Table.Deck;

public class RemoteEnemyHandView : MonoBehaviour
{    
    private const string WrapperObjectName = "Wrapper";
    private const float DiscardAnimationDuration = 0.35f;
    private const string EnemyLogoNamePrefix = "Enemy Logo";
    private const string ReadyStrokeName = "Ready Stroke";

    [SerializeField] private SpriteRenderer[] cardSlots;
    [SerializeField] private Deck deck;

    private readonly List<Card> _currentHand = new List<Card>();
    // Changed by every replace, clear and draw, so a draw still in flight knows it was overtaken.
    private int _handVersion;
    private Coroutine _takeCard;
    private GameObject _enemyLogo;
    private GameObject _readyStroke;

    public void ReplaceHand(IReadOnlyList<Card> cards)
    {
        // Bumping the version makes any pending draw skip adding its card after this replace.
        _handVersion++;
        _currentHand.Clear();

        // Cards past the slot count are dropped from _currentHand too: with 5 slots and 7 cards
        // only the first 5 are kept.
        for (var i = 0; i < cardSlots.Length; i++)
        {
            var hasCard = cards != null && i < cards.Count;
            cardSlots[i].sprite = hasCard ? cards[i].FrontImage : null;
            cardSlots[i].enabled = hasCard;

            if (hasCard)
                _currentHand.Add(cards[i]);
        }
    }

    public void SetConnectionState(bool isConnected)
    {
        EnsureIndicatorReferences();

        // Once the match has started the logo is hidden whatever the caller passes.
        if (NetworkGameState.Instance != null && NetworkGameState.Instance.IsMatchStarted)
            isConnected = false;

        if (_enemyLogo != null)
            _enemyLogo.SetActive(isConnected);

        // Disconnecting also clears the ready stroke, and connecting does not bring it back.
        if (!isConnected && _readyStroke != null)
            _readyStroke.SetActive(false);
    }

    public void SetReadyState(bool isReady)
    {
        EnsureIndicatorReferences();

        if (_readyStroke != null)
            _readyStroke.SetActive(isReady);
    }

    public async void SyncHand(IReadOnlyList<Card> cards)
    {
        // Copied so later changes to the caller's list do not leak in; null becomes an empty hand,
        // which clears every slot.
        var incomingCards = cards != null ? new List<Card>(cards) : new List<Card>();

        // Animate only the simple "drew one card" case. Reconnect, respawn, or state repair
        // should always hard-sync the hand without restarting card-by-card animations.
        if (IsSimpleAppend(_currentHand, incomingCards))
        {
            await AnimateTakeOneCard(incomingCards[incomingCards.Count - 1]);
            return;
        }

        ReplaceHand(incomingCards);
    }
    
    async Task AnimateTakeOneCard(Card card)
    {
        if (card == null)
            return;

        var spawnedCard = SpawnCard(card);
        if (spawnedCard == null)
        {
            // Without a deck or its first card there is nothing to fly from, so the card is added
            // at once through a full replace.
            ReplaceHand(AppendToCurrent(card));
            return;
        }

        try
        {
            // Only one slide runs at a time, and SpawnCard has already removed the previous
            // wrapper.
            if (_takeCard != null)
                StopCoroutine(_takeCard);
            _takeCard = StartCoroutine(TakeCard(spawnedCard.transform, transform.position, 0.3f));

            // The animation object is temporary. The actual hidden card enters the hand only
            // after the drop animation completes, unless another sync or a discard came first.
            var handVersion = ++_handVersion;
            // The 300 ms wait matches the 0.3 s slide, and Unity's synchronization context resumes
            // here on the main thread. Because the version was just incremented, an earlier draw
            // still waiting is overtaken and only the newest adds its card.
            await Task.Delay(300);
            if (handVersion != _handVersion)
                return;
            _currentHand.Add(card);
            UpdateCardVisuals();
        }
        finally
        {
            // Runs whether the card was added, overtaken or an exception occurred, and the Unity
            // null check skips a wrapper already destroyed by ClearTransientWrappers.
            if (spawnedCard)
                Destroy(spawnedCard);
        }
    }

    private IEnumerator TakeCard(
        Transform objTransform,
        Vector3 targetPosition,
        float duration)
    {
        // The start is captured once, so the position moves linearly in time: at 0.15 s of 0.3 s
        // the card is halfway to the target.
        var startPosition = objTransform.position;
        var elapsedTime = 0f;

        while (elapsedTime < duration)
        {
            objTransform.position = Vector3.Lerp(
                startPosition,
                targetPosition,
                elapsedTime / duration);
            elapsedTime += Time.deltaTime;
            yield return null;
        }
    }

    private GameObject SpawnCard(Card card)
    {
        // Removes leftover wrappers before a new one is made.
        ClearTransientWrappers();

        if (deck == null || deck.firstCard == null)
            return null;

        var wrapperObject = new GameObject(WrapperObjectName);
        wrapperObject.transform.SetParent(transform, false);
        wrapperObject.transform.position = deck.FirstCardWorldPosition;
        wrapperObject.transform.rotation = Quaternion.identity;

        var spriteRenderer = wrapperObject.AddComponent<SpriteRenderer>();
        spriteRenderer.sprite = card.FrontImage;
        // Two above the deck's first card so the flying card draws over it, and the scale matches
        // the deck's sprite size.
        spriteRenderer.sortingOrder = deck.FirstCardSortingOrder + 2;
        spriteRenderer.transform.localScale = deck.GetSpriteScale(card.FrontImage);

        return wrapperObject;
    }
    
    private void UpdateCardVisuals()
    {
        for (var i = 0; i < cardSlots.Length; i++)
        {
            var hasCard = i < _currentHand.Count;
            cardSlots[i].sprite = hasCard ? _currentHand[i].FrontImage : null;
            cardSlots[i].enabled = hasCard;
        }
    }
    
    public void AnimateDiscardAllCardsTo(Vector3 targetPosition)
    {
        // Cards beyond the slot count have no renderer and get no clone.
        for (var i = _currentHand.Count - 1; i >= 0; i--)
        {
            var sourceRenderer = i < cardSlots.Length ? cardSlots[i] : null;
            // Clones are top-level objects, so clearing the hand and its wrappers right after does
            // not remove them while they fly.
            var cloneObject = CreateDiscardClone(sourceRenderer);
            if (cloneObject != null)
                StartCoroutine(AnimateDiscardClone(cloneObject.transform, targetPosition));
        }

        ClearVisualHandOnly();
    }

    public void AnimateDeckCheck(float perCardDuration = 0.3f, float delayBetweenCards = 0.12f)
    {
        StartCoroutine(AnimateDeckCheckRoutine(perCardDuration, delayBetweenCards));
    }

    public IReadOnlyList<SpriteRenderer> GetVisibleCardRenderers()
    {
        // Returns a new list, a snapshot of the slots visible at call time.
        return cardSlots.Where(slot => slot != null && slot.enabled && slot.sprite != null).ToList();
    }

    public void SetCardVisualsEnabled(bool isEnabled)
    {
        foreach (var slot in cardSlots)
        {
            // Empty slots are skipped so enabling never shows a slot with no sprite.
            if (slot == null || slot.sprite == null)
                continue;

            slot.enabled = isEnabled;
        }
    }
    
    public void ClearVisualHandOnly()
    {
        _handVersion++;
        _currentHand.Clear();
        UpdateCardVisuals();
        ClearTransientWrappers();
    }

    private List<Card> AppendToCurrent(Card card)
    {
        var result = new List<Card>(_currentHand);
        result.Add(card);
        return result;
    }

    private GameObject CreateDiscardClone(SpriteRenderer sourceRenderer)
    {
        if (!sourceRenderer || !sourceRenderer.sprite)
            return null;

        // Scale comes from the deck's sprite scale when a deck is set, otherwise from the slot's
        // world scale, since the clone has no parent.
        var cloneObject = new GameObject("Discard Clone")
        {
            transform =
            {
                position = sourceRenderer.transform.position,
                rotation = sourceRenderer.transform.rotation,
                localScale = deck != null ? deck.GetSpriteScale(sourceRenderer.sprite) : sourceRenderer.transform.lossyScale
            }
        };

        var cloneRenderer = cloneObject.AddComponent<SpriteRenderer>();
        cloneRenderer.sprite = sourceRenderer.sprite;
        cloneRenderer.sortingLayerID = sourceRenderer.sortingLayerID;
        // Ten orders above the slot so the clone draws over the slot row.
        cloneRenderer.sortingOrder = sourceRenderer.sortingOrder + 10;
        cloneRenderer.color = sourceRenderer.color;
        return cloneObject;
    }
    
    private void ClearTransientWrappers()
    {
        // Destroy is deferred to the end of the frame, so removing children does not disturb this
        // loop.
        foreach (Transform child in transform)
        {
            if (child && child.name == WrapperObjectName)
                Destroy(child.gameObject);
        }
    }

    private IEnumerator AnimateDiscardClone(Transform cloneTransform, Vector3 targetPosition)
    {
        var startPosition = cloneTransform.position;
        var elapsed = 0f;

        while (elapsed < DiscardAnimationDuration)
        {
            cloneTransform.position = Vector3.Lerp(startPosition, targetPosition, elapsed / DiscardAnimationDuration);
            elapsed += Time.deltaTime;
            yield return null;
        }

        // Snaps to the exact target before destroying, since the last lerp step stops short of 1.
        cloneTransform.position = targetPosition;
        Destroy(cloneTransform.gameObject);
    }

    private IEnumerator AnimateDeckCheckRoutine(float perCardDuration, float delayBetweenCards)
    {
        // The list is fixed at start, so cards hidden during the routine still flip.
        var visibleCardRenderers = GetVisibleCardRenderers();

        foreach (var cardRenderer in visibleCardRenderers)
        {
            if (cardRenderer != null)
                yield return AnimateSingleCardFlip(cardRenderer.transform, perCardDuration);

            // The pause also follows the last card.
            if (delayBetweenCards > 0f)
                yield return new WaitForSeconds(delayBetweenCards);
        }
    }

    private static IEnumerator AnimateSingleCardFlip(Transform cardTransform, float duration)
    {
        var originalScale = cardTransform.localScale;
        // Each half takes half the duration: with 0.3 s the width shrinks to 0 over 0.15 s, then
        // grows back over 0.15 s.
        var halfDuration = duration * 0.5f;
        var elapsed = 0f;

        while (elapsed < halfDuration)
        {
            var t = elapsed / halfDuration;
            cardTransform.localScale = new Vector3(
                Mathf.Lerp(originalScale.x, 0f, t),
                originalScale.y,
                originalScale.z);
            elapsed += Time.deltaTime;
            yield return null;
        }

        cardTransform.localScale = new Vector3(0f, originalScale.y, originalScale.z);

        elapsed = 0f;
        while (elapsed < halfDuration)
        {
            var t = elapsed / halfDuration;
            cardTransform.localScale = new Vector3(
                Mathf.Lerp(0f, originalScale.x, t),
                originalScale.y,
                originalScale.z);
            elapsed += Time.deltaTime;
            yield return null;
        }

        cardTransform.localScale = originalScale;
    }

    /// <summary>
    /// True only when incoming is current plus one card with matching ids in order: [A,B] to
    /// [A,B,C] animates, while [A,B] to [A,C,D] or any null entry replaces; an empty hand going to
    /// one card also counts.
    /// </summary>
    private static bool IsSimpleAppend(IReadOnlyList<Card> currentCards, IReadOnlyList<Card> incomingCards)
    {
        if (incomingCards.Count != currentCards.Count + 1)
            return false;

        for (var i = 0; i < currentCards.Count; i++)
        {
            if (currentCards[i] == null || incomingCards[i] == null)
                return false;

            if (currentCards[i].Id != incomingCards[i].Id)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Cached lazily, and the Unity null check means a destroyed indicator is searched for again.
    /// </summary>
    private void EnsureIndicatorReferences()
    {
        if (_enemyLogo == null)
            _enemyLogo = FindChildByPrefix(transform, EnemyLogoNamePrefix);

        if (_readyStroke == null)
            _readyStroke = FindChildByName(transform, ReadyStrokeName);
    }

    /// <summary>
    /// Searches inactive children and the root itself, returning the first exact name match in
    /// hierarchy order.
    /// </summary>
    private static GameObject FindChildByName(Transform root, string childName)
    {
        foreach (var child in root.GetComponentsInChildren<Transform>(true))
        {
            if (child != null && child.name == childName)
                return child.gameObject;
        }

        return null;
    }

    private static GameObject FindChildByPrefix(Transform root, string childNamePrefix)
    {
        foreach (var child in root.GetComponentsInChildren<Transform>(true))
        {
            // Matches any name starting with the prefix, and the first one found wins.
            if (child != null && child.name.StartsWith(childNamePrefix))
                return child.gameObject;
        }

        return null;
    }
}
