using VoxelGame.Core.Items;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// One tick's worth of movement from a controller.
    /// </summary>
    public sealed class MoveCommand : IPlayerCommand
    {
        public MoveCommand(int sequence, PlayerInput input)
        {
            Sequence = sequence;
            Input = input;
        }

        public int Sequence { get; }
        public PlayerInput Input { get; }
    }

    public sealed class BreakBlockCommand : IPlayerCommand
    {
        public BreakBlockCommand(BlockPos block)
        {
            Block = block;
        }

        public BlockPos Block { get; }
    }

    public sealed class StartMiningCommand : IPlayerCommand
    {
        public StartMiningCommand(BlockPos block)
        {
            Block = block;
        }

        public BlockPos Block { get; }
    }

    public sealed class StopMiningCommand : IPlayerCommand
    {
    }

    public sealed class PlaceBlockCommand : IPlayerCommand
    {
        public PlaceBlockCommand(
            BlockPos target, BlockPos face, float yawDegrees = 0f)
        {
            Target = target;
            Face = face;
            YawDegrees = yawDegrees;
        }

        public float YawDegrees { get; }

        public BlockPos Target { get; }
        public BlockPos Face { get; }

        /// <summary>
        /// The cell across the clicked face from Target, where the new block goes: Target (3, 4, 5)
        /// with Face (0, 1, 0) gives (3, 5, 5).
        /// </summary>
        public BlockPos Cell => Target + Face;
    }

    public sealed class SelectSlotCommand : IPlayerCommand
    {
        public SelectSlotCommand(int slot)
        {
            // Only negative slots are refused here; a slot past the end of the inventory isn't
            // caught by this constructor.
            if (slot < 0)
                throw new System.ArgumentOutOfRangeException(nameof(slot));

            Slot = slot;
        }

        public int Slot { get; }
    }

    /// <summary>
    /// Move a stack between two slots, possibly in two different
    /// containers: from the player's inventory into a chest's.
    /// </summary>
    public sealed class MoveItemCommand : IPlayerCommand
    {
        public MoveItemCommand(int fromSlot, int toSlot, int count,
            ContainerSide fromSide = ContainerSide.Player,
            ContainerSide toSide = ContainerSide.Player)
        {
            if (fromSlot < 0)
                throw new System.ArgumentOutOfRangeException(nameof(fromSlot));
            if (toSlot < 0)
                throw new System.ArgumentOutOfRangeException(nameof(toSlot));
            // A count of zero or fewer is refused, as it is for every count in these commands.
            if (count < 1)
                throw new System.ArgumentOutOfRangeException(nameof(count));
            // Rejects any side numbered above Container, such as one cast from a wider integer.
            if (fromSide > ContainerSide.Container)
                throw new System.ArgumentOutOfRangeException(nameof(fromSide));
            if (toSide > ContainerSide.Container)
                throw new System.ArgumentOutOfRangeException(nameof(toSide));

            FromSlot = fromSlot;
            ToSlot = toSlot;
            Count = count;
            FromSide = fromSide;
            ToSide = toSide;
        }

        public ContainerSide FromSide { get; }
        public ContainerSide ToSide { get; }
        public int FromSlot { get; }
        public int ToSlot { get; }
        public int Count { get; }
    }

    /// <summary>
    /// Shift-click: move this whole thing, to roughly where it belongs.
    /// </summary>
    public sealed class TakeItemCommand : IPlayerCommand
    {
        public TakeItemCommand(ItemId item, int slot, int count)
        {
            // ItemId.None is refused, so Item always names a real item.
            if (item == ItemId.None)
                throw new System.ArgumentOutOfRangeException(nameof(item));
            if (slot < 0)
                throw new System.ArgumentOutOfRangeException(nameof(slot));
            if (count < 1)
                throw new System.ArgumentOutOfRangeException(nameof(count));

            Item = item;
            Slot = slot;
            Count = count;
        }

        public ItemId Item { get; }
        public int Slot { get; }
        public int Count { get; }
    }

    public sealed class OpenContainerCommand : IPlayerCommand
    {
        public OpenContainerCommand(BlockPos block)
        {
            Block = block;
        }

        public BlockPos Block { get; }
    }

    public sealed class CloseContainerCommand : IPlayerCommand
    {
    }

    /// <summary>
    /// Chooses what a maker makes; `None` clears the choice.
    /// </summary>
    public sealed class ChooseRecipeCommand : IPlayerCommand
    {
        public ChooseRecipeCommand(RecipeId recipe)
        {
            Recipe = recipe;
        }

        public RecipeId Recipe { get; }
    }

    /// <summary>
    /// Say what this block is.
    /// </summary>
    public sealed class InspectBlockCommand : IPlayerCommand
    {
        public InspectBlockCommand(BlockPos block)
        {
            Block = block;
        }

        public BlockPos Block { get; }
    }

    /// <summary>
    /// Try to scoop fluid out of a cell with the bucket selected.
    /// </summary>
    public sealed class ScoopWaterCommand : IPlayerCommand
    {
        public ScoopWaterCommand(BlockPos cell)
        {
            Cell = cell;
        }

        /// <summary>
        /// The water cell itself, not the face that was clicked.
        /// </summary>
        public BlockPos Cell { get; }
    }

    /// <summary>
    /// Throw a stack the player's carrying out in front of them.
    /// </summary>
    public sealed class DropItemCommand : IPlayerCommand
    {
        public DropItemCommand(int slot, int count, float yawDegrees)
        {
            if (slot < 0)
                throw new System.ArgumentOutOfRangeException(nameof(slot));
            if (count < 1)
                throw new System.ArgumentOutOfRangeException(nameof(count));
            // Any finite yaw is accepted, including values outside 0 to 360; only NaN and the
            // infinities are refused.
            if (float.IsNaN(yawDegrees) || float.IsInfinity(yawDegrees))
                throw new System.ArgumentOutOfRangeException(nameof(yawDegrees));

            Slot = slot;
            Count = count;
            YawDegrees = yawDegrees;
        }

        /// <summary>
        /// What is being thrown out, from the player's inventory.
        /// </summary>
        public int Slot { get; }

        public int Count { get; }

        /// <summary>
        /// Which way the player is looking.
        /// </summary>
        public float YawDegrees { get; }
    }

    /// <summary>
    /// Make something.
    /// </summary>
    public sealed class CraftCommand : IPlayerCommand
    {
        public CraftCommand(RecipeId recipe, int count)
        {
            // Unlike ChooseRecipeCommand, None has no meaning here and is refused.
            if (recipe == RecipeId.None)
                throw new System.ArgumentOutOfRangeException(nameof(recipe));
            if (count < 1)
                throw new System.ArgumentOutOfRangeException(nameof(count));

            Recipe = recipe;
            Count = count;
        }

        public RecipeId Recipe { get; }
        public int Count { get; }
    }

    /// <summary>
    /// Take a queued batch back out.
    /// </summary>
    public sealed class CancelCraftCommand : IPlayerCommand
    {
        public CancelCraftCommand(int order, int count)
        {
            // Order is an index into the queue; only negative values are refused here, and Count
            // may be more than that order holds.
            if (order < 0)
                throw new System.ArgumentOutOfRangeException(nameof(order));
            if (count < 1)
                throw new System.ArgumentOutOfRangeException(nameof(count));

            Order = order;
            Count = count;
        }

        public int Order { get; }
        public int Count { get; }
    }

    /// <summary>
    /// What a player has chosen to say.
    /// </summary>
    public sealed class ChatCommand : IPlayerCommand
    {
        public ChatCommand(string text)
        {
            // Null becomes the empty string, so Text is never null.
            Text = text ?? string.Empty;
        }

        public string Text { get; }
    }
}
