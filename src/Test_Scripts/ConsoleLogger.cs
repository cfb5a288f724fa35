/*
 * Logs the raw Horizontal and Vertical input axis values to the console every frame.
 */
using UnityEngine;
namespace Test_Scripts
{
    public class ConsoleLogger : MonoBehaviour
    {
        private void Update()
        {
            var horizontal = Input.GetAxis("Horizontal");
            var vertical = Input.GetAxis("Vertical");
            Debug.LogFormat("Horizontal:{0} Vertical{1}", horizontal, vertical);
        }
    }
}
