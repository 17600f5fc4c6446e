/*
 * The host program's console: arguments are extra Defs folders to load (and --data=<dir> for the
 * save data folder); commands come from the keyboard or piped in, one per line.
 */
using System;
using System.Linq;
using Verse;

namespace BRAVINOR.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string data = args.FirstOrDefault(a => a.StartsWith("--data="));
            if (data != null) GenFilePaths.SaveDataFolderPath = data.Substring("--data=".Length);
            Host host = new Host(args.Where(a => !a.StartsWith("--")));
            Console.WriteLine("Pawn " + host.pawn.LabelShort + " is ready. Type help for the commands.");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                Console.WriteLine(host.Execute(line));
            }
        }
    }
}
