using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Game_Table.Cards.Shtukovins
{
    /// <summary>
    /// Scene component for the gadget pile: every gadget type shuffled in as many times as its
    /// Count.
    /// </summary>
    public class ShtukovinsDeck : MonoBehaviour
    {
        private const float BlockedShakeDuration = 0.3f;
        private const float BlockedShakeOffset = 12f;

        [SerializeField] private Sprite frontSprite;

        /// <summary>
        /// Raised by a click on any card of the pile, through ShtukovinsDeckChildClickHandler.
        /// </summary>
        public static Action OnDeckClicked;

        private readonly List<IShtukovina> _cards = new List<IShtukovina>();
        private Image[] _pileImages;
        private Coroutine _blockedCoroutine;
        private Vector3 _restPosition;

        public bool HasCards => _cards.Count > 0;
        public Sprite FrontSprite => frontSprite;

        /// <summary>
        /// A drawn card flies from the pile's top image, or from the pile itself when it has none.
        /// </summary>
        public Vector3 FirstCardPosition => _pileImages is { Length: > 0 }
            ? _pileImages[_pileImages.Length - 1].transform.position
            : transform.position;

        private void Awake()
        {
            _pileImages = GetComponentsInChildren<Image>();
            _restPosition = transform.position;

            var types = typeof(IShtukovina).Assembly.GetTypes()
                .Where(type => typeof(IShtukovina).IsAssignableFrom(type) && !type.IsInterface && !type.IsAbstract);
            foreach (var type in types)
            {
                var count = ((IShtukovina)Activator.CreateInstance(type)).Count;
                for (var i = 0; i < count; i++)
                {
                    _cards.Add((IShtukovina)Activator.CreateInstance(type));
                }
            }

            // Fisher–Yates shuffle, as for the discards.
            for (var i = _cards.Count - 1; i > 0; i--)
            {
                var j = UnityEngine.Random.Range(0, i + 1);
                (_cards[i], _cards[j]) = (_cards[j], _cards[i]);
            }
        }

        public IShtukovina TakeTopCard()
        {
            if (!HasCards)
            {
                return null;
            }

            var top = _cards[0];
            _cards.RemoveAt(0);

            // The pile's images go once its last card is drawn.
            foreach (var image in _pileImages.Where(image => image))
            {
                image.enabled = HasCards;
            }

            return top;
        }

        /// <summary>
        /// A short shake of the pile when a draw is refused; a new shake restarts from rest.
        /// </summary>
        public void PlayBlockedAnimation()
        {
            if (_blockedCoroutine != null)
            {
                StopCoroutine(_blockedCoroutine);
                transform.position = _restPosition;
            }

            _restPosition = transform.position;
            _blockedCoroutine = StartCoroutine(Shake());
        }

        private IEnumerator Shake()
        {
            var elapsed = 0f;
            while (elapsed < BlockedShakeDuration)
            {
                var offset = Mathf.Sin(elapsed / BlockedShakeDuration * Mathf.PI * 4f) * BlockedShakeOffset;
                transform.position = _restPosition + Vector3.right * offset;
                elapsed += Time.deltaTime;
                yield return null;
            }

            transform.position = _restPosition;
            _blockedCoroutine = null;
        }

        public void TriggerClick()
        {
            OnDeckClicked?.Invoke();
        }
    }
}
