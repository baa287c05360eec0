// Plays the game's part for HandToHandMod through the stand-in game in stubs/: starts the server with
// the mod, lets players join, and turns typed lines into what their keyboards and the world do.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameStandIn;
using Vintagestory.API.Client;

// The first argument, if given, names the server's data folder; otherwise it is a folder called
// data under the working directory.
var game = new Game(args.Length > 0 ? args[0] : "data", typeof(HandToHandMod.HandToHandMod));
game.Chat += (name, text) => Console.WriteLine($"{name}> {text}");
game.AnimationChanged += (viewer, shown, code, started) =>
    Console.WriteLine($"{viewer} sees {shown} {(started ? "start" : "stop")} {code}");

// Invariant culture keeps the point as the decimal separator whatever the machine's locale.
double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
// Names must match a GlKeys member as spelled, such as R or ControlLeft, because the parse is
// case-sensitive.
GlKeys Key(string text) => Enum.TryParse<GlKeys>(text, out var key) ? key : throw new FormatException("no key " + text);

string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    try
    {
        // Matching on the word count as well as the verb sends a line with missing or extra words
        // to default, so it is reported, not run.
        switch (words[0], words.Length)
        {
            case ("join", 4): game.Join(words[1], Number(words[2]), Number(words[3])); break;
            case ("move", 4): game.Move(words[1], Number(words[2]), Number(words[3])); break;
            case ("look", 3): game.Look(words[1], words[2]); break;
            case ("give", 4):
                if (!game.Give(words[1], words[2], int.Parse(words[3]))) Console.WriteLine($"{words[1]} has no room");
                break;
            case ("down", 3): game.KeyDown(words[1], Key(words[2])); break;
            case ("up", 3): game.KeyUp(words[1], Key(words[2])); break;
            // Packets and chat sent by earlier commands arrive only inside these frames; wait 30
            // runs two 20 ms frames and so ends at 40 ms.
            case ("wait", 2): game.Run(int.Parse(words[1])); break;
            case ("inv", 2):
                var held = game.Player(words[1]).InventoryManager.Hotbar
                    .Select((slot, i) => slot.Empty ? null : $"[{i}] {slot.StackSize} {slot.Itemstack.Code}")
                    .Where(s => s != null);
                Console.WriteLine($"{words[1]} holds: {(held.Any() ? string.Join(", ", held) : "nothing")}");
                break;
            default: throw new FormatException("unknown command or wrong number of words");
        }
    }
    catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or KeyNotFoundException)
    {
        // Only input errors are caught, such as a bad number, an unknown key or player, or joining
        // a name already online, which Dictionary.Add rejects; reading then goes on with the next
        // line.
        Console.WriteLine($"skipped '{line}': {e.Message}");
    }
}
