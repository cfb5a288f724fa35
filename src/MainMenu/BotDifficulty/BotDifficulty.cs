/*
 * Stores the chosen bot strategy in a static property so it survives a scene load.
 */
using Game_Table.Enums;
using UnityEngine;

namespace MainMenu.BotDifficulty
{
    public class BotDifficulty : MonoBehaviour
    {
        public static AIStrategy CurrentDifficulty { get; private set; }

        public static void SetDifficulty(AIStrategy strategy)
        {
            CurrentDifficulty = strategy;
        }
    }
}
