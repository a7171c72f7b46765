namespace VoxelGame.Looks
{
    /// <summary>
    /// Which moving model a placed machine part shows.
    /// </summary>
    public enum MovingModel : byte { Shaft, WaterWheel, AngleGear, StampStems, SawBlade, TripHammer, WasherPump, PipePump, SteamEngine, Tap }
}
