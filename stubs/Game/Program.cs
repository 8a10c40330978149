// Stand-in for the host game's executable: reads one command a line from standard input and prints its output.
using System;
using System.IO;

namespace StandInGame
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool multiplayer = false;
            string configDir = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--multiplayer")
                    multiplayer = true;
                else if (args[i] == "--config" && i + 1 < args.Length)
                    configDir = args[++i];
                else
                {
                    Console.Error.WriteLine("usage: Game [--multiplayer] [--config <dir>]");
                    return 2;
                }
            }
            configDir ??= Path.Combine(Environment.CurrentDirectory, "config");

            var game = HostGame.Start(multiplayer, configDir);
            Console.Write(game.StartOutput);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit")
                    break;
                Console.Write(game.Execute(line));
                Console.Out.Flush();
            }
            return 0;
        }
    }
}
