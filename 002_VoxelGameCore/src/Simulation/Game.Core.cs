/*
 * Each class is one action a player can ask of the simulation, carried as an immutable object
 * whose read-only properties are set once in its constructor. Where a constructor checks its
 * arguments it throws ArgumentOutOfRangeException on a bad value, so no such instance can hold a
 * negative slot, a count below one or an enum value out of its range. The classes with no
 * constructor carry nothing but their type, and block positions are kept as given, without any
 * check.
 */
using System;
using VoxelGame.Core.Items;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    public sealed class MoveCommand : IPlayerCommand
    {
        /// <summary>
        /// The sequence number and the input are both kept as given; nothing here checks their
        /// values.
        /// </summary>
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

    public sealed class StopMiningCommand : IPlayerCommand { }

    public sealed class SwingCommand : IPlayerCommand { }

    public sealed class PlaceBlockCommand : IPlayerCommand
    {
        /// <summary>
        /// The yaw defaults to 0 when the caller leaves it out, and it is stored as given.
        /// </summary>
        public PlaceBlockCommand(BlockPos target, BlockPos face, float yawDegrees = 0f)
        {
            Target = target;
            Face = face;
            YawDegrees = yawDegrees;
        }

        public float YawDegrees { get; }
        public BlockPos Target { get; }
        public BlockPos Face { get; }
    }

    public sealed class SelectSlotCommand : IPlayerCommand
    {
        public SelectSlotCommand(int slot)
        {
            // Only a negative slot is refused here; there is no upper bound at this point, so slot
            // 40 is accepted whatever size the inventory has.
            if (slot < 0) throw new ArgumentOutOfRangeException(nameof(slot));
            Slot = slot;
        }

        public int Slot { get; }
    }

    public sealed class MoveItemCommand : IPlayerCommand
    {
        public MoveItemCommand(int fromSlot, int toSlot, int count,
            ContainerSide fromSide = ContainerSide.Player, ContainerSide toSide = ContainerSide.Player)
        {
            // Both slots only have to be zero or more; whether they exist in either container is
            // not known to this class.
            if (fromSlot < 0) throw new ArgumentOutOfRangeException(nameof(fromSlot));
            if (toSlot < 0) throw new ArgumentOutOfRangeException(nameof(toSlot));
            // A count below one is refused, so a move always asks for at least one item.
            if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
            // Casting the side to byte and refusing anything above 1 leaves only the two
            // underlying values 0 and 1; a side cast from 2, for example, throws.
            if ((byte)fromSide > 1) throw new ArgumentOutOfRangeException(nameof(fromSide));
            if ((byte)toSide > 1) throw new ArgumentOutOfRangeException(nameof(toSide));
            FromSide = fromSide;
            ToSide = toSide;
            FromSlot = fromSlot;
            ToSlot = toSlot;
            Count = count;
        }

        public ContainerSide FromSide { get; }
        public ContainerSide ToSide { get; }
        public int FromSlot { get; }
        public int ToSlot { get; }
        public int Count { get; }
    }

    public sealed class TakeItemCommand : IPlayerCommand
    {
        public TakeItemCommand(ItemId item, int slot, int count)
        {
            // Nothing (None) cannot be taken, whatever the slot and count.
            if (item == ItemId.None) throw new ArgumentOutOfRangeException(nameof(item));
            // As for the other commands, only a negative slot and a count below one are refused
            // here.
            if (slot < 0) throw new ArgumentOutOfRangeException(nameof(slot));
            if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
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

    public sealed class CloseContainerCommand : IPlayerCommand { }

    public sealed class ServeBlockCommand : IPlayerCommand
    {
        public ServeBlockCommand(BlockPos block, ServeAction action)
        {
            // The same byte check as for the container sides: an action whose underlying value is
            // above 1 throws.
            if ((byte)action > 1) throw new ArgumentOutOfRangeException(nameof(action));
            Block = block;
            Action = action;
        }

        public BlockPos Block { get; }
        public ServeAction Action { get; }
    }

    public sealed class StoreAlikeCommand : IPlayerCommand { }

    public sealed class ChooseRecipeCommand : IPlayerCommand
    {
        public ChooseRecipeCommand(RecipeId recipe)
        {
            Recipe = recipe;
        }

        public RecipeId Recipe { get; }
    }

    public sealed class InspectBlockCommand : IPlayerCommand
    {
        public InspectBlockCommand(BlockPos block)
        {
            Block = block;
        }

        public BlockPos Block { get; }
    }

    public sealed class ScoopWaterCommand : IPlayerCommand
    {
        public ScoopWaterCommand(BlockPos cell)
        {
            Cell = cell;
        }

        public BlockPos Cell { get; }
    }

    public sealed class DropItemCommand : IPlayerCommand
    {
        public DropItemCommand(int slot, int count, float yawDegrees)
        {
            if (slot < 0) throw new ArgumentOutOfRangeException(nameof(slot));
            if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
            // NaN and both infinities are refused, while any finite angle is kept as it is, even
            // one outside 0 to 360 such as -90 or 720.
            if (float.IsNaN(yawDegrees) || float.IsInfinity(yawDegrees))
                throw new ArgumentOutOfRangeException(nameof(yawDegrees));
            Slot = slot;
            Count = count;
            YawDegrees = yawDegrees;
        }

        public int Slot { get; }
        public int Count { get; }
        public float YawDegrees { get; }
    }

    public sealed class CraftCommand : IPlayerCommand
    {
        public CraftCommand(RecipeId recipe, int count)
        {
            // Asking to craft no recipe is refused, and so is a count below one.
            if (recipe == RecipeId.None) throw new ArgumentOutOfRangeException(nameof(recipe));
            if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
            Recipe = recipe;
            Count = count;
        }

        public RecipeId Recipe { get; }
        public int Count { get; }
    }

    public sealed class CancelCraftCommand : IPlayerCommand
    {
        public CancelCraftCommand(int order, int count)
        {
            // The order must be zero or more and the count at least one, so a cancel never asks
            // for zero.
            if (order < 0) throw new ArgumentOutOfRangeException(nameof(order));
            if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
            Order = order;
            Count = count;
        }

        public int Order { get; }
        public int Count { get; }
    }

    public sealed class ChatCommand : IPlayerCommand
    {
        public ChatCommand(string text)
        {
            // A null text becomes the empty string, so Text is never null.
            Text = text ?? string.Empty;
        }

        public string Text { get; }
    }
}
