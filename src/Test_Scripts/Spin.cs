/*
 * Rotates this object 5 degrees around its local Y axis each frame.
 */
using UnityEngine;

namespace Test_Scripts
{
    public class Spin : MonoBehaviour
    {
        void Start()
        {
        
        }

        void Update()
        {
            this.transform.Rotate(0, 5, 0);
        }
    }
}
