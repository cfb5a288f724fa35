using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Game_Table.Cards.Shtukovins
{
    /// <summary>
    /// Scene component whose child images are the slots that show the gadgets in use, each by its
    /// "Images/{title}" icon.
    /// </summary>
    public class ShtukovinsInUseDisplay : MonoBehaviour
    {
        private Image[] _slots;
        private string[] _titles;

        private void Awake()
        {
            EnsureSlots();
        }

        /// <summary>
        /// Reserves the first free slot for a gadget on its way there. The release action shows the
        /// gadget in the slot once it has landed. False, with nulls, when every slot is taken.
        /// </summary>
        public bool TryReserveSlot(string title, out RectTransform slot, out Action release)
        {
            EnsureSlots();
            var index = Array.IndexOf(_titles, null);
            if (index < 0)
            {
                slot = null;
                release = null;
                return false;
            }

            _titles[index] = title;
            slot = _slots[index].rectTransform;
            release = () =>
            {
                // A slot freed while the gadget was still flying stays empty.
                if (_titles[index] != title)
                {
                    return;
                }

                _slots[index].sprite = Resources.Load<Sprite>($"Images/{title}");
                _slots[index].enabled = true;
            };
            return true;
        }

        public void RemoveShtukovina(string title)
        {
            EnsureSlots();
            var index = Array.IndexOf(_titles, title);
            if (index >= 0)
            {
                FreeSlot(index);
            }
        }

        public void ClearAll()
        {
            EnsureSlots();
            for (var i = 0; i < _slots.Length; i++)
            {
                FreeSlot(i);
            }
        }

        private void FreeSlot(int index)
        {
            _titles[index] = null;
            _slots[index].sprite = null;
            _slots[index].enabled = false;
        }

        private void EnsureSlots()
        {
            if (_slots != null)
            {
                return;
            }

            _slots = GetComponentsInChildren<Image>(true).Where(image => image.gameObject != gameObject).ToArray();
            _titles = new string[_slots.Length];
            for (var i = 0; i < _slots.Length; i++)
            {
                FreeSlot(i);
            }
        }
    }
}
