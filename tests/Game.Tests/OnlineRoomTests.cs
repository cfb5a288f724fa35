using System;
using System.Linq;
using System.Text.RegularExpressions;
using Game_Table.Cards.Shtukovins;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    /// <summary>
    /// Online rooms between players on this machine: this test's player hosts or joins in-process,
    /// the others are console players started as the README says.
    /// </summary>
    public class OnlineRoomTests : Table, IDisposable
    {
        public OnlineRoomTests()
        {
            // While the test waits on a console player, this player keeps running frames, so the
            // host it may be keeps serving.
            RemotePlayer.Idle = () => PlayerHost.RunFor(0.05);
        }

        public void Dispose()
        {
            // Leaving the table shuts this player's network session down.
            PlayerHost.Command("scene MainMenu");
            PlayerHost.RunFor(0.1);
        }

        private static NetworkGameState Game => NetworkGameState.Instance;
        /// <summary>
        /// Seat numbers are unique, so Single fails if two players share a seat.
        /// </summary>
        private static NetworkPlayerState Guest(int seat) =>
            Object.FindObjectsByType<NetworkPlayerState>(FindObjectsSortMode.None).Single(p => p.SeatIndex.Value == seat);
        private static int EnemyCards(int view) =>
            Find($"Remote Enemy {view}").GetComponent<RemoteEnemyHandView>().GetVisibleCardRenderers().Count;

        private static string HostRoom()
        {
            Run("click Create Room");
            // A room code is six capital letters or digits.
            Until(() => Regex.IsMatch(Find("Room Code").GetComponent<TMP_Text>().text, "^[A-Z0-9]{6}$"), 10, "the room code");
            return Find("Room Code").GetComponent<TMP_Text>().text;
        }

        private static RemotePlayer Join(string code, int players)
        {
            var guest = new RemotePlayer();
            guest.Send($"type \"Join Code\" {code}");
            guest.Send("click Join Room");
            // The count includes the host, so one guest makes two.
            Until(() => Game.ConnectedPlayerCount == players, 15, "the guest to join");
            return guest;
        }

        private static void StartMatch(params RemotePlayer[] guests)
        {
            // Ready can be clicked only once a second player is in the room.
            Until(() => Find("Button").GetComponent<Button>().interactable, 5, "Ready");
            Run("click Button");
            foreach (var guest in guests)
                Assert.True(guest.ShowUntil("Button", text => text.Contains("[button]"), 10), "the guest's Ready");
            foreach (var guest in guests) guest.Send("click Button");
            Until(() => Game.IsMatchStarted, 10, "the match");
            foreach (var guest in guests)
                Assert.True(guest.ShowUntil("Button", text => text.Contains("Button (inactive)"), 10), "the match on the guest's table");
        }

        private static void HostDraws()
        {
            var count = Hand.CardCount;
            Run("click Card 5");
            // The host sits at seat 0, so its draw passes the turn to seat 1.
            Until(() => Hand.CardCount == count + 1 && Game.CurrentTurnSeat.Value == 1, 5, "the host's card");
        }

        private static void GuestDraws(RemotePlayer guest)
        {
            var count = Guest(1).Hand.Count;
            guest.Send("click Card 5");
            Until(() => Guest(1).Hand.Count == count + 1 && Game.CurrentTurnSeat.Value == 0, 10, "the guest's card");
            PlayerHost.RunFor(0.5);
        }

        /// <summary>Draws a gadget of the type from the pile, which passes the turn.</summary>
        private static void HostDrawsGadget<T>() where T : IShtukovina
        {
            PutOnTop<T>();
            Run("click Shtukovina 3");
            Until(() => Game.CurrentTurnSeat.Value == 1, 5, "the turn to pass");
        }

        private static void HostUsesGadget(string title)
        {
            Run($"click {Number(Object.FindObjectsByType<SHCardView>(FindObjectsSortMode.None).Single(g => g.shName.text == title).gameObject)}");
            PlayerHost.RunFor(2);
        }

        [Fact]
        public void CreateRoomShowsACodeThatJoinRoomTakesTypedLooselyAndBadCodesReturnToTheMenu()
        {
            var code = HostRoom();
            // Lower case and the spaces around the code still find the room. The quotes keep the
            // spaces in the typed text.
            using var guest = Join($"\"  {code.ToLowerInvariant()} \"", 2);
            Until(() => Find("Remote Enemy 1/Enemy Logo").activeInHierarchy, 5, "the guest's logo");

            using var stranger = new RemotePlayer();
            // Nothing is typed yet, so the code is empty. The click is sent, then the error is
            // awaited.
            Assert.True(stranger.WaitFor(text => text.Contains("Room code is empty."), 10, () => stranger.Send("click Join Room")));
            // Each bad code sends the stranger back to the menu, so every attempt starts from
            // there.
            Assert.True(stranger.ShowUntil("", text => text.Contains("scene MainMenu"), 5));
            stranger.Send("type \"Join Code\" ZZZZ99");
            Assert.True(stranger.WaitFor(text => text.Contains("Room 'ZZZZ99' was not found"), 10, () => stranger.Send("click Join Room")));
            Assert.True(stranger.ShowUntil("", text => text.Contains("scene MainMenu"), 5));
        }

        [Fact]
        public void TheLobbyEnablesReadyWithTwoPlayersAndTheMatchStartsWhenAllAreReady()
        {
            var code = HostRoom();
            PlayerHost.RunFor(0.2);
            // Alone in the room, the host can't get ready.
            Assert.False(Find("Button").GetComponent<Button>().interactable);
            using var guest = Join(code, 2);
            Until(() => Find("Button").GetComponent<Button>().interactable, 5, "Ready");

            Run("click Button");
            Until(() => Find("Button/Ready Stroke").activeInHierarchy, 2, "the host's ready mark");
            Assert.True(guest.ShowUntil("Remote Enemy 1", text => text.Contains("Ready Stroke"), 10));
            Assert.False(Game.IsMatchStarted);
            guest.Send("click Button");

            Until(() => Game.IsMatchStarted && !Find("Button").activeInHierarchy, 10, "the match");
            Assert.Equal(0, Game.CurrentTurnSeat.Value);
        }

        [Fact]
        public void PlayersDrawInTurnSeeEachOthersHandsAndKeepTheOrderTheyLaidOut()
        {
            using var guest = Join(HostRoom(), 2);
            StartMatch(guest);

            HostDraws();
            // The turn is already with the guest, so this second click draws nothing and the hand
            // stays at one.
            Run("click Card 5");
            PlayerHost.RunFor(0.3);
            Assert.Equal(1, Hand.CardCount);
            Assert.True(guest.ShowUntil("Remote Enemy 1", text => Regex.Matches(text, @"sprite:\d+-1").Count == 1, 10));

            GuestDraws(guest);
            Until(() => EnemyCards(1) == 1, 5, "the guest's card on the host's table");

            HostDraws();
            GuestDraws(guest);
            var views = Hand.GetOrderedSpawnedCards();
            Run($"drag {Number(views[0])} {Number(views[1])}");
            PlayerHost.RunFor(0.5);
            // Taken after the drag, so the next draw must leave the first two cards in the
            // laid-out order.
            var laidOut = Cards.Select(card => card.Id).ToList();
            HostDraws();
            Assert.Equal(laidOut, Cards.Take(2).Select(card => card.Id));
        }

        [Fact]
        public void AFailedCheckDiscardsAndDealsOneAndASuccessfulOneShowsOnTheOthersTable()
        {
            using var guest = Join(HostRoom(), 2);
            StartMatch(guest);
            // Online hands start empty, so three rounds give each player three cards.
            for (var i = 0; i < 3; i++)
            {
                HostDraws();
                GuestDraws(guest);
            }

            ArrangeByDragging(ascending: false);
            Run("click Check");
            Until(() => Hand.GetOrderedSpawnedCards().Any(card => card.transform.Find("Event Date").gameObject.activeSelf), 5, "the cards to flip");
            Until(() => Hand.transform.position.y > 500, 8, "the discard animation");
            // A failed check deals one new card and passes the turn.
            Until(() => Hand.CardCount == 1 && Game.CurrentTurnSeat.Value == 1, 5, "the new card");
            Assert.True(guest.ShowUntil("Remote Enemy 1", text => Regex.Matches(text, @"sprite:\d+-1").Count == 1, 10));

            guest.ArrangeByDragging(ascending: true);
            guest.Send("click Check");
            Until(() => Find("Remote Enemy 1").GetComponentsInChildren<SpriteRenderer>().Any(slot => slot.transform.localScale.x < 0.99f), 5, "the guest's check on the host's table");
            Until(() => Game.CurrentTurnSeat.Value == 0, 10, "the turn to pass");
            // The guest's check passes, so it keeps all three cards.
            Assert.Equal(3, Guest(1).Hand.Count);
        }

        [Fact]
        public void ATeslaCoilEmptiesTheOtherPlayersHands()
        {
            using var guest = Join(HostRoom(), 2);
            StartMatch(guest);
            HostDraws();
            GuestDraws(guest);
            // The gadget draw passes the turn like a card draw, so the guest draws before the coil
            // is used.
            HostDrawsGadget<TeslaCoil>();
            GuestDraws(guest);
            HostUsesGadget("Катушка Тесла");
            for (var i = 0; i < 2; i++)
            {
                HostDraws();
                GuestDraws(guest);
            }

            ArrangeByDragging(ascending: true);
            Run("click Check");

            Until(() => Guest(1).Hand.Count == 0 && Game.CurrentTurnSeat.Value == 1, 15, "the guest's hand to go");
            Assert.True(guest.ShowUntil("PlayerDeck", text => !text.Contains("Player Card"), 10));
        }

        [Fact]
        public void AnInductorCoilLetsEachOtherPlayerPickACardToDiscard()
        {
            using var guest = Join(HostRoom(), 2);
            StartMatch(guest);
            HostDraws();
            GuestDraws(guest);
            HostDrawsGadget<InductorCoil>();
            GuestDraws(guest);
            HostUsesGadget("Катушка");
            for (var i = 0; i < 2; i++)
            {
                HostDraws();
                GuestDraws(guest);
            }

            ArrangeByDragging(ascending: true);
            Run("click Check");
            // Turning off the cards' colliders shows that the check has started.
            Until(() => !Hand.GetOrderedSpawnedCards().First().GetComponent<BoxCollider2D>().enabled, 2, "the check");
            // With another player at the table, the coil waits for that player to pick a card to
            // discard.
            Until(() => Game.IsWaitingForPicks, 8, "the guest's pick to be asked");
            // While the pick is awaited, the host's click on the pile draws nothing and the turn
            // stays at seat 0.
            Run("click Card 5");
            PlayerHost.RunFor(0.5);
            Assert.Equal((3, 0), (Hand.CardCount, Game.CurrentTurnSeat.Value));

            guest.Send($"click {guest.Hand()[0].Number}");
            // The guest's pick takes its hand from four cards to three and passes the turn.
            Until(() => Guest(1).Hand.Count == 3 && Game.CurrentTurnSeat.Value == 1, 10, "the guest's pick");
            GuestDraws(guest);
            HostDraws();
            GuestDraws(guest);
            Until(() => Find("Check").activeInHierarchy, 2, "Check after the next draw");
        }

        [Fact]
        public void AReadyHandTakesThePlaceAndTheLastPlayerTakesTheLast()
        {
            using var guest = Join(HostRoom(), 2);
            StartMatch(guest);
            // Five rounds give each player the full five cards that show Ready.
            for (var i = 0; i < 5; i++)
            {
                HostDraws();
                GuestDraws(guest);
            }

            ArrangeByDragging(ascending: true);
            Run("click Ready");

            Until(() => Find("End Screen").activeInHierarchy, 10, "the host's end screen");
            Assert.Equal("Вы заняли 1 место", Find("Place").GetComponent<TMP_Text>().text);
            // The guest, left last, takes the last of the two places.
            Assert.True(guest.ShowUntil("End Screen", text => text.Contains("Вы заняли 2 место"), 10));
        }

        [Fact]
        public void APlayerLeavingTheLobbyFreesTheirSeatForTheNext()
        {
            var code = HostRoom();
            using var first = Join(code, 2);
            using var second = Join(code, 3);
            // Taken before the first guest leaves, since the seat used to find it changes.
            var secondState = Guest(2);

            first.Dispose();

            Until(() => Game.ConnectedPlayerCount == 2 && secondState.SeatIndex.Value == 1, 10, "the seats to be renumbered");
        }

        [Fact]
        public void APlayerWhoLeavesIsSkippedAndTheHostLeavingSendsTheOthersToTheMenu()
        {
            var code = HostRoom();
            using var leaver = Join(code, 2);
            using var stayer = Join(code, 3);
            StartMatch(leaver, stayer);
            HostDraws();
            leaver.Send("click Card 5");
            // With three players the turn goes from seat 0 to 1 to 2 and back to 0.
            Until(() => EnemyCards(1) == 1 && Game.CurrentTurnSeat.Value == 2, 10, "the leaver's card");
            stayer.Send("click Card 5");
            Until(() => EnemyCards(2) == 1 && Game.CurrentTurnSeat.Value == 0, 10, "the stayer's card");
            HostDraws();

            leaver.Dispose();
            // After the host's draw the turn would go to seat 1. With that player gone, it skips
            // to seat 2.
            Until(() => Game.CurrentTurnSeat.Value == 2, 10, "the leaver to be skipped");
            stayer.Send("click Card 5");
            Until(() => EnemyCards(2) == 2 && Game.CurrentTurnSeat.Value == 0, 10, "the stayer's next card");
            Run("click Card 5");
            Assert.Equal(0, EnemyCards(1));
            // The host has drawn three cards by now.
            Assert.True(stayer.ShowUntil("Remote Enemy 1", text => Regex.Matches(text, @"sprite:\d+-1").Count == 3, 10), "the host's hand on the stayer's table");
            Assert.Empty(Regex.Matches(stayer.Show("Remote Enemy 2"), @"sprite:\d+-1"));

            // The host going to the menu ends the relay session, so the stayer sees the failure
            // and goes back to the menu.
            Assert.True(stayer.WaitFor(text => text.Contains("Relay transport failure detected"), 10, () => Run("scene MainMenu")));
            Assert.True(stayer.ShowUntil("", text => text.Contains("scene MainMenu"), 5));
        }
    }
}
