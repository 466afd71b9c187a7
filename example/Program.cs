using System;
using System.IO;

namespace PeltaRio.Example
{
    /// <summary>
    /// Usage: PeltaRio.Example [commands.txt] [--game FOLDER]. Reads commands from the file, or
    /// from standard input, and prints what the players would see.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            return Run(args, Console.In, Console.Out);
        }

        public static int Run(string[] args, TextReader input, TextWriter output)
        {
            string game = Directory.GetCurrentDirectory(), script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--game" && i + 1 < args.Length) game = args[++i];
                else script = args[i];
            }
            Session session = new Session(output, game);
            using (TextReader reader = script != null ? new StreamReader(script) : input)
                session.Run(reader);
            return 0;
        }
    }
}
