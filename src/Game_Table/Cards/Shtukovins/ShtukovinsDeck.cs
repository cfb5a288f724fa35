using System;
using UnityEngine;

namespace Game_Table.Cards.Shtukovins
{
    /// <summary>
    /// Scene component for the gadget pile.
    /// </summary>
    public class ShtukovinsDeck : MonoBehaviour
    {
        public static Action OnDeckClicked;

        public bool HasCards => false;
        public Vector3 FirstCardPosition => transform.position;
        public Sprite FrontSprite => null;

        public IShtukovina TakeTopCard()
        {
            return null;
        }

        public void PlayBlockedAnimation()
        {
        }

        public void TriggerClick()
        {
            OnDeckClicked?.Invoke();
        }
    }
}
