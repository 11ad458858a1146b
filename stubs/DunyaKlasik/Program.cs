// Stand-in for the Unity player executable: loads the scene (its one GameObject "WorldGame" with the
// WorldGame component), runs the [RuntimeInitializeOnLoadMethod] hooks and the stand-in engine's
// player loop at about 60 frames a second until Application.Quit, and exits with its code.
// Typed commands on standard input (one a line) are run between frames; see PlayerHost.Execute.
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using UnityEngine;

namespace DunyaKlasik
{
    static class Program
    {
        static int Main()
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.InputEncoding = new UTF8Encoding(false);
            new GameObject("WorldGame").AddComponent<BraleMex.WorldGame>();
            PlayerHost.RunRuntimeInitializeMethods();

            // Closed or empty input leaves the game running by itself.
            var commands = new ConcurrentQueue<string>();
            var reader = new Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) commands.Enqueue(line); }) { IsBackground = true };
            reader.Start();

            while (!PlayerHost.QuitRequested)
            {
                PlayerHost.RunUntil(() => !commands.IsEmpty, float.PositiveInfinity);
                while (!PlayerHost.QuitRequested && commands.TryDequeue(out string command))
                {
                    string output = PlayerHost.Execute(command);
                    if (output.Length > 0) Console.WriteLine(output);
                }
            }
            PlayerHost.RunUntil(() => true, 0f); // sends OnApplicationQuit when the quit came between frames
            int exitCode = PlayerHost.ExitCode;
            PlayerHost.Reset();
            Console.Out.Flush();
            Console.Error.Flush();
            Environment.Exit(exitCode);
            return exitCode;
        }
    }
}
