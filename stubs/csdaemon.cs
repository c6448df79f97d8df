// Stand-in for the agent's daemon csdaemon.exe, which activates the licence against a licence
// server. A licence server stand-in always refuses: "--activate <token>" writes the refusal to
// stderr and exits 1. No token passes it.
using System;

class CsDaemon
{
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--activate")
        {
            Console.Error.WriteLine("Activation refused for token [" + args[1] + "]: the licence server stand-in accepts no token");
            return 1;
        }
        Console.Error.WriteLine("usage: csdaemon.exe --activate <token>");
        return 2;
    }
}
