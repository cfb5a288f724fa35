/*
 * Holds the image, text and movement references for one card's visual. Awake fills in any field
 * left unset in the Inspector by looking on this object, its children and named direct children.
 * EnsureReferences is public, so other code can run the same lookup again before it uses the
 * fields.
 */
using Game_Table.Cards;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game_Table.Player
{
    public class CardView : MonoBehaviour
    {
        public Image cardImage;
        public CardMovement cardMovement;
        public FlipCard flipCard;

        public TextMeshProUGUI eventName;
        public TextMeshProUGUI eventDate;
        public TextMeshProUGUI eventDesc;
        public Image magnifierImage;

        private void Awake()
        {
            EnsureReferences();
        }

        /// <summary>
        /// Only fields that are still null get looked up, so references set in the Inspector are
        /// kept.
        /// </summary>
        public void EnsureReferences()
        {
            if (cardMovement is null)
            {
                cardMovement = GetComponent<CardMovement>();
            }

            if (flipCard is null)
            {
                // Passing true also finds a FlipCard on an inactive child. The search covers this
                // object as well as its descendants.
                flipCard = GetComponentInChildren<FlipCard>(true);
            }

            if (cardImage is null)
            {
                cardImage = GetComponent<Image>();
            }

            if (magnifierImage is null)
            {
                // Transform.Find matches names under this transform, not the whole hierarchy, so a
                // renamed child leaves this field null.
                magnifierImage = FindImage("Magnifier");
            }

            if (eventName is null)
            {
                eventName = FindText("Event Name");
            }

            if (eventDate is null)
            {
                eventDate = FindText("Event Date");
            }

            if (eventDesc is null)
            {
                eventDesc = FindText("Event Description");
            }
        }

        private Image FindImage(string childName)
        {
            var child = transform.Find(childName);
            // If no child has that name, null is returned instead of calling GetComponent on a
            // missing transform.
            return child ? child.GetComponent<Image>() : null;
        }

        private TextMeshProUGUI FindText(string childName)
        {
            var child = transform.Find(childName);
            return child ? child.GetComponent<TextMeshProUGUI>() : null;
        }
    }
}
