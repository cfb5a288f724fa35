/*
 * Checks the gadget cards dealt from a separate pile on the bot table: how they reach the player's
 * hand slots, when the pile refuses a draw, and what each gadget type does to the hand limit, the
 * bots and the chronology check. PutOnTop from Table reorders the pile's private list by
 * reflection, so a test knows which gadget the next click on the pile deals. DrawGadget and
 * ClickGadget wrap the draw and the use, then wait out the turn or the animation. PileShakes
 * detects a refused draw from the pile moving sideways instead of dealing.
 */
using System.Linq;
using Game_Table.Cards.Shtukovins;
using Game_Table.Controllers;
using Game_Table.Enums;
using Game_Table.Player;
using Player;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    /// <summary>The gadget cards on the table against the bots.</summary>
    public class GadgetTests : Table
    {
        /// <summary>
        /// Every gadget view in the scene is counted as one in the player's hand.
        /// </summary>
        private static SHCardView[] GadgetsInHand => Object.FindObjectsByType<SHCardView>(FindObjectsSortMode.None);

        /// <summary>
        /// The in-use slots are images; only enabled ones are occupied, and their sprite names
        /// identify the gadget.
        /// </summary>
        private static string[] InUse => Find("Shtukovins in Use").GetComponentsInChildren<Image>()
            .Where(slot => slot.enabled).Select(slot => slot.sprite.name).ToArray();

        private static void DrawGadget<T>() where T : IShtukovina
        {
            // Drawing a gadget uses the player's turn, so the helper waits for the bots to play
            // and for the turn to come back.
            PutOnTop<T>();
            Run("click Shtukovina 3");
            Until(() => IsPlayersTurn, 12, "the player's next turn");
            PlayerHost.RunFor(0.1);
        }

        private static void ClickGadget(string title, double seconds)
        {
            // The gadget is chosen by its shown title; with two of the same title, whichever the
            // lookup returns first is clicked.
            Run($"click {Number(GadgetsInHand.First(g => g.shName.text == title).gameObject)}");
            PlayerHost.RunFor(seconds);
        }

        private static bool PileShakes()
        {
            // The pile's resting x is read before the click, and any sideways move within 0.3
            // seconds counts as a shake, that is, a refused draw.
            var pile = Find("Shtukovins Deck").transform;
            var rest = pile.position.x;
            Run("click Shtukovina 3");
            return PlayerHost.RunUntil(() => pile.position.x != rest, 0.3);
        }

        [Fact]
        public void AGadgetFromThePileGoesToAHandSlotAndPassesTheTurn()
        {
            StartTable();
            PutOnTop<Resistor>();

            Run("click Shtukovina 3");

            // Single fails if the draw produced no gadget or more than one.
            var gadget = Assert.Single(GadgetsInHand);
            Assert.Equal("Резистор", gadget.shName.text);
            Assert.Equal(new Resistor().Description, gadget.description.text);
            Assert.Equal("Резистор", gadget.shImage.sprite.name);
            // Taking a gadget from the pile ends the player's turn, just as a card draw does.
            Assert.Equal(TurnOwner.Enemy1, TurnController.GetCurrentTurn());
        }

        [Fact]
        public void ThePileRefusesADrawWithBothSlotsTaken()
        {
            StartTable();
            // The Resistor, drawn while the Transistor is still being used, keeps the slot that the Transistor freed.
            PutOnTop<Transistor>();
            Run("click Shtukovina 3");
            DrawGadget<Resistor>();
            DrawGadget<InductorCoil>();

            // With both slots filled, the third click on the pile must shake, add nothing and
            // leave the turn with the player.
            Assert.True(PileShakes());
            Assert.Equal(2, GadgetsInHand.Length);
            Assert.True(IsPlayersTurn);
        }

        [Fact]
        public void ThePileRefusesADrawWhileACardMustBeTakenOrWithAnEmptyHand()
        {
            StartTable();
            // While a card must be taken the pile refuses; the requirement is cleared before the
            // next case so it cannot hide that case's result.
            ShtukovinaEffects.RequirePlayerTakeCard();
            Assert.True(PileShakes());
            ShtukovinaEffects.ClearPlayerTakeCardRequirement();

            // With no cards in the hand the pile refuses as well.
            Hand.DiscardAllCards();
            Assert.True(PileShakes());
            Assert.Empty(GadgetsInHand);
            Assert.True(IsPlayersTurn);
        }

        [Fact]
        public void ATransistorLetsThePlayerDiscardAPickedCardBeforeTheTurnPasses()
        {
            StartTable();
            DrawAndWaitForTurn();
            PutOnTop<Transistor>();

            Run("click Shtukovina 3");
            // After the Transistor is drawn the turn stays with the player, so a hand card can be
            // picked.
            PlayerHost.RunFor(2.5);
            Assert.True(IsPlayersTurn);
            var picked = Cards[0];
            // Clicking the hand's first card picks it for discarding, which then passes the turn.
            Run($"click {Number(Hand.GetOrderedSpawnedCards()[0])}");

            Until(() => TurnController.GetCurrentTurn() == TurnOwner.Enemy1, 2, "the turn to pass");
            // The hand drops from two cards to one.
            Assert.Equal(1, Hand.CardCount);
            Assert.Contains(picked, DiscardedController.DiscardedCards);
        }

        [Fact]
        public void ACpuIsUsedAtOnceAndRaisesTheHandLimitUpToSeven()
        {
            StartTable();
            // A CPU goes straight into an in-use slot and raises the limit from 5 to 6; a second
            // one raises it to 7.
            DrawGadget<CPU>();
            Assert.Equal(new[] { "Процессор" }, InUse);
            Assert.Equal(6, PlayerDeck.CanAdd);

            DrawGadget<CPU>();
            Assert.Equal(7, PlayerDeck.CanAdd);

            // With both in-use slots held by CPUs a third is refused, so the limit stays at 7.
            PutOnTop<CPU>();
            Assert.True(PileShakes());
            Assert.Equal(7, PlayerDeck.CanAdd);
            Assert.Equal(2, InUse.Length);
        }

        [Fact]
        public void AnInductorCoilMakesEachBotDiscardOneCardAfterASuccessfulCheck()
        {
            StartTable();
            DrawAndWaitForTurn();
            DrawGadget<InductorCoil>();
            // Clicking the coil puts it to use, and it then shows in the in-use slots.
            ClickGadget("Катушка", 2);
            Assert.Equal(new[] { "Катушка" }, InUse);
            DrawAndWaitForTurn();
            ArrangeByDragging(ascending: true);
            // The counts are taken just before the check so the effect can be measured as exactly
            // one card less per bot.
            var before = Bots.Select(bot => bot.CardCount).ToArray();

            Run("click Check");

            Until(() => TurnController.GetCurrentTurn() == TurnOwner.Enemy1, 15, "the check and its effect");
            Assert.Equal(before.Select(count => count - 1), Bots.Select(bot => bot.CardCount));
            // After the coil's effect the player is made to take a card, and the coil stays in
            // use.
            Assert.True(ShtukovinaEffects.ForcePlayerTakeCard);
            Assert.Equal(new[] { "Катушка" }, InUse);
        }

        [Fact]
        public void ATeslaCoilTakesThePlaceOfTheInductorCoilAndEmptiesTheBotsHands()
        {
            StartTable();
            DrawGadget<InductorCoil>();
            DrawGadget<TeslaCoil>();
            // Both coils are used; after a successful check every bot is left with no cards.
            ClickGadget("Катушка", 2);
            ClickGadget("Катушка Тесла", 2);
            DrawAndWaitForTurn();
            DrawAndWaitForTurn();
            ArrangeByDragging(ascending: true);

            Run("click Check");

            Until(() => TurnController.GetCurrentTurn() == TurnOwner.Enemy1, 15, "the check and its effect");
            Assert.All(Bots, bot => Assert.Equal(0, bot.CardCount));
            Assert.True(ShtukovinaEffects.ForcePlayerTakeCard);
        }

        [Fact]
        public void AResistorPlacedInAGapLetsTheCheckIgnoreThatPair()
        {
            StartTable();
            DrawGadget<Resistor>();
            DrawAndWaitForTurn();
            DrawAndWaitForTurn();
            ArrangeByDragging(ascending: true);
            var views = Hand.GetOrderedSpawnedCards();
            // Swapping the first two sorted cards puts the first pair out of order, which the
            // resistor must then cover.
            Run($"drag {Number(views[0])} {Number(views[1])}");
            PlayerHost.RunFor(0.5);
            GameObject Space(int gap) => Hand.GetOrderedSpawnedCards()[gap].transform.Find("Resistor Space").gameObject;

            // Two clicks on the resistor cancel each other, so the first gap's collider stays
            // disabled afterwards.
            ClickGadget("Резистор", 0.5);
            ClickGadget("Резистор", 0.5);
            Assert.False(Space(0).GetComponent<BoxCollider2D>().enabled);

            // A third click arms the resistor again; hovering a gap highlights it, and clicking
            // places the resistor there and removes it from the hand.
            ClickGadget("Резистор", 0.5);
            Run($"hover {Number(Space(1))}");
            Assert.True(Space(1).GetComponent<Image>().enabled);
            Run($"click {Number(Space(1))}");
            PlayerHost.RunFor(0.5);
            Assert.True(Hand.IsChronologyIgnoredAt(1));
            Assert.Empty(GadgetsInHand);

            // The placed resistor is the only space view with no card owner.
            var placed = Object.FindObjectsByType<ResistorSpaceView>(FindObjectsSortMode.None).Single(space => space.CardOwner == null);
            // Clicking the placed resistor and then another gap moves it, and the ignore mark
            // moves with it from gap 1 to gap 0.
            Run($"click {Number(placed.gameObject)}");
            Run($"click {Number(Space(0))}");
            Assert.True(Hand.IsChronologyIgnoredAt(0));
            Assert.False(Hand.IsChronologyIgnoredAt(1));

            Run("click Check");
            Until(() => TurnController.GetCurrentTurn() == TurnOwner.Enemy1, 10, "the check");
            // The out-of-order pair sits at the ignored gap 0, so the check passes and all three
            // cards stay.
            Assert.Equal(3, Hand.CardCount);
        }

        [Fact]
        public void AFailedCheckDiscardsTheGadgetsWithTheHandCpuIncluded()
        {
            StartTable();
            DrawGadget<CPU>();
            DrawGadget<Resistor>();
            DrawAndWaitForTurn();
            DrawAndWaitForTurn();
            // The descending order makes the check fail.
            ArrangeByDragging(ascending: false);

            Run("click Check");

            Until(() => TurnController.GetCurrentTurn() == TurnOwner.Enemy1, 10, "the failed check");
            // The failed check discards the CPU with the other gadgets, so the limit falls back to
            // 5 and both slots are empty.
            Assert.Equal(5, PlayerDeck.CanAdd);
            Assert.Empty(InUse);
            Assert.Empty(GadgetsInHand);
        }
    }
}
