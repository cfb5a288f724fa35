/*
 * Turns this object each frame so its forward axis points at the follower.
 */
using UnityEngine;

namespace Test_Scripts
{
    public class Observer : MonoBehaviour
    {
        [SerializeField] private Transform follower;
        
        private void Update()
        {
            this.transform.LookAt(follower);
        }
    }
}
