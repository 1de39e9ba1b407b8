using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Branedor.Sulfur.Rummage.Example;
using Xunit;

// The mod keeps static state and Harmony's patches are global: one world at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Branedor.Sulfur.Rummage.Tests
{
    // The example's world in a folder of its own, with the console captured.
    internal sealed class Play : IDisposable
    {
        private readonly StringWriter console = new StringWriter();
        private readonly TextWriter original = Console.Out;
        private readonly string folder = Directory.CreateTempSubdirectory("rummage").FullName;

        public Play(string config = null)
        {
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
                File.WriteAllText(ConfigPath, config);
            }
            Console.SetOut(console);
            World = new World(folder);
        }

        public World World { get; }

        public string ConfigPath => Path.Combine(folder, "BepInEx", "config", "branedor.sulfur.rummage.cfg");

        public string Log => console.ToString();

        // Runs the actions and gives the screen after the last.
        public string Do(params string[] actions)
        {
            return actions.Select(World.Do).ToList().Last();
        }

        public static string Line(string screen, string start)
        {
            return screen.Split('\n').FirstOrDefault(line => line.StartsWith(start)) ?? string.Empty;
        }

        // The bottom and top of a rect named on the layout line.
        public static float[] Span(string screen, string part)
        {
            string line = Line(screen, "Layout:");
            string span = line.Substring(line.IndexOf(part + " y ") + part.Length + 3).Split(',')[0];
            return span.Split("..").Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        }

        public void Dispose()
        {
            World.Dispose();
            Console.SetOut(original);
            Directory.Delete(folder, true);
        }
    }
}
