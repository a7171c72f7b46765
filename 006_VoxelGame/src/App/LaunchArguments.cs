using System;
using VoxelGame.Core.Simulation;

namespace VoxelGame.App
{
    /// <summary>
    /// The options handed to a process on its command line.
    /// </summary>
    public sealed class LaunchArguments
    {
        /// <summary>Where to send a report the process gathers; null when not given.</summary>
        public string ReportServer { get; private set; }

        public string ConnectAddress { get; private set; }
        public string PlayerName { get; private set; }

        // A timed flood simulation run, for measuring its speed.
        public int? FloodBenchmarkSeconds { get; private set; }
        public string FloodBenchmarkScenario { get; private set; } = "dam";
        public string FloodBenchmarkSaveFolder { get; private set; }

        /// <summary>
        /// How many threads the flood simulation runs on, where there is a host to read the
        /// number.
        /// </summary>
        public int? WaterThreads { get; private set; }

        /// <summary>
        /// The frame-rate cap to hold the game to, where there is a game to cap.
        /// </summary>
        public int? FrameRate { get; private set; }

        /// <summary>Which body of water a flood arena places; null when not given.</summary>
        public string FloodArenaScenario { get; private set; }

        /// <summary>
        /// Whether the process samples each chunk's blocks when it is generated and writes the
        /// result down - for a check of whether generation changed, against a clean build.
        /// </summary>
        public bool WritesGenerationFingerprints { get; private set; }

        /// <summary>
        /// The first element of GetCommandLineArgs is the program itself; it matches no option.
        /// </summary>
        public static LaunchArguments OfThisProcess() => Parse(Environment.GetCommandLineArgs());

        public static LaunchArguments Parse(string[] args)
        {
            var result = new LaunchArguments();
            if (args == null)
                return result;

            // Searched over the whole array because it takes no value, and the loop below never
            // looks at the last argument.
            result.WritesGenerationFingerprints = Array.IndexOf(args, "-generationFingerprints") >= 0;

            // Stops one short, so args[i + 1] is always in range. A valued option given last is
            // ignored: for { "game", "-name" }, PlayerName stays null.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-connect")
                    result.ConnectAddress = args[++i];
                else if (args[i] == "-name")
                    result.PlayerName = args[++i];
                else if (args[i] == "-reportServer")
                    result.ReportServer = args[++i];
                else if (args[i] == "-floodBenchmark" && int.TryParse(args[i + 1], out int seconds) && seconds > 0)
                {
                    result.FloodBenchmarkSeconds = seconds;
                    // "save" followed by a folder runs the benchmark on a saved world;
                    // otherwise a scenario name may follow.
                    if (i + 2 < args.Length && args[i + 2] == "save")
                    {
                        // A missing folder, or one starting with "-", leaves the scenario at "dam"
                        // and no save folder: "-floodBenchmark 30 save -name x" runs "dam".
                        if (i + 3 < args.Length && !args[i + 3].StartsWith("-"))
                        {
                            result.FloodBenchmarkScenario = "save";
                            result.FloodBenchmarkSaveFolder = args[i + 3];
                        }
                    }
                    else if (i + 2 < args.Length && FloodBenchmark.IsScenario(args[i + 2]))
                    {
                        result.FloodBenchmarkScenario = args[i + 2];
                    }
                }
                else if (args[i] == "-waterThreads" && int.TryParse(args[i + 1], out int threads) && threads > 0)
                {
                    result.WaterThreads = threads;
                }
                else if (args[i] == "-frameRate" && int.TryParse(args[i + 1], out int frameRate) && frameRate > 0)
                {
                    result.FrameRate = frameRate;
                }
                else if (args[i] == "-floodArena" && (args[i + 1] == "dam" || args[i + 1] == "cave"))
                {
                    result.FloodArenaScenario = args[++i];
                }
            }
            return result;
        }
    }
}
