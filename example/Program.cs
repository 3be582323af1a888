using System;
using System.IO;

namespace Example
{
    /// <summary>Reads commands from standard input, one a line, and prints what the host sees after each.</summary>
    public static class Program
    {
        public static void Main()
        {
            Host host = new Host(Directory.GetCurrentDirectory());
            Console.WriteLine(Host.Usage);
            Console.WriteLine(host.Describe());
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine(host.Run(line));
            }
        }
    }
}
