using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.App
{
    /// <summary>
    /// What the main scene should start as, written by the main menu just before loading it.
    /// </summary>
    public sealed class GameLaunchRequest
    {
        /// <summary>The generation threads to run the host's water floods with; set on the request only.</summary>
        public System.Nullable<int> WaterThreads { get; }

        /// <summary>
        /// Only reachable through the two factories, so a single-player request carries no address
        /// or port and a join request carries no world.
        /// </summary>
        private GameLaunchRequest(
            GameBootstrap.ConnectionMode connectionMode, string host, int port, string playerName,
            string worldName, System.Nullable<int> newWorldSeed, GameMode newWorldMode,
            TerrainSettings newWorldTerrain = null, System.Nullable<int> waterThreads = null)
        {
            ConnectionMode = connectionMode;
            Host = host;
            Port = port;
            PlayerName = playerName;
            WorldName = worldName;
            NewWorldSeed = newWorldSeed;
            NewWorldMode = newWorldMode;
            NewWorldTerrain = newWorldTerrain;
            WaterThreads = waterThreads;
        }

        /// <summary>
        /// What the host generates, for a newly created world; null leaves it to the host.
        /// </summary>
        public TerrainSettings NewWorldTerrain { get; }

        /// <summary>The game mode a newly started single-player world is created in; ignored otherwise.</summary>
        public GameMode NewWorldMode { get; }

        /// <summary>The world the host opens or creates; null leaves the host's own choice.</summary>
        public string WorldName { get; }

        /// <summary>For a newly created world, the seed to generate it with; ignored otherwise.</summary>
        public int? NewWorldSeed { get; }

        public GameBootstrap.ConnectionMode ConnectionMode { get; }
        public string Host { get; }
        public int Port { get; }
        public string PlayerName { get; }

        /// <summary>Starts a single-player game, optionally opening a named world or creating
        /// a new one with the given seed, mode and terrain.</summary>
        public static GameLaunchRequest SinglePlayer(string worldName = null, int? newWorldSeed = null,
            GameMode newWorldMode = GameMode.Survival, TerrainSettings newWorldTerrain = null,
            System.Nullable<int> waterThreads = null)
        {
            return new GameLaunchRequest(GameBootstrap.ConnectionMode.SinglePlayer, null, 0, null,
                worldName, newWorldSeed, newWorldMode, newWorldTerrain, waterThreads);
        }

        public static GameLaunchRequest JoinServer(string host, int port, string playerName)
        {
            // Survival only fills the argument; the bootstrap reads the new-world fields only in
            // single player.
            return new GameLaunchRequest(GameBootstrap.ConnectionMode.JoinServer, host, port, playerName, null, null, GameMode.Survival);
        }
    }

    /// <summary>Hand-off of <see cref="GameLaunchRequest"/> between scenes.</summary>
    public static class GameLaunch
    {
        /// <summary>
        /// Static fields outlive scene loads. Each holds at most one value, so a second Request
        /// before the take replaces the first.
        /// </summary>
        private static GameLaunchRequest s_pendingRequest;
        private static string s_menuMessage;

        public static void Request(GameLaunchRequest request)
        {
            s_pendingRequest = request;
        }

        /// <summary>
        /// Take-once: a second call returns null until the menu requests again.
        /// </summary>
        public static GameLaunchRequest TakeRequest()
        {
            GameLaunchRequest request = s_pendingRequest;
            s_pendingRequest = null;
            return request;
        }

        /// <summary>
        /// Why the main menu is being shown, if something just happened - the game falling back to it
        /// after losing its server, say. Shown once, by whatever then reads it.
        /// </summary>
        public static void SetMenuMessage(string message)
        {
            s_menuMessage = message;
        }

        /// <summary>
        /// Take-once like TakeRequest, so a message is shown by only one reader.
        /// </summary>
        public static string TakeMenuMessage()
        {
            string message = s_menuMessage;
            s_menuMessage = null;
            return message;
        }
    }
}
