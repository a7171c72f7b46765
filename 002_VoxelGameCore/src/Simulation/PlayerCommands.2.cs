using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>Put what is held on a block, or take its finished products.</summary>
    public sealed class ServeBlockCommand : IPlayerCommand
    {
        public ServeBlockCommand(BlockPos block, ServeAction action)
        {
            // Any byte above TakeProducts is refused, including cast undefined values; a member
            // added after TakeProducts needs this bound moved.
            if ((byte)action > (byte)ServeAction.TakeProducts)
            {
                throw new System.ArgumentOutOfRangeException(nameof(action));
            }
            Block = block;
            Action = action;
        }

        public BlockPos Block { get; }

        public ServeAction Action { get; }
    }

    /// <summary>
    /// Carries no data.
    /// </summary>
    public sealed class StoreAlikeCommand : IPlayerCommand
    {
    }

    /// <summary>What a serve command does with the block.</summary>
    public enum ServeAction : byte
    {
        PutHeld = 0,
        TakeProducts = 1
    }
}
