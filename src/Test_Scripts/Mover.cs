using UnityEngine;

namespace Test_Scripts
{
    public class Mover : MonoBehaviour
    {
        [SerializeField] Vector3 movementDirection;

        // Update is called once per frame
        void Update()
        {
            // Shifts by the whole vector each frame, along the object's local axes.
            this.transform.Translate(movementDirection);
        }
    }
}
