// The console player's entry: starts at MainMenu, runs frames in real time and reads commands from
// standard input, typed or piped; the end of input ends it.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            PlayerHost.Boot();
            var commands = new ConcurrentQueue<string>();
            var inputEnded = false;
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) commands.Enqueue(line);
                inputEnded = true;
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            var waitUntil = 0.0;
            while (!Engine.QuitRequested)
            {
                if (clock.Elapsed.TotalSeconds >= waitUntil && commands.TryDequeue(out var command))
                {
                    var wait = PlayerHost.Execute(command);
                    waitUntil = clock.Elapsed.TotalSeconds + wait;
                }
                else if (inputEnded && commands.IsEmpty && clock.Elapsed.TotalSeconds >= waitUntil)
                {
                    break;
                }

                Engine.Frame();
                Thread.Sleep(15);
            }

            return 0;
        }
    }
}
