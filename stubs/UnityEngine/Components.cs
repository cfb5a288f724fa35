// Unity engine stand-in: the built-in components that the scripts use. Nothing is drawn or played:
// each keeps the state that a screen would show, and the player prints it.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<in T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase Copy();
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (var listener in _listeners.ToArray())
            {
                try { listener(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal override UnityEventBase Copy()
        {
            var copy = (UnityEvent)Activator.CreateInstance(GetType());
            copy._listeners.AddRange(_listeners);
            return copy;
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _listeners = new();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke(T0 arg)
        {
            foreach (var listener in _listeners.ToArray())
            {
                try { listener(arg); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal override UnityEventBase Copy()
        {
            var copy = (UnityEvent<T0>)Activator.CreateInstance(GetType());
            copy._listeners.AddRange(_listeners);
            return copy;
        }
    }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public int sortingOrder;
        public int sortingLayerID;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Collider2D : Behaviour
    {
        public Vector2 offset;
    }

    public class BoxCollider2D : Collider2D
    {
        private Vector2? _size;

        /// <summary>Fits the rect or the sprite when not set, as Unity does on adding the collider.</summary>
        public Vector2 size
        {
            // Until a size is assigned, it is worked out again on every read, so it follows later
            // changes to the rect or the sprite; Unity fits the size once, when the collider is
            // added.
            get => _size ?? (transform is RectTransform r ? r.sizeDelta
                : GetComponent<SpriteRenderer>() is { sprite: not null } s ? (Vector2)s.sprite.bounds.size : Vector2.one);
            set => _size = value;
        }

        /// <summary>
        /// Tests a box aligned to the axes, built from position, offset and lossy scale, and leaves
        /// rotation out; Unity's OverlapPoint follows the collider's rotation.
        /// </summary>
        public bool OverlapPoint(Vector2 point)
        {
            var scale = transform.lossyScale;
            var center = (Vector2)transform.position + new Vector2(offset.x * scale.x, offset.y * scale.y);
            var half = new Vector2(Math.Abs(size.x * scale.x) / 2, Math.Abs(size.y * scale.y) / 2);
            return Math.Abs(point.x - center.x) <= half.x && Math.Abs(point.y - center.y) <= half.y;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public bool overrideSorting;
        public int sortingOrder;
        public RenderMode renderMode;
        public Camera worldCamera;

        /// <summary>The canvas closest to the root of the hierarchy.</summary>
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is { } c) root = c;
                return root;
            }
        }
    }

    /// <summary>An orthographic camera whose world units are screen pixels.</summary>
    public class Camera : Behaviour
    {
        public bool orthographic = true;
        /// <summary>
        /// Only the first Camera found is checked for the tag, so this gives null when that camera
        /// is untagged, even if another camera is tagged MainCamera; Unity returns the first
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindFirstObjectByType<Camera>() is { } c && c.CompareTag("MainCamera") ? c : null;
        /// <summary>
        /// Gives the point back unchanged, unlike Unity, which maps it through the camera's
        /// position and projection.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position) => position;
        public Vector3 ScreenToWorldPoint(Vector3 position) => position;
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        internal readonly Dictionary<string, object> Parameters = new();
        internal readonly List<string> Triggers = new();
        public RuntimeAnimatorController runtimeAnimatorController;
        /// <summary>
        /// Each call adds one more entry and ResetTrigger removes only one, so two SetTrigger calls
        /// need two resets; in Unity a trigger is a single flag.
        /// </summary>
        public void SetTrigger(string name) => Triggers.Add(name);
        public void ResetTrigger(string name) => Triggers.Remove(name);
        public void SetBool(string name, bool value) => Parameters[name] = value;
        public bool GetBool(string name) => Parameters.TryGetValue(name, out var v) && v is true;
        public void SetFloat(string name, float value) => Parameters[name] = value;
        public float GetFloat(string name) => Parameters.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => Parameters[name] = value;
        public int GetInteger(string name) => Parameters.TryGetValue(name, out var v) && v is int i ? i : 0;
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
        public AudioClip clip;
        public bool loop, playOnAwake;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; Debug.Log($"[Audio] Play {clip?.name} at volume {volume}"); }
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip audioClip) => PlayOneShot(audioClip, 1f);
        public void PlayOneShot(AudioClip audioClip, float volumeScale) =>
            Debug.Log($"[Audio] PlayOneShot {(audioClip ? audioClip.name : "null")} at volume {volume * volumeScale}");
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    public class AudioMixer : Object
    {
        internal readonly Dictionary<string, float> Values = new();
        /// <summary>
        /// Stores any name and always returns true; Unity returns false for a name that the mixer
        /// does not expose.
        /// </summary>
        public bool SetFloat(string name, float value) { Values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => Values.TryGetValue(name, out value);
    }
}

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll, Select, Submit }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
    }

    public class UIBehaviour : MonoBehaviour { }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new();
        }

        public List<Entry> triggers = new();

        /// <summary>Runs the entries of one kind, as the event system does on pointer input.</summary>
        internal void Fire(EventTriggerType type)
        {
            foreach (var entry in triggers.ToArray())
                if (entry.eventID == type) entry.callback.Invoke(new PointerEventData { position = Input.mousePosition });
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public float fillAmount = 1f;
        public bool preserveAspect;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new();
        public float minValue, maxValue = 1f;
        private float _value;

        public float value
        {
            get => _value;
            set
            {
                var v = Mathf.Clamp(value, minValue, maxValue);
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }
        public List<OptionData> options = new();
        public DropdownEvent onValueChanged = new();
        private int _value;

        public int value
        {
            get => _value;
            set
            {
                var v = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36;
        public bool enableAutoSizing;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        public ContentType contentType;
        public OnChangeEvent onValueChanged = new();
        public OnChangeEvent onEndEdit = new();
        private string _text = "";

        public string text
        {
            get => _text;
            set
            {
                if (_text == (value ?? "")) return;
                _text = value ?? "";
                onValueChanged.Invoke(_text);
            }
        }

        /// <summary>What the field shows: a password is masked.</summary>
        public string displayText => contentType is ContentType.Password or ContentType.Pin ? new string('*', _text.Length) : _text;
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }
        public List<OptionData> options = new();
        public Graphic placeholder;
        public DropdownEvent onValueChanged = new();
        private int _value;

        /// <summary>With a placeholder, -1 stands for no choice yet.</summary>
        public int value
        {
            get => _value;
            set
            {
                var v = Mathf.Clamp(value, placeholder ? -1 : 0, Math.Max(options.Count - 1, 0));
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}
