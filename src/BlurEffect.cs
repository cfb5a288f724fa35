/*
 * Shows the CardBlur sprite's object while the pointer is over this object, and hides it on exit.
 */
using UnityEngine;

public class BlurEffect : MonoBehaviour
{
    [SerializeField] private SpriteRenderer CardBlur;

    private void OnMouseEnter()
    {
        CardBlur.gameObject.SetActive(true);
    }

    private void OnMouseExit()
    {
        CardBlur.gameObject.SetActive(false);
    }
}
