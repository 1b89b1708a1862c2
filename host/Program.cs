// The start: plays Unity's part for Summon3D. Builds the first scene, runs the frame loop in real time
// and carries out the player's steps, read from standard input one a line (see Player.cs).
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Summon3D.Host
{
    public static class Program
    {
        public static void Main()
        {
            Console.OutputEncoding = Encoding.UTF8;
            Console.InputEncoding = Encoding.UTF8;
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            Scenes.Start();
            while (!Engine.QuitRequested && !lines.IsCompleted)
            {
                Engine.RunFor(0.02f);
                if (lines.TryTake(out string line) && !Player.Do(line)) break;
            }
            Engine.Quit();
            Engine.RunFor(0.5f);
            Engine.Reset(); // as Unity destroys every object when the player quits
        }
    }
}
