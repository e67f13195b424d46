// The example host's console: starts the game with the plug-in, then runs typed commands, one a line.
using System;
using System.IO;
using UnityEngine;

namespace Example;

public static class Program
{
    public static int Main(string[] args)
    {
        string game = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--game" && i + 1 < args.Length) game = args[++i];
            else
            {
                Console.Error.WriteLine("usage: Example [--game DIR]");
                return 2;
            }
        }
        game ??= Directory.CreateTempSubdirectory("game-").FullName;
        var host = Host.Start(game);
        host.RealTime = true;
        Console.WriteLine($"Game folder {host.GameFolder}; debug commands on 127.0.0.1:{host.CommandPort}");
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // Typed lines read from a file are echoed, so the output reads as a session.
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            var output = host.Execute(line);
            if (output != "") Console.WriteLine(output);
        }
        if (line != null && Console.IsInputRedirected) Console.WriteLine("> " + line);
        EngineLoop.Quit();
        return 0;
    }
}
