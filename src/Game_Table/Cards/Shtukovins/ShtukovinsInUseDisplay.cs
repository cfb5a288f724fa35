using System;
using UnityEngine;

namespace Game_Table.Cards.Shtukovins
{
    /// <summary>
    /// Scene component whose slots show the gadgets in use.
    /// </summary>
    public class ShtukovinsInUseDisplay : MonoBehaviour
    {
        public bool TryReserveSlot(string title, out RectTransform slot, out Action release)
        {
            slot = null;
            release = null;
            return false;
        }

        public void RemoveShtukovina(string title)
        {
        }

        public void ClearAll()
        {
        }
    }
}
