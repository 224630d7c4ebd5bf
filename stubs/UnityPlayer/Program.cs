// Stand-in for the Unity player executable: boots the engine into the scene IxdeZa and runs the frame
// loop (1/60 s a frame) until Application.Quit. The command line reaches the game through
// Environment.GetCommandLineArgs() (`-batchmode`, `-nographics` and the game's own options). Standard
// input drives the devices (see PlayerCommands); at its end the player quits. When input comes from a
// terminal, frames keep running in real time between lines; when it is piped, each line runs at once.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace UnityPlayer
{
    public static class Program
    {
        const int FramesToQuit = 600;

        public static int Main(string[] args)
        {
            // The player loads the build's assemblies at start; the demo generators' one is named by
            // no type the start uses.
            System.Reflection.Assembly.Load("VoxelPlay.Demos");
            IxdeZaScene.Register();
            // `--scene=<name>` starts one of the other scenes instead (DemoScenes).
            DemoScenes.Register();
            EngineLoop.Boot(DemoScenes.Chosen(args) ?? IxdeZaScene.Name);
            EngineLoop.RunFrame();
            var commands = new PlayerCommands(Console.Out);
            if (Console.IsInputRedirected)
            {
                string line;
                while (!EngineLoop.HasQuit && (line = Console.In.ReadLine()) != null)
                    commands.Run(line);
            }
            else
            {
                RunInteractive(commands);
            }
            if (!EngineLoop.HasQuit) Application.Quit();
            for (int i = 0; i < FramesToQuit && !EngineLoop.HasQuit; i++) EngineLoop.RunFrame();
            Console.Out.Flush();
            return EngineLoop.ExitCode;
        }

        static void RunInteractive(PlayerCommands commands)
        {
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            var clock = new Stopwatch();
            while (!EngineLoop.HasQuit && !lines.IsCompleted)
            {
                if (lines.TryTake(out string line))
                {
                    commands.Run(line);
                    continue;
                }
                clock.Restart();
                EngineLoop.RunFrame();
                int wait = (int)(1000.0 / 60.0 - clock.Elapsed.TotalMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
        }
    }
}
