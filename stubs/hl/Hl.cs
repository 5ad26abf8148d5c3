// Stand-in for the game executable hl.exe, which is a whole game and not rebuilt here. It writes
// the arguments it received, one per line, to hl_args.txt in its working directory and exits.
using System.IO;

class Hl
{
    static void Main(string[] args)
    {
        File.WriteAllLines("hl_args.txt", args);
    }
}
