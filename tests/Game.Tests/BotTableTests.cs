/*
 * Plays a bot table end to end through the console player's text commands (clicks, drags, keys,
 * hovers), then checks the game's static state and scene objects after each step. Each test gets a
 * freshly booted player from Table and reaches the player's first turn through StartTable.
 * DrawAndWaitForTurn and ArrangeByDragging then build a hand before Check or Ready is pressed.
 * Animated steps such as bot turns, flips and zooms are polled through Until, which runs frames
 * until a condition holds and fails the test once the given seconds pass.
 */
using System.Linq;
using DB.SendGameData;
using Game_Table.Bots;
using Game_Table.Controllers;
using Game_Table.Deck;
using Game_Table.Enums;
using MainMenu.BotDifficulty;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    /// <summary>The table against the four bots, played through the console player.</summary>
    public class BotTableTests : Table
    {

        [Fact]
        public void MenuStartsTheTableAtEachDifficultyAndQuitEndsThePlayer()
        {
            // Clicking a difficulty button in the menu loads the table scene and stores both the
            // chosen strategy and the bots mode in static settings.
            Run("click Hard");
            Until(() => SceneManager.GetActiveScene().name == "GameTable", 5, "the table");
            Assert.Equal(AIStrategy.Hard, BotDifficulty.CurrentDifficulty);
            Assert.Equal(GameMode.Bots, GameModeConfig.Mode);

            // Booting again brings the menu back, so the next button is clicked from the menu; the
            // second difficulty must overwrite the static setting left by the first.
            PlayerHost.Boot();
            Run("click Easy");
            Until(() => SceneManager.GetActiveScene().name == "GameTable", 5, "the table");
            Assert.Equal(AIStrategy.Easy, BotDifficulty.CurrentDifficulty);

            PlayerHost.Boot();
            Run("click Quit");
            // Quit is seen through the engine's flag rather than through the process ending.
            Assert.True(Engine.QuitRequested);
        }

        [Fact]
        public void ClickOnThePileDrawsTheTopCardAndTheBotsDrawInTurn()
        {
            StartTable();
            Assert.True(Find("Timer").activeInHierarchy);
            // The pile's first two cards are taken before the click: the first should go to the
            // hand and the second should become the face shown on the pile.
            var top = Deck.DeckList[0];
            var next = Deck.DeckList[1];

            // Card 5 is the pile; clicking it is the player's draw and ends the player's turn.
            Run("click Card 5");

            // The drawn card lands in slot 1, after the starting card in slot 0, and its view
            // shows that card's event title.
            Assert.Same(top, Cards[1]);
            Assert.Equal(top.GetEventData().Title, Hand.GetOrderedSpawnedCards()[1].transform.Find("Event Name").GetComponent<TMP_Text>().text);
            Assert.Same(next.FrontImage, Find("Card 5").GetComponent<Image>().sprite);
            Assert.Equal(TurnOwner.Enemy1, TurnController.GetCurrentTurn());
            Assert.False(Find("Your Turn").activeInHierarchy);

            // The bots draw in turn and control returns to the player only after all of them, so
            // every bot then holds two cards.
            Until(() => IsPlayersTurn, 10, "the bots' turns");
            Assert.All(Bots, bot => Assert.Equal(2, bot.CardCount));
        }

        [Fact]
        public void HardBotsSortTheirHandsAndTakePlacesSoThePlayerFinishesFifth()
        {
            StartTable("Hard");
            // Four draws plus the starting card make five cards, and with five Ready shows in
            // place of Check.
            for (var i = 0; i < 4; i++) DrawAndWaitForTurn();
            // A hard bot sorts its hand at the start of each turn, before the new card joins it.
            Assert.All(Bots, bot => Assert.Equal(bot.Hand.SkipLast(1).OrderBy(card => card.Date), bot.Hand.SkipLast(1)));
            Assert.True(Find("Ready").activeInHierarchy);
            Assert.False(Find("Check").activeInHierarchy);

            // The hand is ordered against the dates, so the Ready submission cannot earn a place
            // and the player ends fifth, behind the bots' places 1 to 4.
            ArrangeByDragging(ascending: false);
            Run("click Ready");

            // The game can go on for many bot turns after the player's submission, hence the long
            // timeout.
            Until(() => GameController.IsGameEnded, 40, "the end of the game");
            Assert.Equal(5, Game_Table.Player.PlayerDeck.PlayerPlace);
            Assert.Equal(new int?[] { 1, 2, 3, 4 }, Bots.Select(bot => bot.BotPlace).OrderBy(p => p));
            Until(() => Find("End Screen").activeInHierarchy, 2, "the end screen");
            Assert.Equal("Вы заняли 5 место", Find("Place").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void DraggingACardOntoAnotherSwapsThemAndTheMagnifierZoomsIt()
        {
            StartTable();
            DrawAndWaitForTurn();
            // The card objects are captured before the drag so the assertion can show that the two
            // swapped positions in the hand's array.
            var (first, second) = (Cards[0], Cards[1]);
            var views = Hand.GetOrderedSpawnedCards();

            // Number turns each view into the index that the console's show listing gives it,
            // which is how drag names objects.
            Run($"drag {Number(views[0])} {Number(views[1])}");
            Assert.Equal(new[] { second, first }, Cards);

            var magnifier = Number(views[0].transform.Find("Magnifier").gameObject);
            Run($"click {magnifier}");
            // The zoom is animated; exact equality with 3 holds only once the animation has
            // settled at its end scale.
            Until(() => views[0].transform.localScale.x == 3f, 2, "the zoom");
            Assert.True(Find("Showing info").activeInHierarchy);

            Run($"click {magnifier}");
            // The way back is accepted once the scale falls under 1.1, so the check does not
            // depend on the animation landing exactly on 1.
            Until(() => views[0].transform.localScale.x < 1.1f && !Find("Showing info").activeInHierarchy, 2, "the way back");

            // A second click while the card is still zooming in takes it back.
            Run($"click {magnifier}");
            // A tenth of a second leaves the card mid-zoom when the second click arrives.
            PlayerHost.RunFor(0.1);
            Run($"click {magnifier}");
            // Checking that the event name is active again shows that the card was not left face
            // down after the interrupted zoom.
            Until(() => views[0].transform.localScale.x < 1.1f && !Find("Showing info").activeInHierarchy &&
                        views[0].transform.Find("Event Name").gameObject.activeSelf, 2, "the way back mid-zoom, face up");
        }

        [Fact]
        public void CheckInOrderFlipsTheCardsAndPassesTheTurn()
        {
            StartTable();
            DrawAndWaitForTurn();
            // Two draws give a three-card hand, so the check covers two adjacent pairs.
            DrawAndWaitForTurn();
            ArrangeByDragging(ascending: true);

            // A correct check reveals every card's date and keeps the hand: all three cards stay
            // after the turn passes to the first bot.
            Run("click Check");

            Until(() => Hand.GetOrderedSpawnedCards().All(card => card.transform.Find("Event Date").gameObject.activeSelf), 5, "the dates");
            Until(() => TurnController.GetCurrentTurn() == TurnOwner.Enemy1, 8, "the turn to pass");
            Assert.Equal(3, Hand.CardCount);
        }

        [Fact]
        public void CheckOutOfOrderBlinksTheWrongPairAndDiscardsTheHand()
        {
            StartTable();
            DrawAndWaitForTurn();
            DrawAndWaitForTurn();
            ArrangeByDragging(ascending: false);
            var hand = Cards;
            // In descending order the first pair is out of order, so the leftmost card's image is
            // the one expected to blink red.
            var firstWrong = Hand.GetOrderedSpawnedCards()[0].GetComponent<Image>();

            Run("click Check");
            // The second press half a second later arrives while the first check is still running.
            PlayerHost.RunFor(0.5);
            Run("click Check");

            Until(() => firstWrong.color != Color.white, 5, "the red blink");
            Until(() => TurnController.GetCurrentTurn() == TurnOwner.Enemy1, 8, "the discard");
            // The second press started no second check, which would discard the new card too.
            PlayerHost.RunFor(1);
            // One card remains, the one dealt after the discard, and the discard pile holds the
            // hand as it was before the check, compared as sets.
            Assert.Equal(1, Hand.CardCount);
            Assert.Equal(hand.ToHashSet(), DiscardedController.DiscardedCards.ToHashSet());
            Assert.True(Find("Discarded").activeInHierarchy);
        }

        [Fact]
        public void ReadyInOrderTakesThePlaceAndBackToMenuReturns()
        {
            StartTable();
            for (var i = 0; i < 4; i++) DrawAndWaitForTurn();
            ArrangeByDragging(ascending: true);

            Run("click Ready");

            // A sorted five-card Ready takes first place on the easy table and brings up the end
            // screen.
            Until(() => Find("End Screen").activeInHierarchy, 8, "the end screen");
            Assert.Equal("Вы заняли 1 место", Find("Place").GetComponent<TMP_Text>().text);
            // Only the prefix of the game time is checked, since the elapsed time differs from run
            // to run.
            Assert.StartsWith("Время игры ", Find("Game Time").GetComponent<TMP_Text>().text);
            Run("click Back to menu");
            Until(() => SceneManager.GetActiveScene().name == "MainMenu", 2, "the menu");
        }

        [Fact]
        public void TimeRunningOutDrawsForThePlayerAndSubmitsAFullHandAsReady()
        {
            StartTable();
            // At 40 times speed the turn timer runs out within the test's real-time waits; the
            // first expiry draws a card for the player and passes the turn.
            Time.timeScale = 40f;
            Until(() => Hand.CardCount == 2 && TurnController.GetCurrentTurn() != TurnOwner.Player, 5, "the timeout's draw");

            // Timeouts keep drawing for the player each turn until the hand is full at five.
            Until(() => Hand.CardCount == 5 && IsPlayersTurn, 20, "a full hand");
            // Normal speed during the drags keeps the turn from timing out, which would submit the
            // hand before it is sorted.
            Time.timeScale = 1f;
            ArrangeByDragging(ascending: true);
            Time.timeScale = 40f;
            Until(() => Game_Table.Player.PlayerDeck.PlayerPlace == 1, 15, "the sorted hand's win");
        }

        [Fact]
        public void AnEmptyPileIsRefilledFromTheDiscards()
        {
            StartTable();
            // Every card below the top one moves to the discards, leaving a one-card pile: the
            // player's draw empties it, so the first bot's draw must refill it from the discards.
            var discards = Deck.DeckList.Skip(1).ToList();
            DiscardedController.DiscardedCards.AddRange(discards);
            Deck.DeckList.RemoveRange(1, discards.Count);

            Run("click Card 5");

            Assert.Empty(DiscardedController.DiscardedCards);
            Until(() => Bots[0].CardCount == 2, 2, "the first bot's draw");
            // The sorted ids show the refill lost and duplicated nothing: the former discards are
            // now split between the pile and the card the first bot drew, its first card being its
            // starting one.
            Assert.Equal(discards.Select(card => card.Id).OrderBy(id => id),
                Deck.DeckList.Concat(Bots[0].Hand.Skip(1)).Select(card => card.Id).OrderBy(id => id));
        }

        [Fact]
        public void EscapeTogglesTheEscapeWindowAndHoverShowsTheBlur()
        {
            StartTable();
            Run("key Escape");
            Until(() => Find("Escape Window").activeInHierarchy, 1, "the Escape window");
            Run("key Escape");
            Until(() => !Find("Escape Window").activeInHierarchy, 1, "the Escape window to close");

            // Hover and unhover act at once, so the blur is asserted without waiting.
            Run("hover Card 5");
            Assert.True(Find("Card Blur").activeInHierarchy);
            Run("unhover Card 5");
            Assert.False(Find("Card Blur").activeInHierarchy);
        }

        [Fact]
        public void ABotWithAWrongOrderDiscardsItsHand()
        {
            StartTable();
            var bot = Bots[0];
            // Five cards from the pile, sorted newest first, make a full hand out of date order.
            var hand = Deck.DeckList.Take(5).OrderByDescending(card => card.Date).ToList();
            bot.ReplaceHand(hand);

            BotPlayer.OnDeckFulled(0, bot.Hand, bot.GetComponentsInChildren<SpriteRenderer>());

            Until(() => bot.CardCount == 0, 2, "the bot's discard");
            // A failed check gives the bot no place and sends its whole hand, in the same order,
            // to the discards.
            Assert.Null(bot.BotPlace);
            Assert.Equal(hand, DiscardedController.DiscardedCards);
        }

        [Fact]
        public void TheEventListLoadsWithUniqueIdsAndTheirImages()
        {
            var deck = Deck.CreateDeck();
            // Any event list of at least 70 cards passes; the ids must all be distinct.
            Assert.True(deck.Count >= 70);
            Assert.Equal(deck.Count, deck.Select(card => card.Id).Distinct().Count());
            Assert.All(deck, card => Assert.NotNull(card.FrontImage));
            Assert.Contains(deck, card => card.BackImage.name == "back image without info");
        }
    }
}
