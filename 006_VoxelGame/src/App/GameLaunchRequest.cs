/*
 * Describes how the game scene should start: single player on a chosen world, with options for
 * making a new one, or joining a server by host, port and player name. Instances cannot change
 * after they are built, and only the two factory methods can build them, because the constructor
 * is private.
 */
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.App
{
    public sealed class GameLaunchRequest
    {
        private GameLaunchRequest(
            GameBootstrap.ConnectionMode connectionMode,
            string host,
            int port,
            string playerName,
            string worldName,
            int? newWorldSeed,
            GameMode newWorldMode,
            TerrainSettings newWorldTerrain = null,
            int? waterThreads = null)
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

        public TerrainSettings NewWorldTerrain { get; }
        public int? WaterThreads { get; }
        public GameMode NewWorldMode { get; }
        public string WorldName { get; }
        public int? NewWorldSeed { get; }

        public GameBootstrap.ConnectionMode ConnectionMode { get; }
        public string Host { get; }
        public int Port { get; }
        public string PlayerName { get; }

        /// <summary>
        /// Host and player name are left null and the port 0. A null world name makes GameBootstrap
        /// skip SelectWorld.
        /// </summary>
        public static GameLaunchRequest SinglePlayer(
            string worldName = null,
            int? newWorldSeed = null,
            GameMode newWorldMode = GameMode.Survival,
            TerrainSettings newWorldTerrain = null,
            int? waterThreads = null)
            => new GameLaunchRequest(
                GameBootstrap.ConnectionMode.SinglePlayer,
                null,
                0,
                null,
                worldName,
                newWorldSeed,
                newWorldMode,
                newWorldTerrain,
                waterThreads);

        /// <summary>
        /// World name, seed, terrain and water threads stay null and the mode stays Survival, since
        /// GameBootstrap reads only host, port and player name in JoinServer mode.
        /// </summary>
        public static GameLaunchRequest JoinServer(string host, int port, string playerName)
            => new GameLaunchRequest(
                GameBootstrap.ConnectionMode.JoinServer,
                host,
                port,
                playerName,
                null,
                null,
                GameMode.Survival);
    }
}
