using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Game_Table.Bots;
using Game_Table.Cards;
using Game_Table.Cards.Shtukovins;
using Game_Table.Controllers;
using Game_Table.Enums;
using Game_Table.Player;
using Player;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    /// <summary>
    /// Starts the console player afresh for each test and drives it with the player's commands.
    /// The game's state is static, so the tests run one at a time.
    /// </summary>
    public abstract class Table
    {
        protected Table()
        {
            PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), $"prefs-{Guid.NewGuid():N}.json");
            PlayerHost.Boot();
        }

        protected static string Run(string command) => PlayerHost.Command(command);

        protected static void Until(Func<bool> condition, double seconds, string what) =>
            Assert.True(PlayerHost.RunUntil(condition, seconds), "timed out waiting for " + what);

        protected static BotPlayer[] Bots => Object.FindObjectsByType<BotPlayer>(FindObjectsSortMode.None);
        protected static PlayerDeck Hand => Object.FindFirstObjectByType<PlayerDeck>();
        protected static GameObject Find(string name) => PlayerHost.Resolve(name);

        protected static bool IsPlayersTurn =>
            TurnController.GetCurrentTurn() == TurnOwner.Player && Find("Your Turn").activeInHierarchy;

        /// <summary>Starts a table against the bots from the main menu and waits for the player's turn.</summary>
        protected static void StartTable(string difficulty = "Easy")
        {
            Run("click " + difficulty);
            Until(() => TurnController.Instance && Hand && Hand.CardCount == 1 && IsPlayersTurn, 10, "the player's first turn");
            PlayerHost.RunFor(0.1);
        }

        /// <summary>Draws from the pile with a click and waits for the player's next turn.</summary>
        protected static void DrawAndWaitForTurn()
        {
            var count = Hand.CardCount;
            Run("click Card 5");
            Until(() => Hand.CardCount == count + 1 && IsPlayersTurn, 10, "the player's next turn");
            PlayerHost.RunFor(0.1);
        }

        protected static Card[] Cards => Hand.PlayerCurrentDeck.Where(card => card != null).ToArray();

        /// <summary>Orders the hand by date, or against it, by dragging cards onto each other.</summary>
        protected static void ArrangeByDragging(bool ascending)
        {
            for (var i = 0; i < Hand.CardCount; i++)
            {
                var views = Hand.GetOrderedSpawnedCards();
                var dates = Cards.Select(card => card.Date).ToList();
                var pick = Enumerable.Range(i, dates.Count - i)
                    .OrderBy(j => ascending ? dates[j].Ticks : -dates[j].Ticks).First();
                if (pick == i) continue;
                Run($"drag {Number(views[i])} {Number(views[pick])}");
                PlayerHost.RunFor(0.5);
            }
        }

        /// <summary>Puts a gadget of the type on top of the shuffled pile.</summary>
        protected static void PutOnTop<T>() where T : IShtukovina
        {
            var pile = Object.FindFirstObjectByType<ShtukovinsDeck>();
            var cards = (List<IShtukovina>)typeof(ShtukovinsDeck)
                .GetField("_cards", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(pile);
            var card = cards.First(c => c is T);
            cards.Remove(card);
            cards.Insert(0, card);
        }

        /// <summary>An object's number for a command, as the player's `show` gives it.</summary>
        protected static int Number(GameObject go)
        {
            Run("show all");
            return Engine.SceneObjects(true).ToList().IndexOf(go) + 1;
        }
    }
}
