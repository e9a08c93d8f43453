// The example host's start: does the BepInEx loader's and the engine's part. It builds the room,
// loads the plug-in, then reads one command per line from standard input and prints what changed.
using Host;

var room = new Room();
Console.Write(room.Run("frames 2"));
Console.WriteLine("commands: key Enter|Tab|Esc|Backspace|Up|Down, type TEXT, wheel N [X Y], mouse X Y, click ROW, hover ROW,");
Console.WriteLine("  join, leave, host on|off, flare PLAYER, summon, endcheck, segment NAME, frames N, input X Y [up|down], hurt, gone PLAYER");
while (Console.ReadLine() is { } line)
{
    try
    {
        Console.Write(room.Run(line));
    }
    catch (Exception ex) when (ex is ArgumentException or FormatException or IndexOutOfRangeException)
    {
        Console.WriteLine("? " + ex.Message);
    }
}
