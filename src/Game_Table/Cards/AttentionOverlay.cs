/*
 * Finds a scene object whose name matches OverlayObjectName, caches it with its child sprite
 * renderers and canvases, and switches it on and off. Show and Hide both look the object up first,
 * so either one can be called first. Show also raises every cached renderer and canvas to sorting
 * order 35 before activating the object, so the overlay draws above anything sorted lower.
 */
using System.Linq;
using UnityEngine;

namespace Game_Table.Cards
{
    public static class AttentionOverlay
    {
        private const string OverlayObjectName = "Showing info";
        private const int OverlaySortingOrder = 35;

        private static GameObject _overlayObject;
        private static SpriteRenderer[] _spriteRenderers;
        private static Canvas[] _canvases;

        public static void Show()
        {
            CacheOverlay();
            if (!_overlayObject)
            {
                return;
            }

            ApplySorting();
            _overlayObject.SetActive(true);
        }

        public static void Hide()
        {
            CacheOverlay();
            if (_overlayObject)
            {
                _overlayObject.SetActive(false);
            }
        }

        private static void CacheOverlay()
        {
            // Unity's bool test fails for a destroyed object, so once the cached object is
            // destroyed the next call searches again.
            if (_overlayObject)
            {
                return;
            }

            // FindObjectsOfTypeAll also returns inactive objects, and a hidden overlay is
            // inactive. The filters drop objects with hide flags and assets outside a loaded
            // scene, and the first match wins.
            foreach (var transform in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (transform.hideFlags != HideFlags.None || !transform.gameObject.scene.IsValid() ||
                    transform.name != OverlayObjectName) continue;
                _overlayObject = transform.gameObject;
                _spriteRenderers = _overlayObject.GetComponentsInChildren<SpriteRenderer>(true);
                _canvases = _overlayObject.GetComponentsInChildren<Canvas>(true);
                return;
            }
        }

        private static void ApplySorting()
        {
            if (_spriteRenderers != null)
            {
                // The Where skips components destroyed since they were cached.
                foreach (var spriteRenderer in _spriteRenderers.Where(spriteRenderer => spriteRenderer))
                {
                    spriteRenderer.sortingOrder = OverlaySortingOrder;
                }
            }

            if (_canvases == null) return;
            foreach (var canvas in _canvases.Where(canvas => canvas))
            {
                // Without overrideSorting, a nested canvas uses its parent's order and ignores its
                // own sortingOrder.
                canvas.overrideSorting = true;
                canvas.sortingOrder = OverlaySortingOrder;
            }
        }
    }
}
