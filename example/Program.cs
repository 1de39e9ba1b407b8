using System;
using System.IO;

namespace Branedor.Sulfur.Rummage.Example
{
    // Reads one action a line and prints what the screen shows after it.
    public static class Program
    {
        public static void Main()
        {
            using (World world = new World(Directory.GetCurrentDirectory()))
            {
                Console.WriteLine(world.Screen());
                Console.WriteLine(World.Usage);
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    Console.WriteLine("> " + line);
                    Console.WriteLine(world.Do(line));
                }
            }
        }
    }
}
