/*
 * Each frame, moves this object toward the card by speed world units along the straight line
 * between them.
 */
using UnityEngine;

namespace Test_Scripts
{
    public class CardFollower : MonoBehaviour
    {
        [SerializeField] private Transform card;
        [SerializeField] private float speed;
            
        private void Update()
        {
            // When the two positions are equal, normalized gives a zero vector, so the object does
            // not move.
            var direction = (card.position - this.transform.position).normalized;
                
            this.transform.Translate(direction * speed, Space.World);
        }
    }
}
