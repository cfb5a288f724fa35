/*
 * Shared static state for card effects: a count of active CPUs and a flag forcing the player to
 * take a card.
 */
using UnityEngine;

namespace Game_Table.Cards.Shtukovins
{
    public static class ShtukovinaEffects
    {
        public static int ActiveCpuCount { get; private set; }
        public static bool ForcePlayerTakeCard { get; private set; }
        /// <summary>
        /// Capped at 2: with 3 active CPUs, 2 more cards are needed.
        /// </summary>
        public static int AdditionalCardsToAssemble => Mathf.Min(ActiveCpuCount, 2);

        /// <summary>
        /// Runs when play starts, so the counters begin at zero even if static fields survive
        /// between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            ActiveCpuCount = 0;
            ForcePlayerTakeCard = false;
        }

        public static void RegisterCpu() => ActiveCpuCount++;

        /// <summary>
        /// Never goes below zero.
        /// </summary>
        public static void UnregisterCpu() => ActiveCpuCount = Mathf.Max(0, ActiveCpuCount - 1);

        public static void RequirePlayerTakeCard() => ForcePlayerTakeCard = true;

        public static void ClearPlayerTakeCardRequirement() => ForcePlayerTakeCard = false;
    }
}
