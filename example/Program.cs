using System;
using System.IO;

namespace Ziplines.Example
{
    // Reads one command a line, from the file named on the command line or from standard input, and
    // prints each command and what came back.
    public static class Program
    {
        public static int Main(string[] args)
        {
            using TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            var host = new Host(Directory.GetCurrentDirectory());
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                try
                {
                    string result = host.Run(line);
                    if (!string.IsNullOrEmpty(result))
                    {
                        Console.WriteLine(result);
                    }
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is System.Collections.Generic.KeyNotFoundException)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            return 0;
        }
    }
}
