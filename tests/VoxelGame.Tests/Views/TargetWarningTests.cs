using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.UI;
using Xunit;

namespace VoxelGame.Tests.Views;

/// <summary>The HUD's warning that mining the target gives nothing back without the right tool (no ore lies near a spawn to aim at).</summary>
public class TargetWarningTests
{
    [Fact]
    public void NamesTheLeastToolThatHarvestsTheVeinOnlyWhereMinedBlocksDrop()
    {
        var content = GameContent.Default;
        var survival = GameModes.AbilitiesOf(GameMode.Survival);

        Assert.Equal(ItemId.CopperPickaxe, TargetInfoView.MissingTool(content, BlockId.HematiteVein, ItemStack.Empty, survival));
        // A lesser pickaxe is not enough; the right one, or a block any hand takes, warns of nothing.
        Assert.Equal(ItemId.CopperPickaxe, TargetInfoView.MissingTool(content, BlockId.HematiteVein, new ItemStack(ItemId.Pickaxe, 1), survival));
        Assert.Equal(ItemId.None, TargetInfoView.MissingTool(content, BlockId.HematiteVein, new ItemStack(ItemId.CopperPickaxe, 1), survival));
        Assert.Equal(ItemId.None, TargetInfoView.MissingTool(content, BlockId.Shale, ItemStack.Empty, survival));
        Assert.Equal(ItemId.None, TargetInfoView.MissingTool(content, BlockId.HematiteVein, ItemStack.Empty, GameModes.AbilitiesOf(GameMode.Sandbox)));
    }

    [Fact]
    public void AMachineDrivenAtHalfSpeedShowsFiftyPercentAsItsNetworkDoes()
    {
        UnityEngine.StandIn.ResourcesFolder = Player.Script.RepositoryRoot();
        var furnace = GameContent.Default.Blocks.MachineTypeOf(BlockId.ShaftFurnace);
        var power = new PowerReading(1000, 2000, 500);

        Assert.Equal(TargetInfoView.NetworkText(power), TargetInfoView.MachinePowerText(furnace, power));
        Assert.Matches(@"\b50%", TargetInfoView.MachinePowerText(furnace, power));
    }
}
