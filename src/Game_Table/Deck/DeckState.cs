/*
 * Asset holding a single flag, IsDeckAlive, which starts as true.
 */
using UnityEngine;

namespace Game_Table.Deck
{
    [CreateAssetMenu(fileName = "DeckState", menuName = "GameTable/DeckState")]
    public class DeckState : ScriptableObject
    {
        public bool IsDeckAlive = true;
    }
}
