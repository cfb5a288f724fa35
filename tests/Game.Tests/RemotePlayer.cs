/*
 * Runs a second console player as a child dotnet process and drives it by writing commands to its
 * standard input and parsing what it prints. A background reader collects the output into a shared
 * buffer under a lock; WaitFor and Show note the buffer length before sending, so only newer text
 * is examined. Waiting loops call Idle between polls, and the in-process tests can point it at
 * their own frames so both players keep running. Dispose asks the process to quit and kills it if
 * it has not exited within three seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Game_Table.Deck;
using Xunit;

namespace Game.Tests
{
    /// <summary>Another player on this machine: the console player started as the README says, driven through its console.</summary>
    public sealed class RemotePlayer : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new();

        public RemotePlayer()
        {
            var folder = AppContext.BaseDirectory;
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(folder, "Player.dll")}\"")
            {
                WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Each process gets its own prefs file, so its saved settings and login never mix with
            // the test process's or with another remote player's.
            start.Environment["PLAYERPREFS_FILE"] = Path.Combine(Path.GetTempPath(), $"prefs-{Guid.NewGuid():N}.json");
            _process = Process.Start(start)!;
            // Output events arrive on another thread, hence the lock on the same builder that
            // Output reads under.
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            // One show is sent, and the player counts as started once any output follows it within
            // 10 seconds.
            Assert.True(WaitFor(text => true, 10, () => Send("show")), "the remote player did not start");
        }

        /// <summary>What runs while waiting for the remote player: the in-process player's frames.</summary>
        public static Action Idle = () => Thread.Sleep(50);

        public string Output { get { lock (_output) return _output.ToString(); } }
        public bool HasExited => _process.HasExited;

        public void Send(string command)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits until what the player prints after `before` runs satisfies the condition.</summary>
        public bool WaitFor(Func<string, bool> condition, double seconds, Action before = null)
        {
            // Noting the mark before the action means output caused by the action is never missed,
            // even if it arrives before polling starts.
            var mark = Output.Length;
            before?.Invoke();
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                var text = Output;
                if (text.Length > mark && condition(text[mark..])) return true;
                Idle();
            }

            return false;
        }

        /// <summary>What `show` prints of the object.</summary>
        public string Show(string name)
        {
            var mark = Output.Length;
            Send($"show {name}");
            var clock = Stopwatch.StartNew();
            var length = -1;
            while (clock.Elapsed.TotalSeconds < 5)
            {
                // The reply counts as complete once it holds the scene header and its length has
                // not changed across one poll of four idle calls.
                for (var i = 0; i < 4; i++) Idle();
                var text = Output;
                if (text.Length > mark && text[mark..].Contains("scene ") && text.Length == length) return text[mark..];
                length = text.Length;
            }

            // On timeout, whatever has arrived is returned.
            return Output[mark..];
        }

        /// <summary>Repeats `show` until what it prints satisfies the condition.</summary>
        public bool ShowUntil(string name, Func<string, bool> condition, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                if (condition(Show(name))) return true;
            }

            return false;
        }

        /// <summary>The hand's cards, left to right: their numbers in the last `show` and event ids.</summary>
        public List<(int Number, int Id)> Hand()
        {
            // Each card line gives its listing number, its x position and the event id from its
            // image name; sorting by x gives the left-to-right order.
            var cards = Regex.Matches(Show("PlayerDeck"), @"(\d+) Player Card\(Clone\) @\((-?\d+),-?\d+\).*?image:(\d+)-1")
                .Select(m => (Number: int.Parse(m.Groups[1].Value), X: int.Parse(m.Groups[2].Value), Id: int.Parse(m.Groups[3].Value)));
            return cards.OrderBy(c => c.X).Select(c => (c.Number, c.Id)).ToList();
        }

        /// <summary>Orders the hand by date, or against it, by dragging cards onto each other.</summary>
        public void ArrangeByDragging(bool ascending)
        {
            // Dates come from a freshly built deck keyed by id, since the remote output shows ids
            // but no dates.
            var dates = Deck.CreateDeck().ToDictionary(card => card.Id, card => card.Date.Ticks);
            for (var i = 0; ; i++)
            {
                var hand = Hand();
                if (i >= hand.Count) return;
                // A selection sort: the card that belongs at position i is dragged onto it, and
                // the hand is read again on each pass because the swap changes the order.
                var pick = Enumerable.Range(i, hand.Count - i).OrderBy(j => ascending ? dates[hand[j].Id] : -dates[hand[j].Id]).First();
                if (pick == i) continue;
                Send($"drag {hand[i].Number} {hand[pick].Number}");
                // Fourteen idle calls give the drag time to finish before the next read.
                for (var wait = 0; wait < 14; wait++) Idle();
            }
        }

        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (!_process.HasExited)
            {
                Send("quit");
                // Kill(true) also ends the process's child processes.
                if (!_process.WaitForExit(3000)) _process.Kill(true);
            }

            _process.Dispose();
        }
    }
}
