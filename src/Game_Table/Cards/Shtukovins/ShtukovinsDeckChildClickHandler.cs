using UnityEngine;

namespace Game_Table.Cards.Shtukovins
{
    /// <summary>
    /// OnMouseDown only fires on objects with a collider, hence the required BoxCollider2D.
    /// </summary>
    [RequireComponent(typeof(BoxCollider2D))]
    public class ShtukovinsDeckChildClickHandler : MonoBehaviour
    {
    }
}
