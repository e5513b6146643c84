// Starts the plugin as the game does and passes each line of standard input to the game's
// console, one frame a line; the console prints its answers.
using System;
using CharacterProgressionMod.Example;

using (var host = new Host(args.Length > 0 ? args[0] : "Player"))
{
    string line;
    while ((line = System.Console.ReadLine()) != null)
    {
        if (line.Trim().Length > 0)
        {
            host.Run(line);
        }
    }
}
