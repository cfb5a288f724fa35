/*
 * Makes two cards reported as wrong blink. While enabled it listens to FlipCard.OnFlipEnded, finds
 * each card's Image, and fades both together between their own color and a red tint. A run lasts
 * BlinkCount cycles of fade in, hold, fade out and hold, and then restores the colors. The images
 * and colors of the running blink are kept in fields, so a restart or OnDisable can restore them
 * after stopping it.
 */
using System.Collections;
using Game_Table.Player;
using UnityEngine;
using UnityEngine.UI;

namespace Game_Table.Cards 
{
    public class ShowInvalidCards : MonoBehaviour
    {
        private static readonly Color CorrectColor = Color.white;
        private static readonly Color IncorrectColor = new Color(1.0f, 0.25f, 0.25f, 1.0f);
        /// <summary>
        /// One cycle takes 0.18 + 0.05 + 0.18 + 0.05 = 0.46 s, so four cycles last about 1.84 s,
        /// plus frame rounding.
        /// </summary>
        private const int BlinkCount = 4;
        private const float FadeDuration = 0.18f;
        private const float HoldDuration = 0.05f;

        /// <summary>
        /// Set to true by FlipCard.Flip before it raises OnFlipEnded.
        /// </summary>
        public bool AnimatorIncorrect { get; set; }

        public Animator Animator { get; set; }

        private Coroutine _blinkCoroutine;
        private Image _firstImage, _secondImage;
        private Color _firstOriginal, _secondOriginal;

        private void StartAnimation(GameObject firstIncorrectCard, GameObject secondIncorrectCard)
        {
            // Both cards are needed; with only one incorrect card nothing blinks.
            if (!firstIncorrectCard || !secondIncorrectCard)
            {
                return;
            }

            // Restarting stops the previous blink and gives its cards back their original colors.
            if (_blinkCoroutine != null)
            {
                StopCoroutine(_blinkCoroutine);
                RestoreColors();
            }

            // Colors are restored before the new run starts, so it captures the real colors and
            // not a tint left mid-fade.
            _blinkCoroutine = StartCoroutine(BlinkIncorrectCards(firstIncorrectCard, secondIncorrectCard));
        }

        private void OnEnable()
        {
            FlipCard.OnFlipEnded += StartAnimation;
        }

        private void OnDisable()
        {
            FlipCard.OnFlipEnded -= StartAnimation;

            if (_blinkCoroutine != null)
            {
                StopCoroutine(_blinkCoroutine);
                RestoreColors();
                _blinkCoroutine = null;
            }
        }

        private IEnumerator BlinkIncorrectCards(GameObject firstIncorrectCard, GameObject secondIncorrectCard)
        {
            var firstImage = FindCardImage(firstIncorrectCard);
            var secondImage = FindCardImage(secondIncorrectCard);

            // A card without any Image ends the run before any field is written.
            if (!firstImage || !secondImage)
            {
                yield break;
            }

            // The colors are captured at the start, and kept so that a stopped blink can restore
            // them.
            var firstOriginal = _firstOriginal = firstImage.color;
            var secondOriginal = _secondOriginal = secondImage.color;
            (_firstImage, _secondImage) = (firstImage, secondImage);

            for (var i = 0; i < BlinkCount; i++)
            {
                // A single call fades both images with the same t, so they blink in step.
                yield return FadeGraphicColors(firstImage, firstOriginal, IncorrectColor, secondImage, secondOriginal, IncorrectColor, FadeDuration);
                yield return new WaitForSeconds(HoldDuration);
                // Each image fades back to its own original color.
                yield return FadeGraphicColors(firstImage, IncorrectColor, firstOriginal, secondImage, IncorrectColor, secondOriginal, FadeDuration);
                yield return new WaitForSeconds(HoldDuration);
            }

            RestoreColors();
            _blinkCoroutine = null;
        }

        private static IEnumerator FadeGraphicColors(Graphic firstGraphic, Color firstFrom, Color firstTo, Graphic secondGraphic, Color secondFrom, Color secondTo, float duration)
        {
            // A graphic destroyed during the blink ends this fade; the next wait and fade go on.
            if (!firstGraphic || !secondGraphic)
            {
                yield break;
            }

            var elapsed = 0f;

            while (elapsed < duration)
            {
                var t = elapsed / duration;
                firstGraphic.color = Color.Lerp(firstFrom, firstTo, t);
                secondGraphic.color = Color.Lerp(secondFrom, secondTo, t);
                elapsed += Time.deltaTime;
                yield return null;
            }

            firstGraphic.color = firstTo;
            secondGraphic.color = secondTo;
        }

        /// <summary>
        /// Looks for the image in order: CardView.cardImage, an Image on the card itself, then the
        /// first Image among its children, inactive ones included.
        /// </summary>
        private static Image FindCardImage(GameObject cardObject)
        {
            if (!cardObject)
            {
                return null;
            }

            var cardView = cardObject.GetComponent<CardView>();
            if (cardView && cardView.cardImage)
            {
                return cardView.cardImage;
            }

            var image = cardObject.GetComponent<Image>();
            if (image)
            {
                return image;
            }

            return cardObject.GetComponentInChildren<Image>(true);
        }

        /// <summary>
        /// Restores the images captured by the latest run, which may already be destroyed.
        /// </summary>
        private void RestoreColors()
        {
            SetColor(_firstImage, _firstOriginal);
            SetColor(_secondImage, _secondOriginal);
        }

        private static void SetColor(Graphic graphic, Color color)
        {
            // A null or destroyed graphic is skipped.
            if (!graphic)
            {
                return;
            }

            graphic.color = color;
        }
    }
}
