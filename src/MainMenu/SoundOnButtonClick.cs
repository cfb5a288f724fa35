/*
 * Plays a click clip when the pointer is pressed on this object. It does this by adding a
 * PointerDown entry to the required EventTrigger at Start, with the clip loaded from Resources.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace MainMenu
{
    [RequireComponent(typeof(AudioSource))]
    [RequireComponent(typeof(EventTrigger))]
    public class SoundOnButtonClick : MonoBehaviour
    {
        private AudioSource _audioSource;
        private AudioClip _click;
        private EventTrigger _trigger;
        private EventTrigger.Entry _entry;

        /// <summary>
        /// The clip must sit under a Resources folder with this name, because Resources.Load finds
        /// it by that path.
        /// </summary>
        private const string AudioClipPath = "DM-CGS-01";

        private void ClickSound()
        {
            _audioSource.volume = 0.05502731f;
            _audioSource.PlayOneShot(_click);
        }

        private void Start()
        {
            _audioSource = GetComponent<AudioSource>();
            _click = Resources.Load<AudioClip>(AudioClipPath);
            _trigger = GetComponent<EventTrigger>();
            // PointerDown makes the sound play when the button is pressed, not when it is
            // released.
            _entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
            _entry.callback.AddListener((_) => { ClickSound(); });
            // The entry is added to the trigger's list, so any entries already set in the
            // Inspector still fire.
            _trigger.triggers.Add(_entry);
        }
    }
}
