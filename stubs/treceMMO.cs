// Stand-in for the game, treceMMO.exe: prints the folder it runs in and the size of the
// treceMMO.pck beside it.
using System;
using System.IO;

public static class Game
{
    public static void Main()
    {
        Console.WriteLine("treceMMO en " + Environment.CurrentDirectory + ", treceMMO.pck: " + new FileInfo("treceMMO.pck").Length + " bytes");
    }
}
