// Stand-in for the game, a Unity player build that is not rebuilt here: it writes the arguments
// it was started with into arguments.txt in its working folder and prints them.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        string line = string.Join(" ", args);
        File.WriteAllText("arguments.txt", line);
        Console.WriteLine(line);
    }
}
