/*
 * Starts the stand-in game: a new campaign, or the one in the save file named on the command
 * line. Then it reads one action a line from standard input and prints the screen after each,
 * until "quit" or the end of the input unloads the campaign.
 */
using System;
using System.Linq;

namespace Alarmy.Example;

public static class Program
{
    public static void Main(string[] args)
    {
        using var session = new Session(args.FirstOrDefault());
        Console.WriteLine(session.Render());
        string? line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            Console.WriteLine(session.Do(line));
        Console.WriteLine(session.Unload());
    }
}
