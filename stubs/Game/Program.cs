// Stand-in for the game's executable: starts a session, runs frames in real time and reads console commands.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Game
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Options options;
            try
            {
                options = Options.Parse(args);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException)
            {
                Console.WriteLine(e.Message + "\nUsage: Game [--game DIR] [--world NAME | --solo | --dedicated | --join HOST:PORT] [--name NAME] [--port N] [--admins a,b]");
                return 2;
            }
            Session.Start(options);

            // Lines are read on their own thread and run on the game thread between frames. At the end of
            // the input the game quits, but a dedicated server runs on until it is stopped. A session that
            // ends (a client refused or disconnected) leaves the game running, as at the game's main menu.
            ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
                if (!options.Dedicated) lines.Enqueue("quit");
            }) { IsBackground = true }.Start();

            float resume = 0f;
            Commands.Wait = seconds => resume = Time.time + seconds;
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            while (!Commands.Quit)
            {
                Thread.Sleep(15);
                double now = clock.Elapsed.TotalSeconds;
                Frames.Step((float)(now - last));
                last = now;
                while (!Commands.Quit && Time.time >= resume && lines.TryDequeue(out string line)) Commands.Run(line);
            }
            return 0;
        }
    }
}
